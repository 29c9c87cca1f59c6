/*
 * Drives a scan dialog: it lists scanners through IScanner, keeps a per-scanner ScanSettings
 * record that the bound option properties read and rewrite, and runs a scan whose file goes to the
 * processing queue. The constructor fires RefreshCommand, and RefreshAsync fills Scanners and then
 * calls Select, which builds Sources and seeds _current from saved settings or defaults. Option
 * setters go through Change, which updates _settings in memory only, while ScanAsync writes that
 * dictionary back to preferences. The _updating flag makes setters ignore writes while Select or
 * RefreshAsync is raising change notifications, and _closing stops a listing that is still running
 * when the dialog is disposed.
 */
using System.Globalization;
using Core.Localization;
using Core.Platform;
using Core.Queue;
using Core.Services;
using Core.Services.Notifications;
using NLog;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace Core.ViewModels;

/// <summary>Picks a scanner, its settings, and starts the scan.</summary>
public sealed class ScanDialogViewModel : ViewModelBase
{
    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

    private readonly IScanner _scanner;
    private readonly IUserPreferencesService _preferences;
    private readonly ProcessingQueue _queue;
    private readonly IToastService? _toasts;
    private readonly IFileLauncher? _files;
    /// <summary>
    /// Working copy of the saved per-scanner settings, keyed by scanner Id, copied in the
    /// constructor so option edits stay in memory until a scan saves them.
    /// </summary>
    private readonly Dictionary<string, ScanSettings> _settings;
    /// <summary>
    /// Cancelled in Dispose so a scanner listing that is still running stops, and RefreshAsync then
    /// returns without touching the view model.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    private Scanner? _selected;
    private ScanSettings? _current;
    private IReadOnlyList<Scanner> _scanners = [];
    private bool _isLoading;
    private bool _saneMissing;
    private string? _twainUnavailable;
    /// <summary>
    /// True only while Updating runs; SelectedScanner and Change ignore any write made in that
    /// time.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Set only while ScanAsync runs, to the Cancel method of that scan's token source, so both
    /// IsScanning and CancelScan depend on it.
    /// </summary>
    private Action? _cancelScan;
    /// <summary>
    /// Latest page count reported by ScanFile.WriteAsync's progress callback, read by ProgressText.
    /// </summary>
    private int _pagesScanned;

    /// <summary>The sources the picked scanner offers.</summary>
    public IReadOnlyList<ScanChoice<ScanSource>> Sources { get; private set; } = [];

