/*
 * Backs the Queue page by keeping a sorted, filtered and paged window of queue Jobs in an
 * observable collection, tracking which rows are checked, and forwarding cancel, remove, retry,
 * clear, combine, rotate, split and shrink requests to the processing queue. Rows arrive in two
 * ways: LoadMoreAsync pages them in for the current search text and review filter, and JobChanged
 * events insert, move, update or drop single rows. Jobs and the _rows id lookup are kept in step,
 * and a reload counter makes pages from an older search discard themselves. After each change the
 * queue status is read again through a coalescing counter, so only one read loop runs at a time.
 * Preferences hold the view mode, card width, review filter and the flags for one-time notices.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using Core.Localization;
using Core.Platform;
using Core.Queue;
using Core.Services;
using Core.Services.Licensing;
using Core.Services.Notifications;
using Core.Services.Recognition;
using ReactiveUI;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;
using Splat;
using NLog;
using System.Linq;
using Disposables = ReactiveUI.Primitives.Disposables;

namespace Core.ViewModels;

/// <summary>
/// The Queue page. It shows the reactive Jobs against search filters.
/// </summary>
public sealed class HomeViewModel : ViewModelBase
{
    /// <summary>
    /// Quiet time after the last edit of SearchText before the search is applied; edits that arrive
    /// within it replace the pending one.
    /// </summary>
    private static readonly TimeSpan SearchPause = TimeSpan.FromMilliseconds(250);
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Maps a Job id to its row for every row currently in Jobs. Place adds entries, and Forget and
    /// Reload remove them, so queue events only reach rows that are on the page.
    /// </summary>
    private readonly Dictionary<long, JobViewModel> _rows = [];
    /// <summary>
    /// Ids of selected unfinished Jobs that Clear cancelled. OnJobChanged removes such a Job once
    /// it reports finished, and RemoveAsync drops the id after a successful removal.
    /// </summary>
    private readonly HashSet<long> _removeWhenFinished = [];
    private readonly ProcessingQueue? _queue;
    private readonly IToastService? _toasts;
    private readonly IFileLauncher? _files;
    private readonly IUserPreferencesService? _preferences;
    private readonly IProUpsellService? _upsell;
    private readonly ILicenseService? _licenses;
    private readonly IScanner? _scanner;
    /// <summary>
    /// Every change to Jobs that follows an await or a queue event goes through this invoker, so
    /// the collection is only changed on the thread it returns to.
    /// </summary>
    private readonly Func<Action, Task> _invokeOnUiThread;
    /// <summary>
    /// Row last toggled; SelectRange extends the range from it.
    /// </summary>
    private JobViewModel? _anchor;
    /// <summary>
    /// Stays true until a page comes back shorter than Chunk. Place also reads it, so that rows are
    /// not added past the loaded end while more pages remain.
    /// </summary>
    private bool _hasMore = true;
    /// <summary>
    /// Keeps a second LoadMoreAsync call from starting while one is still reading.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Generation number raised by Reload; a load that started under an older number throws its
    /// page away.
    /// </summary>
    private int _searches;
    /// <summary>
    /// Counts SearchText edits so that only the newest edit survives the pause.
    /// </summary>
    private int _edits;
    private bool _needsReview;
    /// <summary>
    /// Trimmed search text that is actually applied to loads and Matches; _searchText is the raw
    /// text bound to the box.
    /// </summary>
    private string _search = "";
    private readonly Signal<RxVoid> _selectionChanged = new();
    private QueueStatus? _status;
    /// <summary>
    /// Number of status refreshes requested and not yet served; nonzero means a read loop is
    /// running.
    /// </summary>
    private int _statusRequests;
    private bool _isCardsView = true;
    private double _cardWidth = Core.Services.CardWidth.Default;
    private bool _isEmpty;
    private bool _hasFinished;
    private bool _hasSelection;
    private bool _canCombine;
    private bool _canRotateAll;
    private bool _canSplit;
    private bool _hasNoMatches;
    private string _searchText = "";

    public ObservableCollection<JobViewModel> Jobs { get; } = [];
    /// <summary>
    /// Page size for LoadMoreAsync. A page with exactly this many Jobs means another page may
    /// follow.
    /// </summary>
    public int Chunk { get; set; } = 100;

    public bool IsCardsView
    {
        get => _isCardsView;
        set
        {
            // The constructor sets this before _preferences is assigned, so that first assignment
            // raises change notices without writing the loaded value back.
            this.RaiseAndSetIfChanged(ref _isCardsView, value);
            this.RaisePropertyChanged(nameof(IsListView));
            if (_preferences is not null)
            {
                _preferences.QueueViewMode = value ? QueueViewMode.Cards : QueueViewMode.List;
            }
        }
    }

    public bool IsListView => !IsCardsView;

    public double CardWidth
    {
        get => _cardWidth;
        set
        {
            this.RaiseAndSetIfChanged(ref _cardWidth, value);
            if (_preferences is not null)
            {
                _preferences.CardWidth = value;
            }
        }
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set => this.RaiseAndSetIfChanged(ref _isEmpty, value);
    }

    /// <summary>
    /// Tells the page there is something to clear away.
    /// </summary>
    public bool HasFinished
    {
        get => _hasFinished;
        private set
        {
            this.RaiseAndSetIfChanged(ref _hasFinished, value);
            // CanClear is derived from this value, and the Clear command's enablement observes
            // CanClear, so both must be raised.
            this.RaisePropertyChanged(nameof(CanClear));
        }
    }

    /// <summary>
    /// Tells the page rows are checked.
    /// </summary>
    public bool HasSelection
    {
        get => _hasSelection;
        private set
        {
            this.RaiseAndSetIfChanged(ref _hasSelection, value);
            // A selection switches the clear button from clearing finished Jobs to clearing the
            // selected ones, so its text and tooltip change too.
            this.RaisePropertyChanged(nameof(CanClear));
            this.RaisePropertyChanged(nameof(ClearText));
            this.RaisePropertyChanged(nameof(ClearToolTip));
        }
    }

    /// <summary>
    /// Tells the page whether the clear button is enabled.
    /// </summary>
    public bool CanClear => HasFinished || HasSelection;

    /// <summary>
    /// Shows the word on the clear button.
    /// </summary>
    public string ClearText => LocalizationService.Current.GetString(HasSelection ? "Queue.ClearSelected" : "Queue.ClearFinished");

    /// <summary>
    /// Shows what the clear button does.
    /// </summary>
    public string ClearToolTip => LocalizationService.Current.GetString(HasSelection ? "Queue.ClearSelected.ToolTip" : "Queue.ClearFinished.ToolTip");

    /// <summary>
    /// Tells the page whether its selection can be merged into one file.
    /// </summary>
    public bool CanCombine
    {
        get => _canCombine;
        private set => this.RaiseAndSetIfChanged(ref _canCombine, value);
    }

    /// <summary>
    /// Tells the page whether its selection can be rotated as a Job.
    /// </summary>
    public bool CanRotateAll
    {
        get => _canRotateAll;
        private set => this.RaiseAndSetIfChanged(ref _canRotateAll, value);
    }

    /// <summary>
    /// Tells the page whether its selection can be split into two files.
    /// </summary>
    public bool CanSplit
    {
        get => _canSplit;
        private set => this.RaiseAndSetIfChanged(ref _canSplit, value);
    }

    public IObservable<RxVoid> SelectionChanged => _selectionChanged;

    public bool HasNoMatches
    {
        get => _hasNoMatches;
        private set => this.RaiseAndSetIfChanged(ref _hasNoMatches, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            this.RaiseAndSetIfChanged(ref _searchText, value);
            // The selection is dropped at once, while the new filter is applied only after
            // SearchPause.
            ClearSelection();
            string search = value.Trim();
            // Each edit takes a new number; SearchAfterPauseAsync applies its text only if no
            // later edit came in. The task is not awaited.
            _ = SearchAfterPauseAsync(search, ++_edits);
        }
    }

    public bool NeedsReview
    {
        get => _needsReview;
        set
        {
            // Without this early return, setting the same value would still clear and reload the
            // whole list.
            if (_needsReview == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _needsReview, value);
            if (_preferences is not null)
            {
                _preferences.QueueNeedsReview = value;
            }

            // Reload empties the list and starts a new generation, then the first page is read
            // with the new filter.
            Reload();
            _ = Logged(LoadMoreAsync, "Filtering the queue failed");
        }
    }

    /// <summary>
    /// With the review filter on, an active search picks the no-matches text and an empty search
    /// picks the none-to-review text; without the filter only the search no-matches text is used.
    /// </summary>
    public string NoMatchesText => LocalizationService.Current.GetString(NeedsReview
        ? _search.Length > 0 ? "Queue.NeedsReview.NoMatches" : "Queue.NeedsReview.None"
        : "Queue.Search.NoMatches");

    /// <summary>
    /// Example: CheckWords 3 with JobsToCheck 1 gives the words-in-one-Job text, CheckWords 3 with
    /// JobsToCheck 2 gives the words text with both numbers, and CheckWords 0 or no status gives
    /// null.
    /// </summary>
    public string? CheckText => _status switch
    {
        { CheckWords: 1 } => LocalizationService.Current.GetString("Queue.Check.OneWord"),
        { CheckWords: > 1, JobsToCheck: 1 } status => LocalizationService.Current.Format("Queue.Check.WordsInOneJob", status.CheckWords),
        { CheckWords: > 1 } status => LocalizationService.Current.Format("Queue.Check.Words", status.CheckWords, status.JobsToCheck),
        _ => null,
    };

    public bool HasCheckWords => _status?.CheckWords > 0;

    /// <summary>
    /// False when there is no license service; otherwise true on the Free tier or during a trial.
    /// </summary>
    public bool ShowsUpgrade => _licenses?.State is { } state && (state.Tier == LicenseTier.Free || state.IsTrial);

    /// <summary>
    /// Joins only the parts that are not null, for example the processing and queued texts when no
    /// page count or time estimate is known.
    /// </summary>
    public string StatusText => Status is null
        ? ""
        : string.Join(" · ", new[] { ProcessingText, QueuedText, PagesText, RemainingText }.OfType<string>());

    /// <summary>
    /// Hides the status once nothing is processing or queued, although _status still holds the
    /// finished and check counts used by HasFinished and CheckText.
    /// </summary>
    private QueueStatus? Status => _status is { } status && status.Processing + status.Queued > 0 ? status : null;

    public bool HasStatus => Status is not null;

    public string? ProcessingText => Status is { } status
        ? LocalizationService.Current.Format("Queue.Status.Processing", status.Processing)
        : null;

    public string? QueuedText => Status is { } status
        ? LocalizationService.Current.Format("Queue.Status.Queued", status.Queued)
        : null;

    /// <summary>
    /// Null pages give no part, 1 takes the singular text, and any other count is formatted into
    /// the plural text.
    /// </summary>
    public string? PagesText => Status?.RemainingPages switch
    {
        null => null,
        1 => LocalizationService.Current.GetString("Queue.OnePage"),
        int pages => LocalizationService.Current.Format("Queue.Pages", pages),
    };

    public string? RemainingText => Status?.Remaining is { } left
        ? LocalizationService.Current.Format("Queue.Status.Left", Duration(left))
        : null;

    public RecognitionStarter? Recognition { get; }

    public ReactiveCommand<RxVoid, RxVoid> ProcessFilesCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ScanCommand { get; }
    public ReactiveCommand<JobViewModel, RxVoid> CancelCommand { get; }
    public ReactiveCommand<JobViewModel, RxVoid> RemoveCommand { get; }
    public ReactiveCommand<JobViewModel, RxVoid> RetryCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ClearCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CombineCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> RotateAllCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> SplitCommand { get; }
    public ReactiveCommand<JobViewModel, RxVoid> ShrinkToFitCommand { get; }
    public ReactiveCommand<JobViewModel, RxVoid> RevealOutputCommand { get; }
    public ReactiveCommand<JobViewModel, RxVoid> ShowDetailCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CheckCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> UpgradeCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ClearSearchCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ShowCardsCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ShowListCommand { get; }

    public Interaction<RxVoid, IReadOnlyList<string>> OpenFiles { get; } = new();
    public Interaction<DocumentDetailViewModel, RxVoid> ShowDocument { get; } = new();
    public Interaction<CheckViewModel, RxVoid> ShowCheck { get; } = new();

    /// <summary>
    /// Collects no more than one page number for splitting the selected Job.
    /// </summary>
    public Interaction<(string File, int Pages), int?> ChooseSplitPage { get; } = new();

    /// <summary>
    /// Shows the scanner dialog that opens above the page.
    /// </summary>
    public Interaction<ScanDialogViewModel, bool> ShowScan { get; } = new();

    /// <summary>
    /// Checks out the tier the user picked in the Pro dialog.
    /// </summary>
    /// <remarks>
    /// Returns null if the user cancels.
    /// </remarks>
    public Interaction<RxVoid, LicenseTier?> ConfirmUpgradePurchase { get; } = new();

    /// <summary>
    /// Builds the Queue page from the Core services.
    /// </summary>
    public HomeViewModel() : this(
        Locator.Current.GetService<ProcessingQueue>(),
        Locator.Current.GetService<RecognitionStarter>(),
        Locator.Current.GetService<IToastService>(),
        Locator.Current.GetService<IFileLauncher>(),
        Locator.Current.GetService<IUserPreferencesService>(),
        Locator.Current.GetService<IProUpsellService>(),
        scanner: Locator.Current.GetService<IScanner>(),
        licenses: Locator.Current.GetService<ILicenseService>())
    {
    }

    /// <param name="queue">The Queue of Jobs, or null when the Queue has not been built yet.</param>
    /// <param name="recognition">Exposed as Recognition.</param>
    /// <param name="toasts">Shows errors and notices, or null on a headless host.</param>
    /// <param name="files">Opens a file on disk, or null on a headless host.</param>
    /// <param name="preferences">Stores the view mode, card width and review filter, or null outside the app.</param>
    /// <param name="upsell">Opens the checkout, or null outside the app.</param>
    /// <param name="licenses">Tracks the current entitlement so that the Free-tier Pro suggestion can hide itself once a Pro license is activated.</param>
    /// <param name="scanner">Exposes the system scanners and scan job execution, or null on a platform without a scanner service.</param>
    /// <param name="invokeOnUiThread">Puts observable queue changes on the UI thread. Defaults to Dispatcher.UIThread; tests inject a synchronous shim.</param>
    /// <param name="bus">Delivers filing size limit changes. Defaults to ReactiveUI's message bus.</param>
    internal HomeViewModel(ProcessingQueue? queue, RecognitionStarter? recognition, IToastService? toasts, IFileLauncher? files, IUserPreferencesService? preferences, IProUpsellService? upsell = null, Func<Action, Task>? invokeOnUiThread = null, IMessageBus? bus = null, IScanner? scanner = null, ILicenseService? licenses = null)
    {
        _queue = queue;
        _upsell = upsell;
        _licenses = licenses;
        _scanner = scanner;
        _toasts = toasts;
        _files = files;
        Recognition = recognition;
        // The default invoker posts the action to Avalonia's UI dispatcher and returns a task that
        // completes once the action has run.
        _invokeOnUiThread = invokeOnUiThread ?? ((action) => Dispatcher.UIThread.InvokeAsync(action).GetTask());

        if (preferences is not null)
        {
            // Assigned through the setters before _preferences is set, so they raise notices
            // without saving again; _needsReview is written to the field directly so that no
            // Reload runs during construction.
            IsCardsView = preferences.QueueViewMode == QueueViewMode.Cards;
            CardWidth = preferences.CardWidth;
            _needsReview = preferences.QueueNeedsReview;
            _preferences = preferences;
        }

        RegisterDisposable(_selectionChanged);
        ShowCardsCommand = RegisterDisposable(ReactiveCommand.Create(() => { IsCardsView = true; }));
        ShowListCommand = RegisterDisposable(ReactiveCommand.Create(() => { IsCardsView = false; }));
        // Asks the view for paths through the OpenFiles interaction, then lets AddFilesAsync
        // filter and enqueue them.
        ProcessFilesCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(async () =>
        {
            IReadOnlyList<string> paths = await OpenFiles.Handle(RxVoid.Default);
            await AddFilesAsync(paths);
        }));
        ScanCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(ScanAsync));
        // Goes through the SearchText setter, so the selection is cleared and the empty search is
        // applied after the usual pause.
        ClearSearchCommand = RegisterDisposable(ReactiveCommand.Create(() => { SearchText = ""; }));
        // With no queue, cancelling completes without doing anything; a failure is logged with the
        // row's path instead of reaching the command.
        CancelCommand = RegisterDisposable(ReactiveCommand.CreateFromTask<JobViewModel>(row => Logged(
            () => _queue?.CancelAsync(row.Job.Id) ?? Task.CompletedTask,
            "Cancelling {Path} failed", row)));
        RemoveCommand = RegisterDisposable(ReactiveCommand.CreateFromTask<JobViewModel>(row => Logged(
            () => RemoveAsync(row.Job.Id),
            "Removing {Path} failed", row)));
        RetryCommand = RegisterDisposable(ReactiveCommand.CreateFromTask<JobViewModel>(row => Logged(
            () => _queue?.RetryAsync(row.Job.Id) ?? Task.CompletedTask,
            "Retrying {Path} failed", row)));
        // Works in two modes: with checked rows it removes exactly those Jobs, and with none it
        // asks the queue to clear every finished Job.
        ClearCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(
            () => Logged(async () =>
            {
                if (_queue is null)
                {
                    return;
                }

                List<Job> selected = [.. Jobs.Where(row => row.IsSelected).Select(row => row.Job)];
                if (selected.Count > 0)
                {
                    IEnumerable<Job> pending = selected.Where(job => !job.IsFinished);
                    foreach (long queued in pending.Select(job => job.Id))
                    {
                        // The mark is set before cancelling, so a finish reported while
                        // CancelAsync runs is already seen by OnJobChanged. If cancelling throws,
                        // the mark is undone and the exception reaches Logged.
                        _removeWhenFinished.Add(queued);
                        try
                        {
                            await _queue.CancelAsync(queued);
                        }
                        catch
                        {
                            _removeWhenFinished.Remove(queued);
                            throw;
                        }
                    }

                    foreach (Job job in selected)
                    {
                        // If the queue declines to remove a Job that is still running, its row
                        // stays; its id stays in _removeWhenFinished, and OnJobChanged removes it
                        // once it finishes.
                        await RemoveAsync(job.Id);
                    }

                    return;
                }

                // Only the returned ids that still have a row are forgotten; others were never
                // loaded or have already left the page.
                IReadOnlyList<long> cleared = await _queue.ClearFinishedAsync();
                await _invokeOnUiThread(() =>
                {
                    foreach (long id in cleared)
                    {
                        if (_rows.TryGetValue(id, out JobViewModel? row))
                        {
                            Forget(row);
                        }
                    }
                });
                await RefreshStatusAsync();
            }, "Clearing Jobs failed"),
            this.WhenAnyValue(x => x.CanClear)));
        CombineCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(CombineAsync, this.WhenAnyValue(x => x.CanCombine)));
        RotateAllCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(RotateAllAsync, this.WhenAnyValue(x => x.CanRotateAll)));
        SplitCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(SplitAsync, this.WhenAnyValue(x => x.CanSplit)));
        ShrinkToFitCommand = RegisterDisposable(ReactiveCommand.CreateFromTask<JobViewModel>(ShrinkToFitAsync));
        RevealOutputCommand = RegisterDisposable(ReactiveCommand.CreateFromTask<JobViewModel>(row => Logged(
            async () =>
            {
                if (_files is not null && row.Job.OutputPath is { } output)
                {
                    await _files.RevealAsync(output);
                }
            },
            "Revealing the Output of {Path} failed", row)));
        ShowDetailCommand = RegisterDisposable(ReactiveCommand.CreateFromTask<JobViewModel>(row => Logged(
            async () =>
            {
                // Opens the detail page only for a Job that is processing, done or already
                // searchable and that has a content hash; other rows do nothing.
                if (_queue is { } queue && row.Job is { State: JobState.Processing or JobState.Done or JobState.AlreadySearchable, ContentHash: not null })
                {
                    await ShowDocument.Handle(new DocumentDetailViewModel(row.Job, queue, _files, _toasts, _invokeOnUiThread, _upsell));
                }
            },
            "Opening the detail page of {Path} failed", row)));
        CheckCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(
            () => Logged(async () =>
            {
                if (_queue is { } queue)
                {
                    await ShowCheck.Handle(new CheckViewModel(job: null, queue, _toasts));
                }
            }, "Opening the Check pass failed"),
            this.WhenAnyValue(x => x.HasCheckWords)));
        // Enablement is fixed when the view model is built: the command can run only if an upsell
        // service was given, which makes the null-forgiving call below hold.
        UpgradeCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(
            () => Logged(async () =>
            {
                LicenseTier? tier = await ConfirmUpgradePurchase.Handle(RxVoid.Default);
                if (tier is { } chosen)
                {
                    await _upsell!.OpenCheckoutAsync(chosen);
                }
            }, "Opening checkout failed"),
            Signal.Return(_upsell is not null)));

        // The license can change at runtime; the binding re-reads ShowsUpgrade.
        if (licenses is not null)
        {
            // State changes are moved to the main thread before the binding is told to read
            // ShowsUpgrade again.
            RegisterDisposable(licenses.StateChanged
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => this.RaisePropertyChanged(nameof(ShowsUpgrade))));
        }

        // The service is captured once, so the handler is removed from the same instance it was
        // added to, even if LocalizationService.Current changes later.
        ILocalizationService localizer = LocalizationService.Current;
        localizer.CultureChanged += OnCultureChanged;
        RegisterDisposable(Disposables.Scope.Create(() => localizer.CultureChanged -= OnCultureChanged));
        // A changed filing size limit only needs each row to rebuild its texts; no Jobs are loaded
        // again.
        RegisterDisposable((bus ?? MessageBus.Current).Listen<FilingSizeLimitChanged>().ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(_ =>
        {
            foreach (JobViewModel row in Jobs)
            {
                row.RefreshTexts();
            }
        }));
        // With no queue, no events are hooked and no status is read; LoadMoreAsync and the
        // commands also return early, so the page stays empty.
        if (_queue is null)
        {
            return;
        }

        _queue.JobChanged += OnJobChanged;
        _queue.ModelDownload += OnModelDownload;
        _queue.WatermarkedOutputWritten += OnWatermarkedOutputWritten;
        RegisterDisposable(Disposables.Scope.Create(() =>
        {
            _queue.JobChanged -= OnJobChanged;
            _queue.ModelDownload -= OnModelDownload;
            _queue.WatermarkedOutputWritten -= OnWatermarkedOutputWritten;
        }));
        _queue.TrialCapReached += OnTrialCapReached;
        RegisterDisposable(Disposables.Scope.Create(() => _queue.TrialCapReached -= OnTrialCapReached));
        // The first status read is started without waiting, and a failure is only logged.
        _ = Logged(RefreshStatusAsync, "Reading the queue status failed");
    }

    /// <summary>
    /// Queues files and reveals them in the Queue at once, with the recognition behind.
    /// </summary>
    public Task AddFilesAsync(IReadOnlyList<string> paths)
    {
        // Unsupported paths are dropped, and an empty list sends nothing to the queue. No rows are
        // added here; rows for the new Jobs come through OnJobChanged.
        List<string> files = paths.Where(DocumentPages.IsSupported).ToList();
        return _queue is null || files.Count == 0 ? Task.CompletedTask : _queue.EnqueueAsync(files, JobPriority.User);
    }

    /// <summary>
    /// Opens the scanner dialog above the Queue and files its result as Jobs.
    /// </summary>
    /// <remarks>
    /// Without a scanner, a queue or preferences the call simply does nothing.
    /// </remarks>
    private async Task ScanAsync()
    {
        if (_scanner is null || _queue is null || _preferences is null)
        {
            return;
        }

        using ScanDialogViewModel dialog = new(_scanner, _preferences, _queue, _toasts, _files);
        await ShowScan.Handle(dialog);
    }

    /// <summary>
    /// Flips one row and makes it the anchor for a later range selection.
    /// </summary>
    public void Toggle(JobViewModel row)
    {
        row.IsSelected = !row.IsSelected;
        _anchor = row;
        RaiseSelection();
    }

    /// <summary>
    /// Selects the inclusive range between the anchor and row and clears every other row. A missing
    /// anchor, or one whose row has left Jobs, is replaced by from, or by row itself. Example:
    /// anchor at index 5 and row at index 2 swap to select indexes 2 through 5.
    /// </summary>
    public void SelectRange(JobViewModel row, JobViewModel? from)
    {
        if (_anchor is null || !Jobs.Contains(_anchor))
        {
            _anchor = from ?? row;
        }

        int start = Jobs.IndexOf(_anchor);
        int endIndex = Jobs.IndexOf(row);
        if (start > endIndex)
        {
            (start, endIndex) = (endIndex, start);
        }

        for (int i = 0; i < Jobs.Count; i++)
        {
            Jobs[i].IsSelected = i >= start && i <= endIndex;
        }

        RaiseSelection();
    }

    public void SelectAll()
    {
        foreach (JobViewModel row in Jobs)
        {
            row.IsSelected = true;
        }

        RaiseSelection();
    }

    public void ClearSelection()
    {
        foreach (JobViewModel row in Jobs)
        {
            row.IsSelected = false;
        }
        _anchor = null;
        RaiseSelection();
    }

    /// <summary>
    /// Every change of selection ends here, so HasSelection, the combine, rotate and split gates
    /// and the SelectionChanged signal stay in step.
    /// </summary>
    private void RaiseSelection()
    {
        HasSelection = Jobs.Any(row => row.IsSelected);
        RaiseCanCombine();
        _selectionChanged.OnNext(RxVoid.Default);
    }

    /// <summary>
    /// Hot-folder Jobs are left out of the file count, but any selected Job that is processing
    /// blocks all three actions. Example: two selected Done Jobs with outputs plus one hot-folder
    /// Job allow combine and rotate, but not split, which needs exactly one file with at least 2
    /// pages, preferring the output page count.
    /// </summary>
    private void RaiseCanCombine()
    {
        List<Job> jobs = [.. Jobs.Where(row => row.IsSelected).Select(row => row.Job)];
        List<Job> files = [.. jobs.Where(job => !job.FromHotFolder)];
        bool idle = jobs.All(job => job.State != JobState.Processing);
        CanCombine = files.Count >= 2 && idle;
        CanRotateAll = files.Count > 0 && idle && files.All(job => job is { State: JobState.Done, OutputPath: not null });
        CanSplit = CanRotateAll && files.Count == 1 && (files[0].OutputPageCount ?? files[0].PageCount ?? 0) >= 2;
    }

    /// <summary>
    /// Merges the selected non-hot-folder Jobs. A null result leaves every row in place; on success
    /// the source rows are forgotten. Any row for the merged Job comes through OnJobChanged.
    /// </summary>
    private async Task CombineAsync()
    {
        if (_queue is null)
        {
            return;
        }

        List<long> ids = [.. Jobs.Where(row => row.IsSelected && !row.Job.FromHotFolder).Select(row => row.Job.Id)];
        Job? combined;
        try
        {
            combined = await _queue.MergeAsync(ids);
            if (combined is null)
            {
                return;
            }
        }
        catch (Exception ex)
        {
            // A failed merge is logged and reported in an error toast, and no rows are removed.
            Log.Warn(ex, "Combining {Count} Jobs failed", ids.Count);
            _toasts?.Show(new ToastRequest
            {
                Title = LocalizationService.Current.GetString("Queue.Combine.Error.Title"),
                Message = LocalizationService.Current.GetString("Queue.Combine.Error.Message"),
                Severity = ToastSeverity.Error,
            });
            return;
        }

        await _invokeOnUiThread(() =>
        {
            foreach (long id in ids)
            {
                if (_rows.TryGetValue(id, out JobViewModel? row))
                {
                    Forget(row);
                }
            }
        });
        await RefreshStatusAsync();
    }

    /// <summary>
    /// Rotates every finished selected Job in the Queue, in place, by another quarter turn.
    /// </summary>
    private async Task RotateAllAsync()
    {
        if (_queue is not { } queue)
        {
            return;
        }

        // The Jobs are copied to a list first, because each awaited operation can let OnJobChanged
        // move rows in Jobs while the loop is still running.
        foreach (Job job in Jobs.Where(row => row.IsSelected && !row.Job.FromHotFolder).Select(row => row.Job).ToList())
        {
            // Rotates by 1 step and counts a non-null result as success; each Job is handled on
            // its own, so one failure does not stop the rest.
            await PageOperationAsync(job, async () => await queue.RotateAllAsync(job.Id, 1) is not null, "Rotating");
        }
    }

    /// <summary>
    /// Asks where the selected file should fall apart and splits it there into two Jobs of their own.
    /// </summary>
    private async Task SplitAsync()
    {
        if (_queue is not { } queue)
        {
            return;
        }

        Job? job = Jobs.Where(row => row.IsSelected && !row.Job.FromHotFolder).Select(row => row.Job).FirstOrDefault();
        if (job is null)
        {
            return;
        }

        int pages = job.OutputPageCount ?? job.PageCount ?? 0;
        // Fewer than 2 pages, or a null answer from the page dialog, ends without splitting.
        if (pages < 2 || await ChooseSplitPage.Handle((job.FileName, pages)) is not { } position)
        {
            return;
        }

        await PageOperationAsync(job, async () => await queue.SplitAsync(job.Id, position) is not null, "Splitting");
    }

    private async Task ShrinkToFitAsync(JobViewModel row)
    {
        if (_queue is null)
        {
            return;
        }

        await PageOperationAsync(row.Job, async () => await _queue.ShrinkToFitAsync(row.Job.Id) is not null, "Shrinking");
    }

    /// <summary>
    /// Shares the error toast and result handling with the detail page, adding only a log line that
    /// names the operation and the file path.
    /// </summary>
    private Task PageOperationAsync(Job job, Func<Task<bool>> operation, string name) =>
        DocumentDetailViewModel.PageOperationAsync(_toasts, job.FileName, operation,
            ex => Log.Warn(ex, "{Operation} {Path} failed", name, job.Path));

    /// <summary>
    /// Changes nothing on the page unless the queue confirms the removal; then the pending mark and
    /// the row are dropped and the status is read again.
    /// </summary>
    private async Task RemoveAsync(long id)
    {
        if (_queue is null || !await _queue.RemoveAsync(id))
        {
            return;
        }

        await _invokeOnUiThread(() =>
        {
            _removeWhenFinished.Remove(id);
            if (_rows.TryGetValue(id, out JobViewModel? row))
            {
                Forget(row);
            }
        });
        await RefreshStatusAsync();
    }

    /// <summary>
    /// Reads the next page, using the current row count as the offset, with the applied search and
    /// review filter. Jobs already on the page through events are skipped. Example: with Chunk 100,
    /// a page of 100 keeps _hasMore true and a page of 37 sets it false.
    /// </summary>
    public async Task LoadMoreAsync()
    {
        if (_queue is null || !_hasMore || _loading)
        {
            return;
        }

        _loading = true;
        int searches = _searches;
        try
        {
            int take = Chunk;
            IReadOnlyList<Job> jobs = await _queue.GetJobsAsync(Jobs.Count, take, _search, _needsReview);
            await _invokeOnUiThread(() =>
            {
                // A Reload happened during the read, so this page belongs to an old filter and is
                // dropped.
                if (searches != _searches)
                {
                    return;
                }

                _hasMore = jobs.Count == take;
                foreach (Job job in jobs.Where(job => !_rows.ContainsKey(job.Id)))
                {
                    Place(new JobViewModel(job, _queue.ThumbnailPath, _preferences), loaded: true);
                }

                RaiseEmpty();
            });
        }
        finally
        {
            // After a Reload the flag is left alone, because Reload already cleared it and a newer
            // load may now hold it.
            if (searches == _searches)
            {
                _loading = false;
            }
        }
    }

    /// <summary>
    /// Example: typing three letters quickly gives edits 1, 2 and 3, and only edit 3 applies its
    /// text after the pause. Text equal to the applied search changes nothing.
    /// </summary>
    private async Task SearchAfterPauseAsync(string search, int edit)
    {
        await Task.Delay(SearchPause, CancellationToken.None);
        bool changed = false;
        await _invokeOnUiThread(() =>
        {
            if (edit != _edits || search == _search)
            {
                return;
            }

            changed = true;
            _search = search;
            Reload();
        });
        if (changed)
        {
            await Logged(LoadMoreAsync, "Searching the queue failed");
        }
    }

    /// <summary>
    /// Starts a new generation so that loads still running discard their pages, and lets the next
    /// LoadMoreAsync start again from offset 0.
    /// </summary>
    private void Reload()
    {
        _searches++;
        _loading = false;
        _hasMore = true;
        Jobs.Clear();
        _rows.Clear();
        RaiseSelection();
    }

    /// <summary>
    /// Coalesces refreshes: the first caller runs the loop, and later callers only raise the
    /// counter and return. Example: a read starts with served 1, two calls arrive meanwhile to make
    /// 3, subtracting 1 leaves 2, so one more read runs with served 2 and the loop ends at 0.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        if (_queue is null || Interlocked.Increment(ref _statusRequests) != 1)
        {
            return;
        }

        int served;
        do
        {
            served = Volatile.Read(ref _statusRequests);
            try
            {
                QueueStatus status = await _queue.GetStatusAsync();
                await _invokeOnUiThread(() =>
                {
                    _status = status;
                    HasFinished = status.Finished > 0;
                    RaiseStatus();
                });
            }
            catch
            {
                // The counter is reset so that a later refresh can run the loop again.
                Volatile.Write(ref _statusRequests, 0);
                throw;
            }
        } while (Interlocked.Add(ref _statusRequests, -served) != 0);
    }

    /// <summary>
    /// The status read is started first and not awaited; the row work is posted to the UI thread.
    /// </summary>
    private void OnJobChanged(Job job)
    {
        _ = Logged(RefreshStatusAsync, "Reading the queue status failed");
        _invokeOnUiThread(() =>
        {
            _rows.TryGetValue(job.Id, out JobViewModel? row);
            // A Job that Clear cancelled is removed once it reports finished, instead of being
            // updated on the page.
            if (job.IsFinished && _removeWhenFinished.Contains(job.Id))
            {
                _ = Logged(() => RemoveAsync(job.Id), "Removing {Path} failed", row);
                return;
            }

            if (row is not null)
            {
                row.Update(job);
                if (row.IsSelected)
                {
                    RaiseCanCombine();
                }

                int index = Jobs.IndexOf(row);
                // A row that still matches and is strictly ordered against both neighbours stays
                // where it is, which avoids a remove and insert for every progress update.
                if (Matches(job) && (index == 0 || Compare(Jobs[index - 1].Job, job) < 0) &&
                    (index == Jobs.Count - 1 || Compare(job, Jobs[index + 1].Job) < 0))
                {
                    return;
                }

                // Otherwise the row is taken out and placed again, which may drop it if it no
                // longer matches the filter or would fall past the loaded end.
                Forget(row);
                Place(row);
                RaiseSelection();
            }
            else
            {
                // A Job not on the page is placed as an event row, so it is left out if it would
                // land past the loaded end while more pages remain.
                Place(new JobViewModel(job, _queue.ThumbnailPath, _preferences));
            }

            RaiseEmpty();
        });
    }

    /// <summary>
    /// Rebuilds every text that comes from the localization service after a culture change.
    /// </summary>
    private void OnCultureChanged(object? sender, EventArgs e)
    {
        foreach (JobViewModel row in Jobs)
        {
            row.RefreshTexts();
        }

        RaiseStatus();
        this.RaisePropertyChanged(nameof(NoMatchesText));
        this.RaisePropertyChanged(nameof(ClearText));
        this.RaisePropertyChanged(nameof(ClearToolTip));
    }

    /// <summary>
    /// Raises every property derived from _status, since they are computed on read and have no
    /// setters.
    /// </summary>
    private void RaiseStatus()
    {
        foreach (string name in new[]
        {
            nameof(HasStatus), nameof(ProcessingText), nameof(QueuedText),
            nameof(PagesText), nameof(RemainingText), nameof(StatusText),
            nameof(CheckText), nameof(HasCheckWords),
        })
        {
            this.RaisePropertyChanged(name);
        }
    }

    /// <summary>
    /// Download progress is only shown for a Job whose row is on the page.
    /// </summary>
    private void OnModelDownload(long id, double fraction) => _invokeOnUiThread(() =>
    {
        if (_rows.TryGetValue(id, out JobViewModel? row))
        {
            row.ShowDownload(fraction);
        }
    });

    private void OnWatermarkedOutputWritten() => ShowOnce(
        p => p.HasShownWatermarkNotice, p => p.HasShownWatermarkNotice = true,
        LocalizationService.Current.GetString("Watermark.Notice.Title"), "Watermark.Notice.Message");

    private void OnTrialCapReached() => ShowOnce(
        p => p.HasShownTrialCapNotice, p => p.HasShownTrialCapNotice = true,
        LocalizationService.Current.Format("Trial.Cap.Title", 100), "Trial.Cap.Message");

    /// <summary>
    /// Shows the toast only if preferences and toasts exist and the flag is unset, and sets the
    /// flag first so that later events do not repeat the notice. Its action opens checkout for the
    /// Personal tier.
    /// </summary>
    private void ShowOnce(Func<IUserPreferencesService, bool> shown, Action<IUserPreferencesService> markShown, string title, string messageKey) =>
        _invokeOnUiThread(() =>
        {
            if (_preferences is { } preferences && !shown(preferences) && _toasts is not null)
            {
                markShown(preferences);
                ILocalizationService localizer = LocalizationService.Current;
                _toasts.Show(new ToastRequest
                {
                    Title = title,
                    Message = localizer.GetString(messageKey),
                    Duration = null,
                    Urgency = ToastUrgency.Polite,
                    Actions = [new ToastAction(localizer.GetString("Pro.Buy"), () => _ = Logged(OpenCheckoutAsync, "Opening checkout failed"))],
                });
            }
        });

    private Task OpenCheckoutAsync() => _upsell?.OpenCheckoutAsync(LicenseTier.Personal) ?? Task.CompletedTask;

    public void DismissPersistentToasts() => _toasts?.DismissPersistent();

    /// <summary>
    /// Finds the first row that does not sort before the new one by a linear scan. A row that would
    /// land at the end while more pages remain is skipped unless it came from a page, so it appears
    /// later in its place instead of after rows not yet loaded.
    /// </summary>
    private void Place(JobViewModel row, bool loaded = false)
    {
        if (!Matches(row.Job))
        {
            return;
        }

        int index = 0;
        while (index < Jobs.Count && Compare(Jobs[index].Job, row.Job) < 0)
        {
            index++;
        }

        if (index == Jobs.Count && _hasMore && !loaded)
        {
            return;
        }

        Jobs.Insert(index, row);
        _rows[row.Job.Id] = row;
    }

    /// <summary>
    /// Keeps Jobs and _rows in step and refreshes the empty state and the selection gates, since
    /// the row may have been selected.
    /// </summary>
    private void Forget(JobViewModel row)
    {
        Jobs.Remove(row);
        _rows.Remove(row.Job.Id);
        RaiseEmpty();
        RaiseSelection();
    }

    /// <summary>
    /// Applies the same name filter and review filter that LoadMoreAsync sends to the queue, for
    /// rows that arrive through events.
    /// </summary>
    private bool Matches(Job job) => job.FileNameContains(_search) && (!NeedsReview || job.NeedsReview);

    /// <summary>
    /// IsEmpty describes an empty queue with no filter active; HasNoMatches describes an empty
    /// result while a search or the review filter is active. Both are never true at once.
    /// </summary>
    private void RaiseEmpty()
    {
        IsEmpty = Jobs.Count == 0 && _search.Length == 0 && !NeedsReview;
        HasNoMatches = Jobs.Count == 0 && (_search.Length > 0 || NeedsReview);
        this.RaisePropertyChanged(nameof(NoMatchesText));
    }

    /// <summary>
    /// Rounds seconds up before choosing a unit. Example: 42.3 s gives 43 seconds; 60 s gives 1
    /// minute; 61 s gives 2 minutes; 3700 s gives 62 minutes, shown as 1 hour and 2 minutes.
    /// </summary>
    private static string Duration(TimeSpan left)
    {
        int seconds = (int)Math.Ceiling(left.TotalSeconds);
        int minutes = (seconds + 59) / 60;
        if (seconds < 60)
        {
            return LocalizationService.Current.Format("Queue.Status.Seconds", seconds);
        }
        if (minutes < 60)
        {
            return LocalizationService.Current.Format("Queue.Status.Minutes", minutes);
        }
        return LocalizationService.Current.Format("Queue.Status.Hours", minutes / 60, minutes % 60);
    }

    /// <summary>
    /// Processing rows sort first, then queued ones, then all other states. Queued rows sort
    /// ascending by priority, enqueue time and id. Other rows put the latest finish first, with a
    /// missing finish time counting as oldest and ties broken by ascending id.
    /// </summary>
    private static int Compare(Job a, Job b)
    {
        static int Rank(Job job) => job.State switch
        {
            JobState.Processing => 0,
            JobState.Queued => 1,
            _ => 2,
        };

        int rank = Rank(a).CompareTo(Rank(b));
        if (rank != 0)
        {
            return rank;
        }

        return a.State == JobState.Queued
            ? (a.Priority, a.EnqueuedUtc, a.Id).CompareTo((b.Priority, b.EnqueuedUtc, b.Id))
            : (b.FinishedUtc ?? DateTime.MinValue, a.Id).CompareTo((a.FinishedUtc ?? DateTime.MinValue, b.Id));
    }

    /// <summary>
    /// Catches every exception so fire-and-forget calls and commands never fault; the row's path,
    /// or null without a row, fills the message template.
    /// </summary>
    private static async Task Logged(Func<Task> action, string failure, JobViewModel? row = null)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Log.Warn(ex, failure, row?.Job.Path);
        }
    }
}
