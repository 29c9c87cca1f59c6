using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Core.Services.GPU;
using SkiaSharp;
using Core.Services.Recognition.PpOcr;

namespace Core.Services.Recognition;

/// <summary>PaddleOCR's detection, orientation and recognition nets on ONNX Runtime, via <see cref="RapidOcr"/>.</summary>
public sealed class PpOcrEngine : IRecognitionEngine, IDisposable, IReadsUpright
{
    static Lazy<OrtEpDevice>? webGpuDevice;
    readonly RapidOcrOptions options;
    readonly RapidOcr ocr = new();
    public ComputeDevice Device { get; }

    public PpOcrEngine(RapidOcrModelSet models, RapidOcrOptions options, int threads, ComputeDevice device = ComputeDevice.Cpu,
        WebGpuRuntime? webGpu = null)
    {
        this.options = options with { ReturnWordBox = true };
        Device = device;
        try
        {
            if ((uint)device > (uint)ComputeDevice.WebGpu)
                throw new ArgumentOutOfRangeException(nameof(device), device, "PP-OCR runs on Cpu or WebGpu only.");
            using var cls = RapidOcr.GetDefaultSessionOptions(1);
            using var compute = device == ComputeDevice.WebGpu ? WebGpuSessionOptions(threads, webGpu) : null;
            ocr.InitModels(models, new RapidOcrSessionOptions()
            {
                // Orientation classification stays on one CPU thread.
                Det = compute,
                Cls = cls,
                Rec = compute,
                NumThread = threads
            });
        }
        catch { ocr.Dispose(); throw; }
    }

    /// <summary>
    /// Session options on the WebGPU execution provider. The provider is
    /// registered once per run; a refused registration is not retried and
    /// stays refused until restart.
    /// </summary>
    internal static SessionOptions WebGpuSessionOptions(int threads, WebGpuRuntime? runtime)
    {
        if (runtime is null) throw new InvalidOperationException("WebGPU is not available on this platform.");
        var device = LazyInitializer.EnsureInitialized(ref webGpuDevice,
            () => new(() => RegisterWebGpu(runtime))).Value;
        var options = RapidOcr.GetDefaultSessionOptions(threads);
        try
        {
            options.AppendExecutionProvider(OrtEnv.Instance(), [device],
                new Dictionary<string, string> { ["powerPreference"] = "high-performance" });
            return options;
        }
        catch { options.Dispose(); throw; }
    }

    static OrtEpDevice RegisterWebGpu(WebGpuRuntime runtime)
    {
        // Only software rasterizers on offer: refuse rather than run on the CPU.
        if (runtime.Vulkan is { } loader
            && loader.Enumerate().All(d => d.Type is VulkanDevices.DeviceType.Cpu))
            throw new InvalidOperationException("WebGPU needs a hardware Vulkan driver; the Vulkan loader offers none (software rasterizers such as llvmpipe do not count).");
        var env = OrtEnv.Instance();
        env.RegisterExecutionProviderLibrary("webgpu", WebGpuLibraryPath(runtime.ProviderFileName));
        // The WebGPU provider's device on a GPU, never a CPU fallback.
        return env.GetEpDevices()
                 .FirstOrDefault(device => device.EpName == Microsoft.ML.OnnxRuntime.EP.WebGpu.WebGpuEp.GetEpName() &&
                                           device.HardwareDevice.Type ==
                                           OrtHardwareDeviceType.GPU)
             ?? throw new InvalidOperationException(
                 "WebGPU found no GPU. It needs a Vulkan driver (libvulkan.so.1) on Linux or a D3D12 driver on Windows.");
    }

