using System;

namespace Core.ViewModels;

using Core.Services.Recognition.Catalog;
using ReactiveUI;

/// <summary>
/// One recognition model option as the preferences list renders it — its <see cref="State"/> is
/// already phrased, so the control only displays it.
/// </summary>
public sealed class RecognitionPresetRow : ViewModelBase
{
    private readonly Action<RecognitionPresetRow> _pin;
    private RecognitionPresetState _state;

    public RecognitionPresetRow(RecognitionPreset preset, Action<RecognitionPresetRow> pin)
    {
        _pin = pin;
        Preset = preset;
    }

    internal RecognitionPreset Preset { get; }

    public string Id => Preset.Id.Value;

    public RecognitionPresetState State
    {
        get => _state;
        // Raises IsPinned too, because that property reads through State and would otherwise never
        // notify the control when pinning changes.
        internal set { this.RaiseAndSetIfChanged(ref _state, value); this.RaisePropertyChanged(nameof(IsPinned)); }
    }

    public bool IsPinned
    {
        get => State.IsPinned;
        // Setting false does nothing; a row is only unpinned by pinning another row or switching
        // to automatic, so the list acts like a radio group.
        set { if (value) _pin(this); }
    }
}
