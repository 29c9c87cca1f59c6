using System.Globalization;
using System.Reflection;
using Core.Localization;
using Core.Services.GPU;
using Core.Services.HardwareProbe;
using Core.Services.Notifications;
using Core.Services.Recognition.Catalog;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;
using SkiaSharp;

namespace Core.Services.Recognition.Selection;

/// <summary>
/// Times the installed presets against the bundled sample pages on this machine, so the recommendation reflects this machine instead of a spec-sheet chart.
/// </summary>
/// <param name="start">
/// Starts the pipeline of a preset; the caller disposes the pipeline. The probe calls it on a thread below normal priority.
/// </param>
/// <param name="store">The saved times.</param>
/// <param name="betweenJobs">Runs work between other jobs, so the probe does not time its work against other work.</param>
/// <param name="gpuMemory">The GPU memory the process uses, per adapter.</param>
/// <param name="lowerThreadPriority">Lowers the priority of the thread that starts a pipeline. By default it sets the current thread to <c>ThreadPriority.BelowNormal</c>.</param>
public sealed class SpeedProbeService(
    Func<RecognitionPreset, CancellationToken, Task<RecognitionPipeline>> start,
    SpeedProbeStore store,
    Func<Func<CancellationToken, Task>, Task> betweenJobs,
    IToastService? toasts = null,
    TimeProvider? clock = null,
    Func<long>? memory = null,
    Func<IReadOnlyList<GpuMemoryUse>>? gpuMemory = null,
    Action? lowerThreadPriority = null)
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>Bytes in one binary megabyte.</summary>
    private const double BytesPerMb = 1_048_576;
    /// <summary>The resolution every shipped sample was rendered at.</summary>
    private const float PageDpi = 200f;

    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    private readonly Func<long> memory = memory ?? (static () => Environment.WorkingSet);
    private readonly Func<IReadOnlyList<GpuMemoryUse>> gpuMemory = gpuMemory ?? (static () => []);
    private readonly Action lowerThreadPriority = lowerThreadPriority ?? (static () => Thread.CurrentThread.Priority = ThreadPriority.BelowNormal);
    private readonly Signal<RxVoid> changed = new();
    private readonly Lock gate = new();
    private Task running = Task.CompletedTask;
    private Task rerun = Task.CompletedTask;
    private IReadOnlyList<string> measuring = [];

    /// <summary>Raised when a measurement finishes and when the presets being measured change, so the screen can repaint.</summary>
    public IObservable<RxVoid> Changed => changed;

    /// <summary>Resolves when the measurement or a re-run of it in flight ends, so a test does not race the probe.</summary>
    internal Task Completion
    {
        get
        {
            lock (gate)
            {
                return Task.WhenAll(running, rerun);
            }
        }
    }

    /// <summary>The identifiers of the presets being measured right now, empty when nothing is.</summary>
    public IReadOnlyList<string> Measuring
    {
        get
        {
            lock (gate)
            {
                return measuring;
            }
        }
    }

    /// <summary>Measures <paramref name="presets"/> on <paramref name="machine"/>.</summary>
    public Task RunAsync(HardwareProfile machine, IReadOnlyList<RecognitionPreset> presets, CancellationToken ct)
    {
        var task = MeasureAsync(StoredSpeedProbe.FingerprintOf(machine), presets, ct);
        lock (gate)
        {
            running = task;
        }
        return task;
    }

    /// <summary>Discards the saved times and measures the presets on <paramref name="machine"/> again, for a driver or machine change the automatic fingerprint does not catch. Nothing happens while a measurement is running already.</summary>
    public void Rerun(HardwareProfile machine, Func<IReadOnlyList<RecognitionPreset>> presets)
    {
        lock (gate)
        {
            // Any sign of a measurement still in flight blocks the re-run, so two probes never
            // time presets against each other or clear the store under one another.
            if (measuring.Count > 0 || !running.IsCompleted || !rerun.IsCompleted)
            {
                return;
            }
            // The store is cleared before the presets are read, so a re-run always starts from no
            // saved times even when nothing gets measured.
            store.Clear();
            var starting = presets();
            measuring = [.. starting.Select(static preset => preset.Id.Value)];
            // With no presets no task is started; the signal below still fires so the screen drops
            // any stale busy state.
            if (starting.Count > 0)
            {
                // The fingerprint is taken now, but the presets are read again inside the gap
                // between jobs, since the installed set may change while waiting.
                rerun = Task.Run(() => RerunAsync(StoredSpeedProbe.FingerprintOf(machine), presets));
            }
            changed.OnNext(RxVoid.Default);
        }
    }

    /// <summary>
    /// Waits for a gap between jobs and measures the presets installed at that moment.
    /// </summary>
    private async Task RerunAsync(string fingerprint, Func<IReadOnlyList<RecognitionPreset>> presets)
    {
        try
        {
            await betweenJobs(ct =>
            {
                // Presets can be removed while the re-run waits, so an empty list here ends the
                // measurement instead of timing nothing.
                var starting = presets();
                if (starting is { Count: > 0 })
                {
                    return MeasureAsync(fingerprint, starting, ct);
                }
                // MeasureAsync is never called on this path, so the busy list has to be cleared
                // here or Measuring would stay filled.
                Stopped();
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Speed probe Re-run did not start; the presets are timed before the next activation");
            // Without this, a failure of betweenJobs would leave the presets from Rerun marked as
            // being measured.
            Stopped();
        }
    }

    /// <summary>Removes <paramref name="preset"/> from the presets being measured.</summary>
    private void Stored(string preset)
    {
        lock (gate)
        {
            // Ids are compared exactly; a duplicate id in the list is removed with its first
            // stored result.
            measuring = [.. measuring.Where(id => id != preset)];
            changed.OnNext(RxVoid.Default);
        }
    }

    /// <summary>Clears the presets being measured.</summary>
    private void Stopped()
    {
        lock (gate)
        {
            measuring = [];
            changed.OnNext(RxVoid.Default);
        }
    }

    /// <summary>Times <paramref name="presets"/> and stores the results under <paramref name="fingerprint"/>.</summary>
    private async Task MeasureAsync(string fingerprint, IReadOnlyList<RecognitionPreset> presets, CancellationToken ct)
    {
        lock (gate)
        {
            measuring = [.. presets.Select(static preset => preset.Id.Value)];
            changed.OnNext(RxVoid.Default);
        }
        var loc = LocalizationService.Current;
        var toast = toasts?.Show(new ToastRequest
        {
            Title = loc.GetString("Recognition.SpeedProbe.Title"),
            Message = loc.GetString("Recognition.SpeedProbe.Message"),
            Duration = null
        });
        Log.Info("Speed probe times {Presets:l} on {Fingerprint:l}", string.Join(", ", presets.Select(static preset => preset.Id.Value)), fingerprint);
        try
        {
            // The pages are decoded once and shared by every preset, so decoding cost never counts
            // toward any preset's time.
            var pages = ReadPages();
            foreach (var preset in presets)
            {
                var result = await TimeAsync(preset, pages, ct).ConfigureAwait(false);
                // Failed results are stored as well, so a preset that cannot run here carries its
                // reason.
                store.Add(fingerprint, result);
                if (result.Failure is null)
                {
                    Log.Info(
                        "Speed probe timed {Preset:l} on {Device}: {PagesPerSecond:0.00} pages/s, {PeakMemoryMb:0} MB peak memory growth, GPU memory growth {GpuMemory:l}, loaded in {LoadSeconds:0.0} s",
                        preset.Id.Value,
                        preset.Device,
                        result.PagesPerSecond,
                        result.PeakMemoryMb,
                        result.GpuMemoryMb is { } grew ? string.Create(CultureInfo.InvariantCulture, $"{grew:0} MB") : "not reported",
                        result.LoadSeconds);
                }
                Stored(preset.Id.Value);
            }
            Log.Info("Speed probe finished");
        }
        catch (Exception exception)
        {
            // Only a requested cancellation propagates; any other failure is logged and swallowed
            // so the probe's task still completes.
            if (ct.IsCancellationRequested)
            {
                Log.Info("Speed probe cancelled; the presets it did not time are timed before the next activation");
                throw new OperationCanceledException("The Speed probe was cancelled.", exception, ct);
            }
            Log.Warn(exception, "Speed probe stopped; the presets it did not time are timed before the next activation");
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the busy list and the toast
            // never outlive the probe.
            Stopped();
            if (toast is { } t)
            {
                toasts?.Dismiss(t);
            }
        }
    }

    /// <summary>Times a pipeline for <paramref name="preset"/> on the bundled pages. Resolves even when a preset cannot run on this machine, with the reason.</summary>
    private async Task<SpeedProbeResult> TimeAsync(RecognitionPreset preset, IReadOnlyList<PageImage> pages, CancellationToken ct)
    {
        // GPU memory is read only for presets needing a non-CPU device; an empty baseline makes
        // GpuGrowth return null, so the result reports no GPU growth.
        var gpuBaseline = RecognitionSelection.RequiredDevices(preset).Any(static device => device != ComputeDevice.Cpu) ? gpuMemory() : [];
        var baseline = memory();
        var peak = baseline;
        long? gpuPeak = null;
        void Sample()
        {
            // Peak is a sampled maximum: growth between two samples that is freed again before the
            // next one is not seen.
            peak = Math.Max(peak, memory());
            if (GpuGrowth(gpuBaseline, gpuMemory()) is { } grew)
            {
                // Only the largest growth is kept, so a drop on one adapter never offsets growth
                // on another.
                gpuPeak = Math.Max(gpuPeak ?? 0, grew);
            }
        }

        var loading = clock.GetTimestamp();
        try
        {
            // The load time includes waiting for the start thread, and the pipeline is disposed on
            // every path out of this block.
            using var pipeline = await StartBelowNormal(preset, ct).ConfigureAwait(false);
            var load = clock.GetElapsedTime(loading).TotalSeconds;
            // A pipeline that fell back to another device would record times for the wrong device,
            // so it is stored as a failure.
            if (pipeline.Device != preset.Device)
            {
                return Failed(preset, null, $"The pipeline started on {pipeline.Device} instead.");
            }
            Sample();
            // The first page is a warm-up and is not timed.
            await pipeline.RecognizeAsync(pages[0], ct).ConfigureAwait(false);
            var timed = TimeSpan.Zero;
            foreach (var page in pages.Skip(1))
            {
                Sample();
                var started = clock.GetTimestamp();
                await pipeline.RecognizeAsync(page, ct).ConfigureAwait(false);
                timed += clock.GetElapsedTime(started);
            }
            Sample();
            return new SpeedProbeResult(
                preset.Id.Value,
                preset.DefinitionHash,
                (pages.Count - 1) / timed.TotalSeconds,
                (peak - baseline) / BytesPerMb,
                null,
                load,
                gpuPeak is { } grew ? grew / BytesPerMb : null);
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            return Failed(preset, exception, exception.Message);
        }
    }

    /// <summary>The largest growth of an adapter's used memory or drop of its budget, or null when the readings cannot be compared.</summary>
    private static long? GpuGrowth(IReadOnlyList<GpuMemoryUse> before, IReadOnlyList<GpuMemoryUse> after)
        => before.Count > 0 && before.Count == after.Count
            ? before.Zip(after, static (was, now) => Math.Max(Math.Max(now.Used - was.Used, was.Budget - now.Budget), 0L)).Max()
            : null;

    /// <summary>Starts the pipeline below normal priority and waits for it outside the caller's own context.</summary>
    private Task<RecognitionPipeline> StartBelowNormal(RecognitionPreset preset, CancellationToken ct)
    {
        // Continuations run asynchronously so the probe does not resume on the start thread.
        var started = new TaskCompletionSource<Task<RecognitionPipeline>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                lowerThreadPriority();
                // Only the synchronous part of start runs on this thread; the returned task is
                // unwrapped and awaited by the caller.
                started.SetResult(start(preset, ct));
            }
            catch (Exception exception)
            {
                // A throw from lowerThreadPriority or start fails the returned task rather than
                // the thread.
                started.SetException(exception);
            }
        })
        { IsBackground = true, Name = "Speed probe start" };
        thread.Start();
        return started.Task.Unwrap();
    }

    private static SpeedProbeResult Failed(RecognitionPreset preset, Exception? exception, string reason)
    {
        Log.Warn(exception, "Speed probe: {Preset:l} on {Device} failed: {Reason:l}", preset.Id.Value, preset.Device, reason);
        return new SpeedProbeResult(preset.Id.Value, preset.DefinitionHash, 0, 0, reason, 0, null);
    }

    /// <summary>Every page the application ships for the probe, decoded at full size.</summary>
    private static IReadOnlyList<PageImage> ReadPages()
    {
        var assembly = typeof(SpeedProbeService).Assembly;
        return [.. assembly
            .GetManifestResourceNames()
            .Where(static name => name.StartsWith("Core.Recognition.Probe.", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .Select(name =>
            {
                using var stream = assembly.GetManifestResourceStream(name)!;
                using var codec = SKCodec.Create(stream);
                var rendered = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                // Every page is decoded to premultiplied BGRA, whatever the stored format, so each
                // preset gets the same input.
                codec.GetPixels(rendered, out var pixels);
                return new PageImage(rendered.Width, rendered.Height, rendered.RowBytes, PagePixelFormat.Bgra8888, pixels, PageDpi);
            })];
    }
}