    static string WebGpuLibraryPath(string name) =>
        // The provider library from the app's native search directories, else the package's own path.
        (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(directory => Path.Combine(directory, name))
            .FirstOrDefault(File.Exists)
        ?? Microsoft.ML.OnnxRuntime.EP.WebGpu.WebGpuEp.GetLibraryPath();

    public Task<RecognizedPage> RecognizeAsync(PageImage image, CancellationToken cancellationToken)
        => RecognizeAsync(image, page => page, cancellationToken);

    /// <summary>
    /// The page read upright, with <paramref name="postprocess"/> applied to
    /// the read before its blocks are mapped back onto the original page.
    /// </summary>
    public async Task<RecognizedPage> RecognizeAsync(PageImage image, Func<RecognizedPage, RecognizedPage> postprocess,
        CancellationToken cancellationToken)
    {
        int width = image.Width, height = image.Height;
        var blocks = await ReadUprightAsync(image,
            (_, page, _) => Task.FromResult(postprocess(page).Blocks), cancellationToken).ConfigureAwait(false);
        // A page OCR found nothing on is still a page, not a failure.
        return new(width, height, blocks);
    }

    /// <summary>
    /// Reads the page; when it is not upright, reads the turned copy instead
    /// and maps the blocks <paramref name="next"/> returns back onto the
    /// original page.
    /// </summary>
    internal async Task<IReadOnlyList<PageBlock>> ReadUprightAsync(PageImage image,
        Func<PageImage, RecognizedPage, Matrix3x2, Task<IReadOnlyList<PageBlock>>> next,
        CancellationToken cancellationToken)
    {
        if (TryRead(image, orient: true, out var page, out var upright, cancellationToken))
            return await next(image, page, Matrix3x2.Identity).ConfigureAwait(false);
        TryRead(upright.Image, orient: false, out var second, out _, cancellationToken);
        Matrix3x2.Invert(upright.ToInput, out var invert);
        return (await next(upright.Image, second, invert).ConfigureAwait(false))
            .Select(block => RecognitionPipeline.Map(block, upright.ToInput)).ToList();
    }

    /// <summary>
    /// One read: orientation is estimated only when <paramref name="orient"/>
    /// is set - the second attempt reads a copy that has already been turned.
    /// </summary>
    internal bool TryRead(PageImage image, bool orient, [NotNullWhen(true)] out RecognizedPage? page,
        [NotNullWhen(false)] out PreprocessedImage? upright, CancellationToken cancellationToken)
    {
        page = null;
        upright = null;
        PageTurn turn = default;  // what the estimate returned, if this attempt got that far
        OcrResult? result;
        using (var pinned = new PinnedPixels(image))
        using (var bitmap = pinned.ToBitmap())
        {
            result = ocr.DetectIf(bitmap, options,
                orient
                    ? (input, boxes) => (turn = PageOrientation.Estimate(ocr, input, boxes,
                        options.ClsPreserveAspectRatio, cancellationToken)).IsUpright
                    : null,
                cancellationToken: cancellationToken);
            if (result is null)   // not upright: hand back the turned copy
            {
                upright = PageOrientation.Upright(bitmap, image.Dpi, turn);
                return false;
            }
        }
        var lines = result.TextBlocks
            .Where(block => block.WordResults is { Length: > 0 })
            .Select(block =>
            {
                var bounds = Bounds(block.BoxPoints);
                var quad = QuadOf(block.BoxPoints);
                return new TextLine(bounds, quad, block.WordResults!.Select(word => new RecognizedWord(
                    word.Text, Bounds(word.BoxPoints), QuadOf(word.BoxPoints), word.Score)).ToList());
            })
            .ToArray();
        IReadOnlyList<PageBlock> blocks = lines.Length == 0
            ? []
            : [new TextBlock(Union(lines.Select(line => line.Bounds)), BlockRole.Body, lines)];
        page = new(image.Width, image.Height, blocks);
        return true;
    }

    public void Dispose() => ocr.Dispose();

    static RectangleF Bounds(SKPointI[] points) => RectangleF.FromLTRB(points.Min(p => p.X), points.Min(p => p.Y),
        points.Max(p => p.X), points.Max(p => p.Y));
    static Quad QuadOf(SKPointI[] p) => new(new(p[0].X, p[0].Y), new(p[1].X, p[1].Y), new(p[2].X, p[2].Y), new(p[3].X, p[3].Y));
    static RectangleF Union(IEnumerable<RectangleF> rects) => rects.Aggregate(RectangleF.Union);
}
