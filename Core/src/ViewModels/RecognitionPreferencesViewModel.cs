using System.Collections.Generic;
using System.Linq;
using Core.Localization;
using Core.Services;
using Core.Services.Recognition;
using Core.Services.Recognition.Catalog;
using Core.Services.Recognition.Selection;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace Core.ViewModels;

/// <summary>
/// The recognition model section of the preferences page. Each option row states its device,
/// how precisely it reads, whether it is already on this machine and its measured speed; the list
/// refreshes whenever the speed measurement or the active option changes, so the measured speed
/// arrives while the list is already usable.
/// </summary>
public sealed class RecognitionPreferencesViewModel : ViewModelBase
{
    private readonly RecognitionActivator _activator;
    private readonly SpeedProbeService _probe;
    private readonly IUserPreferencesService _preferences;
    private readonly ILocalizationService _localizer;
    private string? _automaticChoice;
    private bool _isMeasuring;

    public RecognitionPreferencesViewModel(
        RecognitionActivator activator,
        SpeedProbeService probe,
        IUserPreferencesService preferences,
        ILocalizationService localizer)
    {
        _activator = activator;
        _probe = probe;
        _preferences = preferences;
        _localizer = localizer;

        // Bench-only presets never get a row, so they can be neither pinned nor shown.
        Presets = [.. activator.Presets
            .Where(preset => !preset.BenchOnly)
            .Select(preset => new RecognitionPresetRow(preset, Pin))];

        // Automatic pins nothing; re-running the measurement is an explicit action so opening the page
        // never burns hardware time on its own.
        RerunProbeCommand = RegisterDisposable(ReactiveCommand.Create(RerunProbe, this
            .WhenAnyValue(model => model.IsMeasuring)
            .Select(measuring => !measuring)));

        // Both sources may fire off the UI thread; refreshing on the main scheduler keeps row
        // updates on the thread the bindings read.
        RegisterDisposable(_probe.Changed.Merge(_activator.Changed)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => Refresh()));

        // Fills every row once before any change notification arrives, so the list is usable
        // before measurement ends.
        Refresh();
    }

    public IReadOnlyList<RecognitionPresetRow> Presets { get; }

    /// <summary>True while no option is pinned.</summary>
    public bool IsAutomatic
    {
        get => !Presets.Any(row => row.IsPinned);
        // Passing null to Pin clears the stored preference, which is what makes selection
        // automatic; setting false is ignored.
        set { if (value) Pin(null!); }
    }

    /// <summary>What automatic selection currently picks, so the control explains its own choice.</summary>
    public string? AutomaticChoice
    {
        get => _automaticChoice;
        private set => this.RaiseAndSetIfChanged(ref _automaticChoice, value);
    }

    /// <summary>True while the speed measurement is still running.</summary>
    public bool IsMeasuring
    {
        get => _isMeasuring;
        private set => this.RaiseAndSetIfChanged(ref _isMeasuring, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> RerunProbeCommand { get; }

    private void Pin(RecognitionPresetRow? row)
    {
        if (_preferences is not null)
        {
            _preferences.RecognitionPresetId = row?.Id;
        }
        Refresh();
    }

    private void RerunProbe()
    {
        // Only probes still worth measuring, so a rerun never stalls behind options already measured.
        _probe.Rerun(_activator.Machine, _activator.Unprobed);
        // Refreshes straight away so rows switch to measuring without waiting for the probe's
        // first change.
        Refresh();
    }

    internal void Refresh()
    {
        var results = _activator.ProbeResults();
        var measuring = _probe.Measuring;
        var pinned = _preferences?.RecognitionPresetId;

        foreach (var row in Presets)
        {
            var preset = row.Preset;
            // A row still being measured shows no result, even when an older one exists, so a
            // stale speed never sits beside the measuring text.
            var measurement = measuring.Contains(row.Id) ? null : results.FirstOrDefault(result => result.IsFor(preset));

            var detail = measuring.Contains(row.Id)
                ? _localizer.GetString("Preferences.Recognition.Measuring")
                : measurement is null
                    ? _localizer.GetString("Preferences.Recognition.NotMeasured")
                    : measurement.Failure is not null
                        ? _localizer.GetString("Preferences.Recognition.Failed")
                        : _localizer.Format("Preferences.Recognition.Speed", measurement.PagesPerSecond);

            var device = _localizer.GetString($"Preferences.Recognition.Device.{preset.Device}");
            string[] attributes = preset.Measurement is { } stated
                ? [_localizer.Format("Preferences.Recognition.Accuracy", stated.Accuracy)]
                : [];
            string[] installed = _activator.IsInstalled(preset) ? [_localizer.GetString("Preferences.Recognition.Installed")] : [];
            string[] facts = [device, .. attributes, .. installed];

            var active = _activator.Active?.Id == preset.Id;
            // Summary puts the id first and the active badge before the facts, for example "id,
            // Active, device · accuracy, speed" joined by commas.
            string[] badges = active ? [row.Id, _localizer.GetString("Preferences.Recognition.Active"), .. facts, detail] : [row.Id, .. facts, detail];

            row.State = new RecognitionPresetState(
                Details: string.Join(" · ", facts),
                Speed: detail,
                Tip: measurement?.Failure ?? detail,
                Measured: measurement is not null && measurement.Failure is null,
                Failed: measurement?.Failure is not null,
                IsActive: active,
                IsPinned: row.Id == pinned,
                AccessibleName: string.Join(", ", badges));
        }

        // IsAutomatic is computed from the rows, so it must be raised by hand after every row's
        // state is replaced.
        this.RaisePropertyChanged(nameof(IsAutomatic));
        // Only while nothing is pinned does the first planned candidate become the automatic
        // choice; an empty plan or a pinned row leaves it null.
        var picked = IsAutomatic ? _activator.Plan().Candidates is [{ } first, ..] ? first : null : null;
        AutomaticChoice = picked is null
            ? null
            : _localizer.Format("Preferences.Recognition.Automatic.Choice", picked.Id.Value);
        // Disables the rerun command until every measurement has finished.
        IsMeasuring = measuring.Count > 0;
    }
}
