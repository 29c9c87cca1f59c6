using Core.Services.HardwareProbe;
using Core.Services.Recognition.Catalog;
using Core.Services.Recognition.PpOcr;
using Core.Services.Recognition.Selection;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;

namespace Core.Services.Recognition;

/// <summary>One engine built for one plan: what is running and the ranking that chose it. The only
/// kind <see cref="RecognitionActivator.ActivateAsync"/> returns — there is no separate
/// "nothing started" record, because the plan it carries says why nothing did.</summary>
public abstract class RecognitionActivation
{
    private protected RecognitionActivation(RecognitionPlan plan, IReadOnlyList<ActivationAttempt> attempts)
    {
        Plan = plan;
        Attempts = attempts;
    }

    /// <summary>The ranking, inputs included — kept so the failure screen and the log show what was
    /// tried, not only that nothing started.</summary>
    public RecognitionPlan Plan { get; }

    /// <summary>One entry per plan candidate tried, in order; the last is the engine that ran or
    /// carries the final error.</summary>
    public IReadOnlyList<ActivationAttempt> Attempts { get; }
}

/// <summary>A running engine for the active preset. Dispose it to release the model.</summary>
public sealed class ActiveRecognition : RecognitionActivation, IDisposable
{
    internal ActiveRecognition(RecognitionPlan plan, IReadOnlyList<ActivationAttempt> attempts,
        RecognitionPreset preset, RecognitionPipeline pipeline)
        : base(plan, attempts)
    {
        Preset = preset;
        Pipeline = pipeline;
    }

    /// <summary>The preset that is running — the one the user asked for, or the one the activator
    /// fell back to; the attempts say which.</summary>
    public RecognitionPreset Preset { get; }

    /// <summary>The running pipeline: the engine plus the steps around it.</summary>
    public RecognitionPipeline Pipeline { get; }

    /// <summary>True when more than one attempt was made, i.e. the first candidate or the user's
    /// pick did not run. The reasons are this activation's
    /// <see cref="RecognitionActivation.Attempts"/>.</summary>
    public bool FellBack => Attempts.Count > 1;

    public void Dispose() => Pipeline.Dispose();
}

/// <summary>No candidate could be started. Nothing is running; the batch cannot begin.</summary>
public sealed class UnavailableRecognition : RecognitionActivation
{
    internal UnavailableRecognition(RecognitionPlan plan, IReadOnlyList<ActivationAttempt> attempts)
        : base(plan, attempts)
    {
    }
}