    public ScanDialogViewModel(IScanner scanner, IUserPreferencesService preferences, ProcessingQueue queue, IToastService? toasts, IFileLauncher? files = null)
    {
        _scanner = scanner;
        _preferences = preferences;
        _queue = queue;
        _toasts = toasts;
        _files = files;
        _settings = new(preferences.ScannerSettings);

        var localizer = LocalizationService.Current;
        Colours =
        [
            new ScanChoice<ScanColour>(ScanColour.Colour, localizer.GetString("Scan.Dialog.Colour.Colour")),
            new ScanChoice<ScanColour>(ScanColour.Grey, localizer.GetString("Scan.Dialog.Colour.Grey")),
            new ScanChoice<ScanColour>(ScanColour.BlackAndWhite, localizer.GetString("Scan.Dialog.Colour.BlackAndWhite"))
        ];
        // Four fixed resolutions, each labelled through the Scan.Dialog.Dpi format with its
        // number, so 300 yields that format filled with 300.
        Resolutions = [.. new[] { 200, 300, 400, 600 }.Select(dpi => new ScanChoice<int>(dpi, localizer.Format("Scan.Dialog.Dpi", dpi)))];
        Papers =
        [
            new ScanChoice<ScanPaper>(ScanPaper.A4, localizer.GetString("Scan.Dialog.Paper.A4")),
            new ScanChoice<ScanPaper>(ScanPaper.Letter, localizer.GetString("Scan.Dialog.Paper.Letter")),
            new ScanChoice<ScanPaper>(ScanPaper.Legal, localizer.GetString("Scan.Dialog.Paper.Legal")),
            new ScanChoice<ScanPaper>(ScanPaper.Auto, localizer.GetString("Scan.Dialog.Paper.Auto"))
        ];

        RefreshCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(RefreshAsync));
        ScanCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(ScanAsync));
        // Anything that escapes ScanAsync's own catch is logged here, rather than left to
        // ReactiveUI's default exception handler.
        RegisterDisposable(ScanCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, "Scanning failed unexpectedly")));
        PrintSeparatorSheetCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(PrintSeparatorSheetAsync));
        RegisterDisposable(PrintSeparatorSheetCommand.ThrownExceptions.Subscribe(ex => Log.Error(ex, "Writing the separator sheet failed")));
        // The token source is disposed with the view model, and Dispose cancels it first.
        RegisterDisposable(_closing);

        // Starts the first listing as soon as the dialog is built, and RefreshAsync sets IsLoading
        // while it runs.
        RefreshCommand.Fire();
    }

    public ReactiveCommand<RxVoid, RxVoid> RefreshCommand { get; }

    /// <summary>Returns <see langword="true"/> when the dialog should close.</summary>
    public ReactiveCommand<RxVoid, bool> ScanCommand { get; }

    /// <summary>Writes the separator sheet and opens it for printing.</summary>
    public ReactiveCommand<RxVoid, RxVoid> PrintSeparatorSheetCommand { get; }

    public IReadOnlyList<Scanner> Scanners
    {
        get => _scanners;
        private set => this.RaiseAndSetIfChanged(ref _scanners, value);
    }

    public Scanner? SelectedScanner
    {
        get => _selected;
        set
        {
            // A null write is dropped, as is any write made while Updating runs, so a control that
            // echoes a refreshed list cannot change the selection.
            if (value is null || _updating)
                return;

            // Running Select inside Updating keeps the option setters from writing interim control
            // values into the new scanner's settings.
            Updating(() => Select(value));
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isLoading, value);
            // ShowsList, IsEmpty, CanEdit and CanScan all derive from IsLoading, so they are
            // raised along with it.
            RaiseStateChanged();
        }
    }

    /// <summary>Whether a scan is in progress.</summary>
    public bool IsScanning => _cancelScan is not null;

    public bool ShowsList => !IsLoading && Scanners.Count > 0;
    public bool HasScanners => Scanners.Count > 0;
    public bool IsEmpty => !IsLoading && Scanners.Count == 0;

    /// <summary>Whether SANE was reported missing when the scanners were listed.</summary>
    public bool SaneMissing
    {
        get => _saneMissing;
        private set => this.RaiseAndSetIfChanged(ref _saneMissing, value);
    }

    /// <summary>Set, with the reason, when the TWAIN scanners could not be listed.</summary>
    public string? TwainUnavailable
    {
        get => _twainUnavailable;
        private set => this.RaiseAndSetIfChanged(ref _twainUnavailable, value);
    }
    public bool CanEdit => !IsLoading && !IsScanning;
    /// <summary>
    /// Scanning also needs a selected scanner, so an empty scanner list leaves this false.
    /// </summary>
    public bool CanScan => CanEdit && _selected is not null;

    /// <summary>How far the current scan got, for the part of the dialog the scan replaces the settings with.</summary>
    public string ProgressText => _pagesScanned switch
    {
        0 => LocalizationService.Current.GetString("Scan.Dialog.Scanning"),
        1 => LocalizationService.Current.GetString("Scan.Dialog.Scanned.One"),
        var pages => LocalizationService.Current.Format("Scan.Dialog.Scanned", pages)
    };

    // The options below write to the selected scanner's settings straight away.
    public ScanChoice<ScanSource> Source
    {
        // Matches the stored value against the offered choices, and yields null when _current is
        // null or holds a value that Sources does not contain.
        get => Sources.FirstOrDefault(choice => choice.Value == _current?.Source)!;
        // Each setter builds a new record with one field changed; Change drops the write during
        // Updating or before a scanner is chosen.
        set => Change(value, settings => settings with { Source = value.Value });
    }

    public IReadOnlyList<ScanChoice<ScanColour>> Colours { get; }

    public ScanChoice<ScanColour> Colour
    {
        get => Colours.FirstOrDefault(choice => choice.Value == _current?.Colour)!;
        set => Change(value, settings => settings with { Colour = value.Value });
    }

    public IReadOnlyList<ScanChoice<int>> Resolutions { get; }

    public ScanChoice<int> Resolution
    {
        get => Resolutions.FirstOrDefault(choice => choice.Value == _current?.Dpi)!;
        set => Change(value, settings => settings with { Dpi = value.Value });
    }

    public IReadOnlyList<ScanChoice<ScanPaper>> Papers { get; }

    public ScanChoice<ScanPaper> Paper
    {
        get => Papers.FirstOrDefault(choice => choice.Value == _current?.Paper)!;
        set => Change(value, settings => settings with { Paper = value.Value });
    }

    public bool SkipBlankPages
    {
        // With no scanner selected, this and Straighten read true while BlankSeparators reads
        // false.
        get => _current?.SkipBlankPages ?? true;
        set => Change(value, settings => settings with { SkipBlankPages = value });
    }

    public bool Straighten
    {
        get => _current?.Straighten ?? true;
        set => Change(value, settings => settings with { Straighten = value });
    }

    public bool BlankSeparators
    {
        get => _current?.BlankSeparators ?? false;
        set => Change(value, settings => settings with { BlankSeparators = value });
    }

    /// <summary>Scans the pages into a file in the queue, returning whether the dialog should close.</summary>
    private async Task<bool> ScanAsync()
    {
        // Scanner and settings are captured at the start, so the values this scan uses and saves
        // stay fixed for it.
        var scanner = _selected;
        var settings = _current;

        // A fresh token source for each scan; CancelScan reaches it through _cancelScan, which
        // keeps IsScanning true until finally clears it.
        var cancel = new CancellationTokenSource();
        _cancelScan = cancel.Cancel;
        // Resets the progress text to its zero-page wording before the state change shows the
        // scanning view.
        ShowPages(0);
        RaiseStateChanged();
        string? path = null;

        try
        {
            // Saving before the scan starts keeps the settings it used even if the scan then
            // fails.
            _settings[scanner.Id] = settings;
            _preferences.ScannerSettings = new Dictionary<string, ScanSettings>(_settings);
            _preferences.LastScannerId = scanner.Id;

            // Consumes the scanner's page stream, reports each count through ShowPages, and
            // returns the file path (null when no page arrived), the page count, and the exception
            // that stopped the scanner early.
            var (file, pages, stopped) = await ScanFile.WriteAsync(
                _preferences.ScansFolder,
                _scanner.ScanAsync(scanner, settings, cancel.Token),
                settings.BlankSeparatorRun,
                DateTime.Now,
                new Progress<int>(ShowPages),
                cancel.Token);
            path = file;

            if (path is null)
            {
                // Reached when Stop was pressed before the scanner sent anything.
                if (cancel.IsCancellationRequested)
                    return false;

                // The scanner finished without sending anything, so this is reported as
                // information and the dialog closes.
                Log.Info("The scanner sent no pages");
                Toast(LocalizationService.Current.GetString("Scan.Empty.Title"),
                    LocalizationService.Current.GetString("Scan.Empty.Message"), ToastSeverity.Information);
                return true;
            }

            // The file is queued even when the scanner stopped early, so the pages that did arrive
            // are processed, and CancellationToken.None keeps Stop from aborting the queueing.
            await _queue.EnqueueScanAsync(path, CancellationToken.None);

            if (stopped is not null)
            {
                Log.Warn(stopped, "The scanner stopped after {Pages} pages", pages);
                // One page picks the singular title; any other count fills the format, so 5 pages
                // formats Scan.Stopped.Title with 5, and severity stays Error.
                Toast(pages == 1 ? LocalizationService.Current.GetString("Scan.Stopped.Title.One") : LocalizationService.Current.Format("Scan.Stopped.Title", pages),
                    stopped.Message);
            }
            return true;
        }
        catch (Exception ex)
        {
            // Stopping a scan shows up as an exception too.
            if (path is null && cancel.IsCancellationRequested)
                return false;

            // Any other failure, including one after the file was written, is logged and shown,
            // and the dialog closes.
            Log.Warn(ex, "Scanning failed");
            Toast(LocalizationService.Current.GetString("Scan.Failed.Title"), ex.Message);
            return true;
        }
        finally
        {
            // Runs on every exit path, so IsScanning drops back to false and the settings view
            // returns.
            _cancelScan = null;
            RaiseStateChanged();
            // Disposed only after _cancelScan is cleared, so CancelScan cannot call Cancel on a
            // disposed source, which would throw ObjectDisposedException.
            cancel.Dispose();
        }
    }

    /// <summary>Writes the sheet to a temp file and hands it to a program to open.</summary>
    private async Task PrintSeparatorSheetAsync()
    {
        var localizer = LocalizationService.Current;
        var title = localizer.GetString("Separator.Title");

        // A new temp subdirectory for each call lets the file take the localized title as its name
        // without clashing with an earlier sheet.
        var sheet = Path.Combine(Directory.CreateTempSubdirectory().FullName, title + ".pdf");
        // Writing runs on the thread pool, and the paper size is the current culture's default.
        await Task.Run(() => SeparatorSheet.Write(sheet, ScanSettings.DefaultPaper(CultureInfo.CurrentCulture), title, localizer.GetString("Separator.Hint")));

        // Without a launcher, or when no app opens the file, the sheet stays on disk and only its
        // path is logged.
        if (_files is null || !await _files.OpenAsync(sheet))
            Log.Warn("No app opened the separator sheet {Path}", sheet);
    }

    /// <summary>Stops the scan in progress, keeping what it scanned.</summary>
    public void CancelScan() => _cancelScan?.Invoke();

    private void ShowPages(int pages)
    {
        _pagesScanned = pages;
        // ProgressText is computed, so it needs an explicit notification.
        this.RaisePropertyChanged(nameof(ProgressText));
    }

    /// <summary>
    /// Does nothing without a toast service; a blank message is replaced by the localized no-reason
    /// text, and severity defaults to Error.
    /// </summary>
    private void Toast(string title, string message, ToastSeverity severity = ToastSeverity.Error) =>
        _toasts?.Show(new()
        {
            Title = title,
            Message = string.IsNullOrWhiteSpace(message) ? LocalizationService.Current.GetString("Scan.Failed.NoReason") : message,
            Severity = severity
        });

    /// <summary>Lists the scanners and the sources (flatbed, feeder, duplex) they offer.</summary>
    private async Task RefreshAsync()
    {
        // Captured once so every check below refers to the same token, which Dispose cancels.
        var closed = _closing.Token;
        IsLoading = true;

        ScannerList found;
        try
        {
            found = await _scanner.ListAsync(closed);
        }
        catch (OperationCanceledException) when (closed.IsCancellationRequested)
        {
            // The dialog closed during listing, so all state is left as it is, IsLoading included.
            return;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Listing scanners failed");
            // Any other failure counts as finding no scanners, so the empty view shows instead of
            // the loading state.
            found = new([]);
        }

        // Listing may finish just as the dialog closes, and this stops the updates below from
        // running after disposal.
        if (closed.IsCancellationRequested)
            return;

        Updating(() =>
        {
            Scanners = found.Scanners;
            SaneMissing = found.SaneMissing;
            // The reported reason is appended to the key, which selects its localized text.
            TwainUnavailable = found.TwainUnavailable is { } twain ? LocalizationService.Current.GetString($"Scan.NoScanner.Twain.{twain}") : null;

            // Prefers the scanner already selected, then the last one scanned with, then the first
            // scanner found.
            var keep = _selected?.Id ?? _preferences.LastScannerId;
            // Cleared so Select does not return early for an equal scanner, and instead rebuilds
            // Sources and settings from the new list.
            _selected = null;

            var scanner = found.Scanners.FirstOrDefault(scanner => scanner.Id == keep) ?? found.Scanners.FirstOrDefault();
            if (scanner is not null)
                Select(scanner);
            else
                this.RaisePropertyChanged(nameof(SelectedScanner));
        });

        // Setting IsLoading to false also re-raises the state properties, so either the list or
        // the empty view appears.
        IsLoading = false;
    }

    /// <summary>Selects a scanner and seeds its settings from what was scanned with it before.</summary>
    private void Select(Scanner scanner)
    {
        // Selecting the scanner already chosen keeps its current settings untouched.
        if (scanner == _selected)
            return;

        _selected = scanner;
        // Clearing _current first makes Source read null while Sources is swapped, so the old
        // choice is not matched against the new list.
        _current = null;
        this.RaisePropertyChanged(nameof(Source));

        Sources =
        [
            .. Enum.GetValues<ScanSource>()
                .Where(source => source switch
                {
                    ScanSource.Flatbed => scanner.Flatbed,
                    ScanSource.Feeder => scanner.Feeder,
                    _ => scanner.Duplex
                })
                .Select(source => new ScanChoice<ScanSource>(source, LocalizationService.Current.GetString($"Scan.Dialog.Source.{source}")))
        ];

        var defaults = ScanSettings.Default(scanner, CultureInfo.CurrentCulture);
        // Saved settings take priority over defaults, so a scanner last used with its feeder keeps
        // the feeder while it is still offered.
        _current = _settings.GetValueOrDefault(scanner.Id) ?? defaults;
        // If the saved source is no longer offered, only the source falls back to the default and
        // the other saved options stay.
        if (Sources.All(choice => choice.Value != _current.Source))
            _current = _current with { Source = defaults.Source };

        this.RaisePropertyChanged(nameof(SelectedScanner));
        this.RaisePropertyChanged(nameof(Sources));
        RaiseSettingsChanged();
        RaiseStateChanged();
    }

    /// <summary>Applies a change while the option setters ignore what the bound controls write back.</summary>
    private void Updating(Action update)
    {
        _updating = true;
        try
        {
            update();
        }
        finally
        {
            // Reset in finally so an exception in the update cannot leave every option setter
            // ignoring writes.
            _updating = false;
        }
    }

    /// <summary>Applies a change to the selected scanner's settings, and remembers it.</summary>
    private void Change<T>(T? value, Func<ScanSettings, ScanSettings> change)
    {
        // Drops writes made during Updating, null choices, and any write before a scanner is
        // selected.
        if (_updating || value is null || _selected is null || _current is null)
            return;

        _current = change(_current);
        // Kept in memory only; ScanAsync saves the whole dictionary to preferences when a scan
        // starts.
        _settings[_selected.Id] = _current;
        // Raises every option so each bound control re-reads its value from _current.
        RaiseSettingsChanged();
    }

    private void RaiseSettingsChanged()
    {
        this.RaisePropertyChanged(nameof(Source));
        this.RaisePropertyChanged(nameof(Colour));
        this.RaisePropertyChanged(nameof(Resolution));
        this.RaisePropertyChanged(nameof(Paper));
        this.RaisePropertyChanged(nameof(SkipBlankPages));
        this.RaisePropertyChanged(nameof(Straighten));
        this.RaisePropertyChanged(nameof(BlankSeparators));
    }

    private void RaiseStateChanged()
    {
        this.RaisePropertyChanged(nameof(ShowsList));
        this.RaisePropertyChanged(nameof(HasScanners));
        this.RaisePropertyChanged(nameof(IsEmpty));
        this.RaisePropertyChanged(nameof(IsScanning));
        this.RaisePropertyChanged(nameof(CanEdit));
        this.RaisePropertyChanged(nameof(CanScan));
    }

    protected override void Dispose(bool disposing)
    {
        // Cancelling lets a running RefreshAsync return without updating, before base disposal.
        if (disposing)
            _closing.Cancel();
        base.Dispose(disposing);
    }
}
