using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Controls;
using Core.Localization;
using Core.Queue;
using Core.Services.Export;
using Core.Services.Licensing;
using Core.Services.Notifications;
using Core.Services.Recognition;
using NLog;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Signals;
using Avalonia.Media.Imaging;
using Avalonia;
using SkiaSharp;
using Avalonia.Platform;
using Core.Platform;

namespace Core.ViewModels;

/// <summary>
/// A Job whose pages are being shown: its Pages, the one displayed in <see cref="ShownPage"/>, and
/// everything the toolbar's commands can do to either.
/// </summary>
public sealed class DocumentDetailViewModel : ViewModelBase
{
    /// <summary>
    /// The long edge the shown page's image is drawn at.
    /// </summary>
    internal const int PageLongEdge = 3000;

    /// <summary>
    /// The Page strip's thumbnails, drawn a page apiece like the pages themselves.
    /// </summary>
    internal const int ThumbnailLongEdge = 240;

    /// <summary>
    /// The zoom levels Zoom In and Zoom Out step through.
    /// </summary>
    private static readonly double[] ZoomSteps = [0.5, 0.75, 1.0, 1.25, 1.5, 2.0];

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private readonly CancellationTokenSource _closing = new();
    private readonly ProcessingQueue _queue;
    private readonly IProUpsellService? _upsell;
    private readonly IFileLauncher? _files;
    private readonly IToastService? _toasts;

    /// <summary>
    /// Runs an action on the UI thread: the dispatcher's in the app, a substitute in tests.
    /// </summary>
    private readonly Func<Action, Task> _invokeOnUiThread;

    // Undo and Redo of the words reviewed here; a new history starts when Check is opened.
    private ReviewHistory _history;

    /// <summary>
    /// What the pages were before the last rotation, move or deletion — what Undo puts back.
    /// Null once there is nothing to undo.
    /// </summary>
    private IReadOnlyList<OutputPage>? _pagesBefore;

    // The job the window is showing, and a wake-up when a newer one of it arrives.
    private readonly SemaphoreSlim _work = new(0);
    private Job? _changed;

    private Job job = null!;
    private DocumentPageViewModel? selected;
    private DocumentPage? shown;
    private IReadOnlyList<DocumentPageViewModel> pages = [];

    // The page's text, and what the Find panel needs beyond the field's text: how it is searched.
    // The matches are ranges in that text; replacing works out which words they cover.
    private PageSearch? _search;
    private int _findFrom;
    private IReadOnlyList<PageMatch> _matches = [];
    private int _current = -1;
    private bool plain;
    private bool finding;
    private bool replacing;
    private string findText = "";
    private string replaceText = "";
    private bool matchCase;
    private bool wholeWord;
    private WordHighlights? highlights;

    private PageViewMode view = PageViewMode.Image;

    private Bitmap? pageImage;
    private bool unreadable;
    private bool showText;
    private int? editedword;
    private string? edittext;
    private double zoom = 1.0;

