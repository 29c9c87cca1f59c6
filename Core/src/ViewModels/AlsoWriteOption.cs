using Core.Localization;
using Core.Services.Export;
using Core.Services.Licensing;
using ReactiveUI;

namespace Core.ViewModels;

/// <summary>
/// One checkbox in the New Note dialog's "Also write" list. It is a thin projection of an
/// <see cref="ExportFormat"/>: the identity, the display text, whether it is locked behind the
/// user's tier, and whether it is checked. Locked-ness is kept as a delegate rather than read
/// from the gate directly, so this option never depends on how the licence is consumed.
/// </summary>
public sealed class AlsoWriteOption : ViewModelBase
{
    private readonly Func<ExportFormat, bool> _isLocked;
    private readonly Action<AlsoWriteOption> _changed;
    private ILocalizationService _localizer;
    private string _name;
    private bool _isChecked;

    public AlsoWriteOption(ExportFormat format, bool isChecked,
        Func<ExportFormat, bool> isLocked, Action<AlsoWriteOption> changed, ILocalizationService localizer)
    {
        // The delegate is stored rather than evaluated once, so IsLocked reflects the gate's
        // current answer each time it is read.
        _isLocked = isLocked;
        _changed = changed;
        _localizer = localizer;
        Format = format;
        _name = localizer.GetString(format.FileTypeNameKey);
        _isChecked = isChecked;
    }

    public ExportFormat Format { get; }

    public string Name
    {
        get => _name;
        private set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public bool IsChecked
    {
        get => _isChecked;
        // The callback runs on every set, even when the value is unchanged and no notification was
        // raised, so the owner must tolerate repeat calls.
        set { this.RaiseAndSetIfChanged(ref _isChecked, value); _changed(this); }
    }

    /// <summary>True while the format is locked for the user.</summary>
    public bool IsLocked => _isLocked(Format);

    /// <summary>
    /// Why the option is locked — the format's name and the tier it requires. Null while the
    /// option is unlocked.
    /// </summary>
    public string LockedText => IsLocked
        ? _localizer.Format("Export.Locked", _localizer.GetString(Format.DisplayNameKey),
            _localizer.GetString($"License.Tier.{EntitlementRegistry.RequiredTier(Format.Gate!.Value)}"))
        : null;

    /// <summary>
    /// Re-fetches the name and re-reads the locked text after a language switch. The checkbox is a
    /// UI control like any other and is in the dialog for its whole lifetime, so without this it
    /// would stay in whatever language was current when the dialog opened.
    /// </summary>
    public void Refresh(ILocalizationService current)
    {
        // The new localizer is kept so later reads of LockedText use the current language, not the
        // one passed to the constructor.
        _localizer = current;
        Name = current.GetString(Format.FileTypeNameKey);
        // IsLocked and LockedText are computed on read, so they must be announced explicitly for
        // bindings to re-read them.
        this.RaisePropertyChanged(nameof(IsLocked));
        this.RaisePropertyChanged(nameof(LockedText));
    }
}