/// <summary>
/// Turns the preference — a preset id — into one running engine, and is where an engine's existence
/// is first checked against this machine. The factory in front of it only knows install state, which
/// is true on a machine that cannot run the engine; this is where that stops being assumed.
///
/// What gets built is not always what was asked for. The order is the plan's
/// (<see cref="Selection.RecognitionSelection"/>): every candidate is tried in turn until one starts
/// on the device it was planned for.
///
/// Before planning, it measures what has not been measured (<see cref="Unprobed"/>), so the plan
/// afterwards is made over real numbers.
/// </summary>
public sealed class RecognitionActivator
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
    private readonly Func<HardwareProfile> machine;
    private readonly Func<StoredSpeedProbe?> probed;
    private readonly RecognitionCatalog catalog;
    private readonly Func<RecognitionPreset, bool> isRunnable;
    private readonly Func<RecognitionPreset, CancellationToken, Task<RecognitionPipeline>> start;
    private readonly Func<string> preferredPresetId;
    private readonly Func<HardwareProfile, IReadOnlyList<RecognitionPreset>, CancellationToken, Task> probe;
    private readonly Signal<RxVoid> changed = new();

    public RecognitionActivator(IHardwareProbe probe, SpeedProbeStore probeResults, RecognitionCatalog catalog,
        RecognitionEngineFactory factory, IUserPreferencesService preferences, SpeedProbeService speedProbe)
        : this(Detected(probe), probeResults.Load, catalog, factory.IsRunnable, factory.CreateAsync,
            () => preferences.RecognitionPresetId, speedProbe.RunAsync)
    {
    }

    internal RecognitionActivator(Func<HardwareProfile> machine, Func<StoredSpeedProbe?> probed,
        RecognitionCatalog catalog, Func<RecognitionPreset, bool> isRunnable,
        Func<RecognitionPreset, CancellationToken, Task<RecognitionPipeline>> start,
        Func<string> preferredPresetId,
        Func<HardwareProfile, IReadOnlyList<RecognitionPreset>, CancellationToken, Task> probe)
    {
        this.machine = machine;
        this.probed = probed;
        this.catalog = catalog;
        this.isRunnable = isRunnable;
        this.start = start;
        this.preferredPresetId = preferredPresetId;
        this.probe = probe;
    }

    /// <summary>
    /// The presets in the catalog.
    /// </summary>
    public IReadOnlyList<RecognitionPreset> Presets => catalog.Presets;

    /// <summary>
    /// The preset currently running, or null before the first activation succeeds.
    /// </summary>
    public RecognitionPreset? Active { get; private set; }

    /// <summary>
    /// Fires after an activation succeeds.
    /// </summary>
    public IObservable<RxVoid> Changed => changed;

    /// <summary>
    /// True when every file the preset needs to start is in the store and its engine can run here.
    /// Not a promise that the engine will start: that is <see cref="ActivateAsync"/>'s fallback.
    /// </summary>
    public bool IsInstalled(RecognitionPreset preset) => isRunnable(preset);

    /// <summary>
    /// The hardware detected on this machine.
    /// </summary>
    public HardwareProfile Machine => machine();

    /// <summary>
    /// The measurements stored for this machine. Empty before the first probe finishes.
    /// These are the numbers <see cref="Plan"/> ranks with.
    /// </summary>
    public IReadOnlyList<SpeedProbeResult> ProbeResults() => probed()?.ResultsFor(machine()) ?? [];

    /// <summary>
    /// What <see cref="ActivateAsync"/> would do now: the order it would try, with the inputs
    /// shown. Touches no engine, and is the same computation — so the report and the
    /// OCR screen can show the ranking without building one.
    /// </summary>
    public RecognitionPlan Plan()
    {
        HardwareProfile detected = machine();
        HashSet<PresetId> runnable = catalog.Presets.Where(isRunnable).Select(preset => preset.Id).ToHashSet();
        PresetId? preferred = PresetId.TryParse(preferredPresetId(), out PresetId parsed) ? parsed : null;
        return RecognitionSelection.Plan(detected.Accelerators, catalog, runnable,
            preferred, probed()?.ResultsFor(detected));
    }

    public async Task<RecognitionActivation> ActivateAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<RecognitionPreset> due = Unprobed();
        // Unprobed never returns null, so the pattern only skips the probe when nothing is due. A
        // probe failure propagates out of ActivateAsync before any plan is made.
        if (due is { Count: > 0 })
        {
            // Holds while the measurement runs, so the plan below is made over measured numbers.
            await probe(machine(), due, cancellationToken).ConfigureAwait(false);
        }

        // The plan is computed after probing so the fresh results are used; Plan reads the stored
        // probe again rather than taking the probe's return.
        RecognitionPlan plan = Plan();
        List<ActivationAttempt> attempts = [];
        // A valid, non-bench preference that the plan left out is recorded first as NotInstalled,
        // so the attempts explain why the user's pick did not run. It is not tried.
        if (PresetId.TryParse(preferredPresetId(), out PresetId preferred)
            && catalog.Find(preferred) is { BenchOnly: false } preference
            && !plan.Candidates.Contains(preference))
        {
            attempts.Add(new ActivationAttempt(preference.Id, preference.Device,
                AttemptOutcome.NotInstalled, null));
        }
        // Candidates are tried strictly in plan order; the first that starts on its planned device
        // wins and the rest are never started.
        foreach (RecognitionPreset preset in plan.Candidates)
        {
            RecognitionPipeline pipeline;
            try
            {
                pipeline = await start(preset, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                attempts.Add(new ActivationAttempt(preset.Id, preset.Device, AttemptOutcome.StartFailed, exception));
                continue;
            }

            // An engine that came up on a different device than planned is released and counted as
            // a miss, so the running device always matches the preset's.
            if (pipeline.Device != preset.Device)
            {
                pipeline.Dispose();
                attempts.Add(new ActivationAttempt(preset.Id, preset.Device, AttemptOutcome.DeviceMismatch, null));
                continue;
            }

            attempts.Add(new ActivationAttempt(preset.Id, preset.Device, AttemptOutcome.Started, null));
            Log.Info("Recognition activated {Preset:l} on {Device}, ranked by {RankedBy:l}",
                preset.Id.Value, preset.Device,
                plan.Probed.Contains(preset.Id) ? "probe" : "promoted");
            // Active and Changed are only updated on success; a failed activation leaves the
            // previous Active in place.
            Active = preset;
            changed.OnNext(RxVoid.Default);
            // Ownership of the pipeline passes to the returned activation, which disposes it.
            return new ActiveRecognition(plan, attempts, preset, pipeline);
        }

        // Reached when the plan is empty or every candidate failed; attempts may then hold only
        // the NotInstalled entry, or nothing.
        return new UnavailableRecognition(plan, attempts);
    }

    /// <summary>
    /// The presets with no measurement on record for this machine — the ones the next
    /// <see cref="ActivateAsync"/> measures before it plans. Public because the report must be
    /// able to say which engines it left unmeasured. Only runnable, non-bench presets whose
    /// devices this machine has are listed.
    /// </summary>
    public IReadOnlyList<RecognitionPreset> Unprobed()
    {
        HardwareProfile detected = machine();
        // A preset is due only while no stored result matches it for this machine, so a second
        // activation does not measure it again.
        IReadOnlyList<SpeedProbeResult> stored = ProbeResults();
        List<RecognitionPreset> due = [];
        due.AddRange(catalog.Presets.Where(preset =>
            // Bench presets are nothing the user could pick, so they are not probed.
            !preset.BenchOnly
            && isRunnable(preset)
            && RecognitionSelection.RequiredDevices(preset)
                .All(device => device == ComputeDevice.Cpu
                    || detected.Accelerators.Any(accelerator => accelerator.Device == device))
            && !stored.Any(result => result.IsFor(preset))));
        return due;
    }

    /// <summary>
    /// The detected profile, resolved once — not per <see cref="Plan"/> call, because
    /// <see cref="Core.Services.HardwareProbe.IHardwareProbe.Detect"/> can be slow.
    /// </summary>
    private static Func<HardwareProfile> Detected(IHardwareProbe probe)
    {
        // Lazy makes Detect run at most once, on first use, and is thread-safe by default.
        Lazy<HardwareProfile> detected = new(probe.Detect);
        return () => detected.Value;
    }
}