    public DocumentDetailViewModel(Job job, ProcessingQueue queue,
        IFileLauncher? files = null, IToastService? toasts = null,
        Func<Action, Task>? invokeOnUiThread = null,
        IProUpsellService? upsell = null)
    {
        Job = job;
        _history = new ReviewHistory(queue);
        _queue = queue;
        _files = files;
        _toasts = toasts;
        // Dispatcher.UIThread in the app; a test substitute when Dispatcher.UIThread isn't set up.
        _invokeOnUiThread = invokeOnUiThread
            ?? (action => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(action).GetTask());

        _upsell = upsell;

        var running = this.WhenAnyValue(window => window.HasOutput);

        SaveAsCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(SaveAsAsync,
            this.WhenAnyValue(window => window.CanSaveAs)));
        RevealOutputCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(RevealOutputAsync, running));
        CancelCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(CancelAsync,
            this.WhenAnyValue(window => window.CanCancel)));
        CheckCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(async () =>
        {
            // Opening Check starts a new history, so Undo here never goes back past changes made
            // in Check.
            _history = new ReviewHistory(queue);
            await ShowCheck.Handle(new CheckViewModel(Job, queue, toasts));
        }, this.WhenAnyValue(window => window.CanCheck)));

        ZoomInCommand = RegisterDisposable(ReactiveCommand.Create(
            () => { Zoom = ZoomSteps.First(step => step > Zoom); },
            this.WhenAnyValue(window => window.CanZoomIn, window => window.CanZoom, (can, zoom) => can && zoom)));
        ZoomOutCommand = RegisterDisposable(ReactiveCommand.Create(
            () => { Zoom = ZoomSteps.Last(step => step < Zoom); },
            this.WhenAnyValue(window => window.CanZoomOut, window => window.CanZoom, (can, zoom) => can && zoom)));
        FitWidthCommand = RegisterDisposable(ReactiveCommand.Create(() => { Zoom = 1.0; },
            this.WhenAnyValue(window => window.CanZoom)));
        ShowViewCommand = RegisterDisposable(ReactiveCommand.Create<PageViewMode>(mode => { ViewMode = mode; }));

        // To the page before or after, or none, where the strip has no such page.
        PreviousPageCommand = RegisterDisposable(ReactiveCommand.Create(() => Step(-1)));
        NextPageCommand = RegisterDisposable(ReactiveCommand.Create(() => Step(1)));
        SaveWordCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(SaveWordAsync));
        CancelWordCommand = RegisterDisposable(ReactiveCommand.Create(() =>
        {
            EditText = null;
            EditedWord = null;
        }));
        UndoCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(() => StepAsync(false)));
        RedoCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(() => StepAsync(true)));

        ShowFindCommand = RegisterDisposable(ReactiveCommand.Create<bool>(replace =>
        {
            IsFindOpen = true;
            IsReplaceOpen |= replace;
        }, this.WhenAnyValue(window => window.ShowsTextView)));
        CloseFindCommand = RegisterDisposable(ReactiveCommand.Create(CloseFind));

        var hasMatches = this.WhenAnyValue(window => window.MatchCount).Select(count => count > 0);
        FindNextCommand = RegisterDisposable(ReactiveCommand.Create(() => StepMatch(1), hasMatches));
        FindPreviousCommand = RegisterDisposable(ReactiveCommand.Create(() => StepMatch(-1), hasMatches));

        var isRecognized = this.WhenAnyValue(window => window.CanReplace);
        ReplaceCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(() => ReplaceAsync(false), isRecognized));
        ReplaceAllCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(() => ReplaceAsync(true), isRecognized));

        var editable = this.WhenAnyValue(window => window.CanEditPages);
        RotateLeftCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(
            () => ChangePagesAsync("Turning", number => queue.RotatePageAsync(Job.Id, number, -1)),
            editable));
        RotateRightCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(
            () => ChangePagesAsync("Turning", number => queue.RotatePageAsync(Job.Id, number, +1)),
            editable));
        DeletePageCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(
            () => ChangePagesAsync("Deleting", number => queue.DeletePageAsync(Job.Id, number)),
            this.WhenAnyValue(window => window.CanDeletePage)));
        MovePageCommand = RegisterDisposable(ReactiveCommand.CreateFromTask<int>(
            position => ChangePagesAsync("Moving", number => queue.MovePageAsync(Job.Id, number, position)),
            editable));
        MovePageUpCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(
            () => ChangePagesAsync("Moving", number => queue.MovePageAsync(Job.Id, number, IndexOf(SelectedPage!) - 1)),
            this.WhenAnyValue(window => window.CanMovePageUp)));
        MovePageDownCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(
            () => ChangePagesAsync("Moving", number => queue.MovePageAsync(Job.Id, number, IndexOf(SelectedPage!) + 1)),
            this.WhenAnyValue(window => window.CanMovePageDown)));
        UndoPagesCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(UndoPagesAsync,
            this.WhenAnyValue(window => window.CanUndoPages)));
        SplitHereCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(SplitHereAsync,
            this.WhenAnyValue(window => window.CanSplitHere)));

        // Localized texts are shown again in the new language when it changes.
        var localizer = LocalizationService.Current;
        localizer.CultureChanged += OnCultureChanged;
        RegisterDisposable(Scope.Create(() => localizer.CultureChanged -= OnCultureChanged));
        RegisterDisposable(Scope.Create(Close));

        // The job can change while this window is showing it: OCR finishes, or it is cancelled.
        _queue.JobChanged += OnJobChanged;
        RegisterDisposable(Scope.Create(() => _queue.JobChanged -= OnJobChanged));

        Stopped = ShowAsync(_closing.Token);
    }

    /// <summary>The pages to save as a copy: asks the view for a place and writes there.</summary>
    public Interaction<OutputCopy, bool> SaveCopy { get; } = new();

    /// <summary>Opens Check on the job.</summary>
    public Interaction<CheckViewModel, RxVoid> ShowCheck { get; } = new();

    /// <summary>Completes once the window has closed and its pages are no longer being shown.</summary>
    internal Task Stopped { get; }

    /// <summary>
    /// The job being shown. Setting it raises everything that depends on it, so the commands keyed
    /// on it are re-evaluated.
    /// </summary>
    public Job Job
    {
        get => job; private set
        {
            this.RaiseAndSetIfChanged(ref job, value);
            foreach (var changed in new[]
            {
                 nameof(HasOutput), nameof(CanSaveAs), nameof(CanCancel),
                 nameof(CanCheck), nameof(IsProcessing), nameof(ProgressText), nameof(ProgressPercent),
                 nameof(PendingText), nameof(CanEditPages), nameof(CanDeletePage), nameof(CanMovePageUp),
                 nameof(CanMovePageDown), nameof(CanSplitHere)
             })
            {
                this.RaisePropertyChanged(changed);
            }
        }
    }

    public string FileName => Job.FileName;

    public bool HasOutput => Job.OutputPath is not null;

    public bool CanSaveAs => HasOutput || Job.State == JobState.AlreadySearchable;

    /// <summary>
    /// Available until the job is finished.
    /// </summary>
    public bool CanCancel => !Job.IsFinished;

    public bool CanCheck => Job.NeedsReview;

    /// <summary>True while the engine is working on the job.</summary>
    public bool IsProcessing => Job.State == JobState.Processing;

    /// <summary>The band's progress while a page is processing: <c>Recognizing page 2 of 7</c>.</summary>
    public string ProgressText
    {
        get
        {
            if (Job is { State: JobState.Processing, PageCount: { } total })
            {
                return LocalizationService.Current.Format("Queue.Progress", Job.PagesDone, total);
            }

            // A job the user cancelled reads "Cancelled", which is what they chose.
            if (Job is { State: JobState.Cancelled })
            {
                return LocalizationService.Current.GetString("Detail.Cancelled");
            }

            return LocalizationService.Current.GetString($"Queue.State.{Job!.State}");
        }
    }

    /// <summary>Percentage of pages done while OCR is running, for the progress bar.</summary>
    public double ProgressPercent => Job.PageCount is > 0 and var total ? (100.0 * Job.PagesDone) / total : 0;

    /// <summary>
    /// The pages being shown, in the document's order — the Output's order once there is one.
    /// </summary>
    public IReadOnlyList<DocumentPageViewModel> Pages
    {
        get => pages;
        private set
        {
            this.RaiseAndSetIfChanged(ref pages, value);
            this.RaisePropertyChanged(nameof(CanDeletePage));
            this.RaisePropertyChanged(nameof(CanMovePageUp));
            this.RaisePropertyChanged(nameof(CanMovePageDown));
            this.RaisePropertyChanged(nameof(CanSplitHere));
        }
    }

    /// <summary>
    /// Pages can be rotated, moved and deleted only in a finished job with an Output that didn't
    /// come from a hot folder.
    /// </summary>
    public bool CanEditPages => Job is { State: JobState.Done, FromHotFolder: false, OutputPath: not null };

    /// <summary>
    /// A document's last page can't be deleted — what's left would no longer be a Job.
    /// </summary>
    public bool CanDeletePage => CanEditPages && Pages.Count > 1;

    public bool CanMovePageUp => CanEditPages && SelectedPage is { } it && IndexOf(it) > 0;
    public bool CanMovePageDown => CanEditPages && SelectedPage is { } it && IndexOf(it) is var index && index >= 0 && index < Pages.Count - 1;
    
    public bool CanUndoPages => _pagesBefore is not null;

    public bool CanSplitHere => CanEditPages && SelectedPage is { } it && IndexOf(it) > 0;

    public ReactiveCommand<RxVoid, RxVoid> SplitHereCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> RotateLeftCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> RotateRightCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> DeletePageCommand { get; }
    public ReactiveCommand<int, RxVoid> MovePageCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> MovePageUpCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> MovePageDownCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> UndoPagesCommand { get; }

    /// <summary>
    /// The page being viewed. DataGrid writes this from its SelectedItem, so it accepts null: losing
    /// the selection leaves the page on screen, while the commands that act on a page are what check
    /// there is one.
    /// </summary>
    public DocumentPageViewModel? SelectedPage
    {
        get => selected;
        set
        {
            // Null is ignored, so a list that clears its selection doesn't blank the page; this is
            // the only place a selection change wakes the Show loop.
            if (value is null || selected == value) return;
            this.RaiseAndSetIfChanged(ref selected, value);
            this.RaisePropertyChanged(nameof(CanMovePageUp));
            this.RaisePropertyChanged(nameof(CanMovePageDown));
            this.RaisePropertyChanged(nameof(CanSplitHere));
            // Going through the EditedWord setter also clears EditText.
            EditedWord = null; // An edit box shown for the word of the page being left goes with it.
            RaisePending();
            _work.Release(); // Show it, as soon as there is one to show.
        }
    }

    /// <summary>The selected page isn't stored yet, so there's nothing to show until it is.</summary>
    public bool IsPending => selected is { IsStored: false };

    /// <summary>"OCR is still running on page 2" / "Page 2 wasn't recognized", once a page is selected.</summary>
    public string? PendingText
    {
        get
        {
            if (selected is not { IsStored: false } page)
            {
                return null;
            }

            var key = CanCancel ? "Detail.Pending" : "Detail.NotRecognized";
            return LocalizationService.Current.Format(key, page.Number);
        }
    }

    /// <summary>
    /// The stored page being shown — what Find and Replace search. Null until there is one.
    /// </summary>
    public DocumentPage? ShownPage
    {
        get => shown;
        private set
        {
            // The same page again keeps the Find position; another page starts from its top.
            var same = shown?.Number == value?.Number;
            this.RaiseAndSetIfChanged(ref shown, value);
            this.RaisePropertyChanged(nameof(IsTextLayer));
            // The search text is built from the page's words line by line. The words' ordinals are
            // what a replacement reports back for review.
            _search = value is null ? null : new PageSearch(value.Layout.TextLines()
                .Select(line => line.Words.Select(word => word.Text)));
            Find(same ? _findFrom : 0);
            this.RaisePropertyChanged(nameof(PageText));
        }
    }

    /// <summary>The page's recognised text, as the page to its right shows it.</summary>
    public string PageText => _search?.Text ?? "";

    /// <summary>Whether the page's words are shown as plain text.</summary>
    public bool ShowPlainText
    {
        get => plain;
        set
        {
            this.RaiseAndSetIfChanged(ref plain, value);
            this.RaisePropertyChanged(nameof(CanReplace));
            this.RaisePropertyChanged(nameof(CanZoom));
        }
    }

    /// <summary>
    /// The <see cref="PageViewMode"/> the page is shown in — what the toolbar's view buttons switch.
    /// Leaving the text views closes Find.
    /// </summary>
    public PageViewMode ViewMode
    {
        get => view;
        private set
        {
            this.RaiseAndSetIfChanged(ref view, value);
            this.RaisePropertyChanged(nameof(ShowsImage));
            this.RaisePropertyChanged(nameof(ShowsTextView));
            this.RaisePropertyChanged(nameof(CanZoom));
            if (!ShowsTextView) { CloseFind(); }
        }
    }

    /// <summary>The panel the image and its edit layers share is visible — every mode but Text.</summary>
    public bool ShowsImage => ViewMode != PageViewMode.Text;

    /// <summary>The page is shown as words rather than as one rendered image.</summary>
    public bool ShowsTextView => ViewMode != PageViewMode.Image;

    /// <summary>
    /// Zoom applies to a page that is there, shown as an image or as words that aren't plain text.
    /// </summary>
    public bool CanZoom => !IsPending && (ShowsImage || !plain);

    /// <summary>Whether the Find panel is open over the viewer.</summary>
    public bool IsFindOpen
    {
        get => finding;
        private set
        {
            this.RaiseAndSetIfChanged(ref finding, value);
            Find(_findFrom);
        }
    }

    /// <summary>Whether the panel shows Replace next to Find, too.</summary>
    public bool IsReplaceOpen { get => replacing; private set => this.RaiseAndSetIfChanged(ref replacing, value); }

    public string FindText
    {
        get => findText;
        set
        {
            this.RaiseAndSetIfChanged(ref findText, value ?? "");
            Find(_findFrom);
        }
    }

    public string ReplaceText { get => replaceText; set => this.RaiseAndSetIfChanged(ref replaceText, value ?? ""); }

    public bool MatchCase
    {
        get => matchCase;
        set
        {
            this.RaiseAndSetIfChanged(ref matchCase, value);
            Find(_findFrom);
        }
    }

    public bool WholeWord
    {
        get => wholeWord;
        set
        {
            this.RaiseAndSetIfChanged(ref wholeWord, value);
            Find(_findFrom);
        }
    }

    public int MatchCount => _matches.Count;

    /// <summary>
    /// "2 of 17", or what an empty or fruitless search says.
    /// </summary>
    public string MatchStatus => FindText.Length == 0 ? ""
        : _matches.Count == 0 ? LocalizationService.Current.GetString("Detail.Find.None")
        : LocalizationService.Current.Format("Detail.Find.Status", _current + 1, _matches.Count);

    /// <summary>
    /// The words the matches cover, and those of the current match, for the page to mark.
    /// </summary>
    public WordHighlights? Highlights
    {
        get => highlights;
        private set => this.RaiseAndSetIfChanged(ref highlights, value);
    }

    /// <summary>
    /// The matches Find is standing on: their ranges as the panel and the page to its right read them.
    /// </summary>
    internal IReadOnlyList<PageMatch> Matches => _matches;

    /// <summary>The index of the current match, or -1 when there is none.</summary>
    internal int CurrentMatch => _current;

    public bool IsTextLayer => ShownPage?.Source == PageSource.TextLayer;

    public bool CanReplace => _matches.Count > 0 && !plain && ShownPage?.Source == PageSource.Recognized;

    public ReactiveCommand<bool, RxVoid> ShowFindCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CloseFindCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> FindNextCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> FindPreviousCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ReplaceCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ReplaceAllCommand { get; }

    private void CloseFind()
    {
        IsFindOpen = false;
        IsReplaceOpen = false;
    }

    private void Find(int from)
    {
        // With the panel closed, the search gives no matches, so the highlights and the counts
        // clear.
        _matches = (IsFindOpen ? _search : null)?.Find(FindText, MatchCase, WholeWord) ?? [];
        _current = 0;
        while (_current < _matches.Count && _matches[_current].Start < from) _current++;
        _current = _matches.Count == 0 ? -1 : _current % _matches.Count;
        this.RaisePropertyChanged(nameof(MatchCount));
        this.RaisePropertyChanged(nameof(CanReplace));
        ShowMatch();
    }

    private void StepMatch(int by)
    {
        if (_matches.Count == 0) return;
        // Adding Count before the modulo keeps stepping back from match 0 from going negative:
        // with 5 matches, 0 - 1 + 5 gives 4.
        _current = (_current + by + _matches.Count) % _matches.Count;
        ShowMatch();
    }

    private void ShowMatch()
    {
        // The start of the current match is remembered, so that searching again after the text
        // changes stays at the same place.
        if (_current >= 0) _findFrom = _matches[_current].Start;
        Highlights = _matches.Count == 0 ? null
            : new WordHighlights(_matches.SelectMany(match => match.Words).ToHashSet(),
                _matches[_current].Words.ToHashSet());
        this.RaisePropertyChanged(nameof(MatchStatus));
    }

    private async Task ReplaceAsync(bool all)
    {
        if (_search is not { } search || ShownPage is not { Source: PageSource.Recognized } page
                                      || _current < 0)
        {
            return;
        }

        // Replace All covers every match; Replace covers only the current one. _current is at
        // least 0 here, so the index is in range.
        var matches = all ? _matches : [_matches[_current]];
        var replaced = search.Replace(matches, replaceText);
        if (replaced.Count == 0)
        {
            // A match that changes no word, such as one replaced by the same text, just moves on
            // to the next match.
            if (!all) StepMatch(1); // Nothing was replaced: move on to the next match.
            return;
        }

        // The next search starts after the text that's been put there.
        if (!all)
        {
            // The next search starts just past the new text: a match at 10 replaced by "abc"
            // searches again from 13.
            _findFrom = matches[0].Start + replaceText.Length;
        }

        await EditAsync(
            $"Replacing on page {page.Number}",
            "Detail.Replace.Error.Title", LocalizationService.Current.GetString("Detail.Edit.Error.Message"),
            async () =>
            {
                // The replacement goes through the review history, so Undo can reverse it;
                // reloading afterwards shows the new words and searches them again.
                await _history.ReviewAsync(replaced.Select(word =>
                    (new DocumentWord(Job.ContentHash!, page.Number, word.Ordinal), word.Word)).ToList());
                await ShowReviewsAsync(() => { });
            });
    }

    public ReactiveCommand<PageViewMode, RxVoid> ShowViewCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> PreviousPageCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> NextPageCommand { get; }

    private void Step(int by)
    {
        var position = selected is { } page ? IndexOf(page) + by : 0;
        if (position >= 0 && position < Pages.Count)
        {
            SelectedPage = Pages[position];
        }
    }

    /// <summary>The page's image, at <see cref="PageLongEdge"/>. The one it replaces is disposed.</summary>
    public Bitmap? PageImage
    {
        get => pageImage;
        private set
        {
            var page = pageImage;
            this.RaiseAndSetIfChanged(ref pageImage, value);
            if (page is null) { return; }
            page.Dispose();
        }
    }

    private PageTones pageTones;
    /// <summary>The page's own ink colours, so the text panel's shortcuts read as part of it.</summary>
    public PageTones PageTones { get => pageTones; private set => this.RaiseAndSetIfChanged(ref pageTones, value); }

    /// <summary>The page's file won't open, so the Viewer says so instead of showing nothing.</summary>
    public bool IsUnreadable { get => unreadable; private set => this.RaiseAndSetIfChanged(ref unreadable, value); }

    /// <summary>Whether the Review of the page's text is shown beside it — the toolbar's toggle.</summary>
    public bool ShowText { get => showText; set => this.RaiseAndSetIfChanged(ref showText, value); }

    /// <summary>The ordinal of the word being edited, if any; only a recognized page's words can be.</summary>
    public int? EditedWord
    {
        get => editedword;
        set
        {
            // The word's current text goes into the edit box.
            var word = value is { } row && ShownPage is { Source: PageSource.Recognized } page ? WordText(page, row) : null;
            this.RaiseAndSetIfChanged(ref editedword, word is null ? null : value);
            EditText = word;
            this.RaisePropertyChanged("IsEditing");
        }
    }

    /// <summary>Whether a word is being edited: the page's keys are then left to the edit box.</summary>
    public bool IsEditing => EditedWord is not null;

    public string? EditText { get => edittext; set => this.RaiseAndSetIfChanged(ref edittext, value); }

    public ReactiveCommand<RxVoid, RxVoid> SaveWordCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelWordCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> UndoCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> RedoCommand { get; }

    /// <summary>The size the page is shown at. 1 fits the width.</summary>
    public double Zoom
    {
        get => zoom;
        private set
        {
            this.RaiseAndSetIfChanged(ref zoom, value);
            foreach (var changed in new[] { nameof(ZoomText), nameof(ZoomName), nameof(CanZoomIn), nameof(CanZoomOut) })
            {
                this.RaisePropertyChanged(changed);
            }
        }
    }

    public string ZoomText => Zoom.ToString("P0", System.Globalization.CultureInfo.CurrentCulture);
    public string ZoomName => LocalizationService.Current.Format("Detail.FitWidth", ZoomText);

    public bool CanZoomIn => Zoom < ZoomSteps[^1];
    public bool CanZoomOut => Zoom > ZoomSteps[0];

    public ReactiveCommand<RxVoid, RxVoid> ZoomInCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ZoomOutCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> FitWidthCommand { get; }

    /// <summary>
    /// Save a copy — the Output, or an export of the text, under a name the user chooses; the only
    /// save for Already Searchable.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> SaveAsCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> RevealOutputCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CheckCommand { get; }

    private async Task SaveWordAsync()
    {
        // An empty or whitespace-only text is ignored rather than saved as the word's review.
        if (EditedWord is not { } ordinal || ShownPage is not { } page
            || string.IsNullOrWhiteSpace(EditText))
        {
            return;
        }

        var pageNumber = page.Number;
        var text = EditText;
        await EditAsync(
            $"Saving the Review of word {ordinal} on page {pageNumber}",
            "Detail.Review.Error.Title",
            LocalizationService.Current.Format("Detail.Review.Error.Message", text.Trim()),
            async () =>
            {
                await _history.ReviewAsync(
                    [new DocumentWord(Job.ContentHash!, pageNumber, ordinal)], text);
                await ShowReviewsAsync(() =>
                {
                    // The edit box is closed only if it is still on the word that was saved;
                    // moving to another word or page while the save ran leaves that one alone.
                    if (EditedWord == ordinal && ShownPage?.Number == pageNumber)
                    {
                        EditedWord = null;
                    }
                });
            });
    }

    private Task StepAsync(bool redo) => EditAsync(
        redo ? "Redo" : "Undo",
        redo ? "Detail.Redo.Error.Title" : "Detail.Undo.Error.Title",
        LocalizationService.Current.GetString("Detail.Edit.Error.Message"),
        async () =>
        {
            var words = await (redo ? _history.RedoAsync() : _history.UndoAsync());
            // Only the page of the first word is brought into view; when nothing was undone or
            // redone, nothing is reloaded.
            if (words is not [{ Page: var page }, ..])
            {
                return;
            }

            await ShowReviewsAsync(() => SelectedPage = Pages.FirstOrDefault(item => item.Number == page));
        });

    /// <summary>
    /// Runs an edit of the document's words — a word, a replacement, Undo or Redo — and toasts,
    /// rather than throws, when it fails.
    /// </summary>
    private async Task EditAsync(string edit, string titleKey, string message, Func<Task> run)
    {
        // Every failure of an edit is logged and shown in a toast, so the commands that use this
        // never fault.
        try { await run(); }
        catch (Exception exception)
        {
            Log.Warn(exception, "{Edit} of {Path} failed", edit, Job.Path);
            _toasts?.Show(new ToastRequest
            {
                Title = LocalizationService.Current.GetString(titleKey),
                Message = message,
                Severity = ToastSeverity.Error
            });
        }
    }

    /// <summary>
    /// Reloads the stored pages so the reviews show, then runs <paramref name="then"/> on the UI
    /// thread.
    /// </summary>
    private async Task ShowReviewsAsync(Action then)
    {
        // One query for every page, not one apiece — a document of hundreds can have hundreds of
        // reviews.
        var stored = await _queue.GetDocumentPagesAsync(Job);
        // This assumes each page number appears only once; a repeated number would throw here.
        var pages = stored.ToDictionary(stored => stored.Number);
        await _invokeOnUiThread(() =>
        {
            foreach (var page in Pages)
            {
                // A page that isn't in the results keeps what it showed before, rather than being
                // cleared.
                page.Page = pages.GetValueOrDefault(page.Number) is { } stored ? Shown(stored, Job) : page.Page;
            }

            // The page on screen, so the Find panel searches the words it now shows.
            if (SelectedPage is { } shown && shown.Number == ShownPage?.Number)
            {
                ShownPage = shown.Page;
            }

            then();
        });
    }

    /// <summary>
    /// Changes the selected page and keeps what the pages were before, for Undo.
    /// </summary>
    private async Task ChangePagesAsync(string operation, Func<int, Task<PageChange?>> change)
    {
        if (SelectedPage is not { } page)
        {
            return;
        }

        await PageOperationAsync(_toasts, FileName, 
            async () =>
            {
                if (await change(page.Number) is not { } result)
                {
                    return false;
                }
                KeepPagesBefore(result.Before);
                return true;
            },
            exception => Log.Warn(exception, "{Operation} page {Page} of {Path} failed",
                operation, page.Number, Job.Path));
    }

    private async Task UndoPagesAsync()
    {
        if (_pagesBefore is not { } before)
        {
            return;
        }

        await PageOperationAsync(_toasts, FileName, 
            async () =>
            {
                // The saved order is written back as it was. The Undo is spent only once that
                // succeeds, so a failed Undo can be tried again.
                if (await _queue.SetOutputPagesAsync(Job.Id, before) is null)
                {
                    return false;
                }
                KeepPagesBefore(null);
                return true;
            },
            exception => Log.Warn(exception, "Undoing the page operation on {Path} failed", Job.Path));
    }

    /// <summary>
    /// Splits the PDF at the page being shown: it and everything after it become a document of its
    /// own, and what's left of the original is what the job was.
    /// </summary>
    private async Task SplitHereAsync()
    {
        if (SelectedPage is not { } page)
        {
            return;
        }

        // One more than the 0-based index: splitting at the second page passes 2. CanSplitHere
        // keeps this to a page after the first.
        var position = IndexOf(page) + 1;
        await PageOperationAsync(_toasts, FileName, 
            async () =>
            {
                if (await _queue.SplitAsync(Job.Id, position) is not { } second)
                {
                    return false;
                }
                // After a split the kept order no longer fits the document, so there is nothing
                // left to undo.
                KeepPagesBefore(null);
                _toasts?.Show(new ToastRequest
                {
                    Title = LocalizationService.Current.GetString("Detail.Pages.Split.Done.Title"),
                    Message = LocalizationService.Current.Format("Detail.Pages.Split.Done.Message",
                        position, Path.GetFileName(second.OutputPath) ?? ""),
                    Severity = ToastSeverity.Success
                });
                return true;
            },
            exception => Log.Warn(exception, "Splitting {Path} at page {Page} failed", Job.Path, page.Number));
    }

    private void KeepPagesBefore(IReadOnlyList<OutputPage>? before)
    {
        _pagesBefore = before;
        this.RaisePropertyChanged(nameof(CanUndoPages));
    }

    /// <summary>
    /// Runs one operation on the pages and toasts if it fails, so a change that can't — the source
    /// file is gone, or the Output is in the middle of being saved — doesn't read as nothing having
    /// happened.
    /// </summary>
    internal static async Task PageOperationAsync(IToastService? toasts, string fileName,
        Func<Task<bool>> operation, Action<Exception> log)
    {
        try
        {
            // False means that nothing changed, and it gets the same error toast as an exception;
            // only an exception is logged.
            if (await operation()) { return; }
        }
        catch (Exception exception) { log(exception); }

        toasts?.Show(new ToastRequest
        {
            Title = LocalizationService.Current.GetString("Detail.Pages.Error.Title"),
            Message = LocalizationService.Current.Format("Detail.Pages.Error.Message", fileName),
            Severity = ToastSeverity.Error
        });
    }

    private int IndexOf(DocumentPageViewModel page)
    {
        for (var index = 0; index < Pages.Count; index++)
        {
            if (Pages[index] == page) { return index; }
        }
        return -1;
    }

    private static string? WordText(DocumentPage page, int ordinal) =>
        page.Layout.TextLines().SelectMany(line => line.Words).ElementAtOrDefault(ordinal)?.Text;

    /// <summary>
    /// Save a copy under a name the user chooses: the Output as it is, when there is one, or an
    /// export of the recognized text.
    /// </summary>
    private async Task SaveAsAsync()
    {
        try
        {
            var job = Job;
            // A job that has no ContentHash has no recognized pages, so the save is offered
            // without layout.
            IReadOnlyList<RecognizedPage> pages = job.ContentHash is { } hash
                ? await _queue.GetPagesAsync(hash)
                : [];
            await SaveCopy.Handle(new OutputCopy(
                job.OutputPath is { } output ? Path.GetFileName(output)
                    : Path.GetFileNameWithoutExtension(job.Path) + ".txt",
                job.OutputPath is null ? null : (CancellationToken ct) => _queue.ReadOutputAsync(job, ct),
                (format, ct) => ReadExportAsync(job, format, ct),
                !ExportFormats.HasLayout(pages)));
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Saving a copy of {Output} failed", Job.OutputPath);
            _toasts?.Show(new ToastRequest
            {
                Title = LocalizationService.Current.GetString("Export.Toast.Error.Title"),
                Message = LocalizationService.Current.Format("Export.Toast.Error.Message", FileName),
                Severity = ToastSeverity.Error
            });
        }
    }

    /// <summary>
    /// A format's bytes, if the license allows the export; otherwise the upsell is shown and null is
    /// returned. An export with nothing in it says so in a toast.
    /// </summary>
    private async Task<byte[]?> ReadExportAsync(Job job, ExportFormat format, CancellationToken ct)
    {
        if (await _queue.CanExportAsync(format, ct))
        {
            var bytes = await _queue.ReadExportAsync(job, format, ct);
            if (bytes is null && format.EmptyKey is { } emptyKey)
            {
                _toasts?.Show(new ToastRequest
                {
                    Title = LocalizationService.Current.GetString(emptyKey),
                    Message = LocalizationService.Current.GetString("Export.Toast.Empty.Message")
                });
            }

            return bytes;
        }

        if (_upsell is not null)
        {
            // The export was refused, so the format is taken to have a Gate; the upsell is only
            // shown when a service was given.
            await _upsell.ShowAsync(format.Gate!.Value);
        }
        return null;
    }

    private async Task RevealOutputAsync()
    {
        try
        {
            if (_files is not null)
            {
                await _files.RevealAsync(Job.OutputPath!);
            }
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Revealing the Output {Output} failed", Job.OutputPath);
        }
    }

    /// <summary>
    /// Cancels the job. The change raises <see cref="ProcessingQueue.JobChanged"/>, and the handler
    /// here puts the new state on the screen.
    /// </summary>
    private async Task CancelAsync()
    {
        try
        {
            await _queue.CancelAsync(Job.Id);
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Cancelling {Path} failed", Job.Path);
        }
    }

    /// <summary>
    /// A newer version of the shown job, for the Show loop to pick up.
    /// </summary>
    private void OnJobChanged(Job job)
    {
        if (job.Id != Job.Id)
        {
            return;
        }

        // The job is handed to the Show loop through a field that holds only the latest one. A
        // newer change overwrites one not yet taken, so only the newest is loaded.
        Volatile.Write(ref _changed, job);
        _work.Release();
    }

    /// <summary>
    /// Shows the page being worked on, working through what OCR reports as it goes — a page appears
    /// the moment it's recognized, the job is seen to end from <see cref="ProcessingQueue.JobChanged"/>,
    /// and what Check changes is seen as it changes — until the window lets go.
    /// </summary>
    private async Task ShowAsync(CancellationToken closing)
    {
        try
        {
            await LoadAsync(Job, closing);

            var fromOutput = false;
            // Opening reads the file, so it is done off the UI thread; fromOutput records which of
            // the two files was opened, and Place depends on it.
            var document = await Task.Run(() => Open(Job, out fromOutput), closing);
            try
            {
                if (document is null)
                {
                    await _invokeOnUiThread(() => IsUnreadable = true);
                    return;
                }

                // Per page: where it is in the file that was opened, and how far to turn it. The
                // Output has its order and rotations applied already.
                (int Index, int Turns) Place(DocumentPageViewModel page, DocumentPage stored) =>
                    fromOutput ? (page.Position - 1, 0) : (page.Number - 1, stored.Rotation);

                // What's on screen and its storage, once drawn.
                (DocumentPageViewModel Page, DocumentPage? Stored)? drawn = null;
                var thumbnailed = new HashSet<DocumentPage>();

                while (!closing.IsCancellationRequested)
                {
                    // A newer job from OnJobChanged wins over drawing: it is reloaded first, and
                    // the loop starts again so the selection and pages it changed are drawn from
                    // the new state.
                    if (Interlocked.Exchange(ref _changed, null) is { } changed)
                    {
                        await LoadAsync(changed, closing);
                        continue;
                    }

                    // The selected page first — its image on screen the moment it's drawn, before any of
                    // the others below.
                    if (SelectedPage is { } selected)
                    {
                        // Nothing is drawn again while the same page view model is selected and
                        // its stored page is the very same instance; a reload that puts in a new
                        // instance of the page brings it back here.
                        if (drawn is not { } last || last.Page != selected || !ReferenceEquals(last.Stored, selected.Page))
                        {
                            // The image is drawn again only when the page or its rotation changed;
                            // a new storage of the same page at the same rotation keeps it.
                            var stored = selected.Page;
                            // A new storage of the same page at the same rotation keeps the image
                            // on screen; only ShownPage is updated, so Find searches the new words
                            // without the image being drawn again.
                            var sameScan = stored is not null && drawn is { Page: var shown, Stored: var scanned }
                                && shown == selected && scanned?.Rotation == stored.Rotation;
                            // Recorded before drawing, so a page that fails to draw isn't drawn
                            // again on every pass while it stays selected.
                            drawn = (selected, stored);
                            PageTones? tones = null;
                            var image = (stored is null || sameScan) ? null : await Task.Run(
                                () => Draw(document, Place(selected, stored), PageLongEdge, PageLongEdge,
                                    drawing => tones = PageInk.Of(drawing, stored.Layout)), closing);
                            await _invokeOnUiThread(() =>
                            {
                                // The selection may have moved, or the window closed, while the
                                // image was drawn off the UI thread; the image is then disposed
                                // here, because nothing else owns it.
                                if (_closing.IsCancellationRequested || SelectedPage != selected)
                                {
                                    image?.Dispose();
                                    return;
                                }

                                if (!sameScan)
                                {
                                    PageImage = image;
                                    // Tones is set by the inspect callback only when Draw gets far
                                    // enough to build the bitmap; when drawing fails the image is
                                    // null and tones stays null.
                                    PageTones = tones!;
                                }
                                ShownPage = stored;
                            });
                            continue;
                        }
                    }

                    // A page with no thumbnail yet, unless this storage of it was tried already, so
                    // one that can't be drawn isn't tried again and again.
                    var page = Pages.FirstOrDefault(page => page is { Page: { } stored, Thumbnail: null }
                        && !thumbnailed.Contains(stored));
                    if (page?.Page is { } target)
                    {
                        // Marked before drawing, so a page whose drawing throws or returns null is
                        // skipped from now on rather than tried on every pass; a new storage of
                        // the page is a different key and is tried again.
                        thumbnailed.Add(target);
                        // The thumbnail the same way as the image: at the page's own rotation.
                        var thumbnail = await Task.Run(
                            () => Draw(document, Place(page, target), ThumbnailLongEdge, 480), closing);
                        await ShowThumbnailAsync(page, target, thumbnail);
                        continue;
                    }

                    // Sleeps until a selection change or a job change releases the semaphore; each
                    // Release lets one more pass run, so extra releases only cause passes that
                    // find nothing to do.
                    await _work.WaitAsync(closing);
                }
            }
            finally
            {
                // The opened document belongs to this loop alone and is disposed however the loop
                // ends, including on cancellation.
                document?.Dispose();
            }
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Showing the pages of {Path} failed", Job.Path);
        }
    }

    /// <summary>
    /// Loads the job's stored pages and its Output's order, and brings the pages up to date on the
    /// UI thread.
    /// </summary>
    private async Task LoadAsync(Job job, CancellationToken closing)
    {
        // A job with no ContentHash has no stored pages yet, so none are queried.
        var stored = job.ContentHash is null
            ? []
            : await _queue.GetDocumentPagesAsync(job, closing);
        var output = await _queue.GetOutputPagesAsync(job.Id);
        await _invokeOnUiThread(() =>
        {
            Job = job;

            // The pages listed: the Output's, once there is one; otherwise as many as OCR knows of.
            var listed = (output is null
                ? Enumerable.Range(1, Math.Max(job.PageCount ?? 0,
                    stored.Select(page => page.Number).DefaultIfEmpty(0).Max()))
                : output.Select(page => page.Number)).ToArray();
            // This is the selected page's index, not its number. It is taken before the pages are
            // replaced, so the selection can stay at the same place when its page drops out of the
            // list.
            var selectedIndex = SelectedPage is { } current ? IndexOf(current) : 0;
            // Pages is replaced only when the numbers or their order change, because setting it
            // raises the Can* properties and rebuilds the strip.
            if (!listed.SequenceEqual(Pages.Select(page => page.Number)))
            {
                // Keeping the pages that already exist, so their thumbnails aren't drawn again.
                var existing = Pages.ToDictionary(page => page.Number);
                // Page view models are reused by number, so a move keeps each page's thumbnail and
                // its selection identity.
                Pages = [.. listed.Select(number => existing.GetValueOrDefault(number) ?? new DocumentPageViewModel(number))];

                // The pages no longer listed let their thumbnails go.
                foreach (var dropped in existing.Values.Except(Pages))
                {
                    dropped.Thumbnail = null;
                }
            }

            var byNumber = stored.ToDictionary(stored => stored.Number);
            for (var index = 0; index < Pages.Count; index++)
            {
                var page = Pages[index];
                // Position is 1-based and follows the current order; Place uses it when the page
                // is drawn from the Output.
                page.Position = index + 1;
                var shown = byNumber.GetValueOrDefault(page.Number) is { } found ? Shown(found, job) : null;
                // A page is replaced only when what it shows changed: its rotation or its marked words.
                if (shown is null || page.Page is null || page.Page.Rotation != shown.Rotation
                    || !page.Page.CheckWords.SetEquals(shown.CheckWords))
                {
                    // A rotation change, which includes a page gaining or losing its storage,
                    // leaves the thumbnail out of date, so it is cleared and drawn again.
                    if (page.Page?.Rotation != shown?.Rotation)
                    {
                        page.Thumbnail = null; // Drawn at the old rotation.
                    }
                    page.Page = shown;
                }
                page.IsWaiting = !job.IsFinished;
            }

            if (SelectedPage is null || IndexOf(SelectedPage) < 0)
            {
                // The selection falls back to the same index, clamped to the list: with 5 pages
                // and index 7 it becomes 4. An empty list gives null, which the SelectedPage
                // setter ignores.
                SelectedPage = Pages.ElementAtOrDefault(Math.Clamp(selectedIndex, 0, Math.Max(0, Pages.Count - 1)));
            }

            RaisePending();
        });
    }

    /// <summary>
    /// What is shown for one page. Only a finished job that isn't from a hot folder keeps the spell
    /// check's marks on its words; any other's are dropped.
    /// </summary>
    private static DocumentPage Shown(DocumentPage page, Job? job) =>
        job is not { State: JobState.Done, FromHotFolder: false } ? page with { CheckWords = new HashSet<int>() } : page;

    private async Task ShowThumbnailAsync(DocumentPageViewModel page, DocumentPage stored, Bitmap? bitmap)
    {
        if (bitmap is null)
        {
            return;
        }

        await _invokeOnUiThread(() =>
        {
            // The pages have been replaced since this was drawn, or the window's closing: either way
            // nothing will show it, and disposing it here keeps it from being leaked.
            if (_closing.IsCancellationRequested || !ReferenceEquals(page.Page, stored))
            {
                bitmap.Dispose();
                return;
            }

            page.Thumbnail = bitmap;
            return;
        });
    }

    private void RaisePending()
    {
        this.RaisePropertyChanged(nameof(IsPending));
        this.RaisePropertyChanged(nameof(PendingText));
        this.RaisePropertyChanged(nameof(CanZoom));
    }

    /// <summary>
    /// The job's file opened for drawing, or its Output when the file can't be read; null when
    /// neither can. Worth doing off the UI thread.
    /// </summary>
    internal static DocumentPages? Open(Job job)
    {
        return Open(job, out _);
    }

    private static DocumentPages? Open(Job job, out bool fromOutput)
    {
        // The job's own file is tried first, and the Output only when that can't be opened.
        // OriginalLength is passed only with the job's own file.
        foreach (var (path, trust, result) in new[] { (job.Path, job.OriginalLength, false),
                                                      (job.OutputPath, default(long?), true) })
        {
            if (path is null)
            {
                continue;
            }

            try
            {
                // This is set before the attempt; when the attempt throws, the next path sets it
                // again, and when every path fails it is reset below.
                fromOutput = result;
                return DocumentPages.Open(path, trust);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                or InvalidDataException)
            {
                Log.Info(exception, "{Path} cannot be shown", path);
            }
        }

        fromOutput = default;
        return null;
    }

    internal static Bitmap? Draw(DocumentPages document, int index, int longEdge, int renderPixels,
        Action<SKBitmap>? inspect = null) => Draw(document, (index, 0), longEdge, renderPixels, inspect);

    private static Bitmap? Draw(DocumentPages document, (int Index, int Turns) place, int longEdge,
        int renderPixels, Action<SKBitmap>? inspect = null)
    {
        try
        {
            var image = document.Render(place.Index, renderPixels);
            // A page is never scaled above its rendered size: a 200-pixel render with a long edge
            // of 240 stays at 200.
            using var drawn = Core.Queue.Thumbnail.Draw(image, Math.Min(longEdge, Math.Max(image.Width, image.Height)));
            // Turn makes a new bitmap, and both are disposed when this method returns; ToBitmap
            // has to copy the pixels out before that happens.
            using var page = place.Turns == 0 ? null : Core.Queue.Thumbnail.Turn(drawn, place.Turns);
            return ToBitmap(page ?? drawn, inspect);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException)
        {
            Log.Info(exception, "Page {Page} could not be drawn", place.Index + 1);
            return null;
        }
    }

    internal static Bitmap ToBitmap(SKBitmap page, Action<SKBitmap>? inspect)
    {
        if (inspect is not null)
        {
            // Inspect sees the final turned pixels before they are copied, which is how PageInk
            // reads the page's tones.
            inspect(page);
        }

        // The pixels are read as premultiplied BGRA at 96 DPI, with the SKBitmap's own row stride.
        return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul,
            page.GetPixels(), new PixelSize(page.Width, page.Height), new Vector(96, 96),
            page.RowBytes);
    }

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        foreach (var changed in new[] { nameof(ZoomText), nameof(ZoomName), nameof(ProgressText), nameof(PendingText), nameof(MatchStatus) })
        {
            this.RaisePropertyChanged(changed);
        }

        foreach (var page in Pages)
        {
            page.RefreshTexts();
        }
    }

    private void Close()
    {
        // The Show loop and the pending UI callbacks see the token cancelled and dispose of
        // whatever they have drawn. Then the images held here are let go.
        _closing.Cancel();
        _closing.Dispose();

        PageImage = null;
        foreach (var page in Pages)
        {
            page.Thumbnail = null;
        }
    }
}
