using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Core.Localization;
using Core.Platform;
using Core.Queue;
using Core.Services.Licensing;
using Core.Services.Recognition;
using Core.Services.Recognition.Catalog;
using Core.ViewModels;
using Humanizer;
using NLog;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;

namespace Core.Views;

/// <summary>The queue: scan files into Jobs, watch their pages come, watch each Job process.</summary>
public partial class HomeView : ContentPage
{
    /// <summary>The space between cards, across and down.</summary>
    private const double CardSpacing = 12;

    /// <summary>A card's padding and border across, which the thumbnail does not fill.</summary>
    private const double CardChromeWidth = 28;

    /// <summary>A card's padding, border and text rows below the thumbnail.</summary>
    private const double CardChromeHeight = 128;

    /// <summary>The thumbnail area's height over its width.</summary>
    private const double ThumbnailAspect = 0.75;

    /// <summary>The height of one row of the list.</summary>
    private const double ListRowHeight = 64;

    /// <summary>How near the end, in pixels, a scroll has to come before more Jobs load.</summary>
    private const double NearEnd = 600;

    /// <summary>How many viewports of Jobs one load brings.</summary>
    private const double ViewportsPerChunk = 3;

    /// <summary>How far one card size key or wheel notch widens or narrows the cards.</summary>
    private const double CardWidthStep = 20;

    private HomeViewModel? _viewModel;
    private TopLevel? _window;
    private INavigation? _navigation;
    private IDisposable? _interactionHandlers;
    private IDisposable? _selectionMirror;

    /// <summary>The Job opened last: where a Shift+click range starts when the selection has no anchor.</summary>
    private long? _current;

    private bool _mirroring;
    private double _wheelRest;

    public HomeView()
    {
        InitializeComponent();
        Resources["JobActions"] = new FuncDataTemplate<JobViewModel>((_, scope) => BuildQueueRowActions(scope));
        JobCards.ItemTemplate = new FuncDataTemplate<JobViewModel>((_, _) => BuildJobCard());
        JobList.ItemTemplate = JobRowTemplate;

        // The job handlers tunnel, so the arrows, Space and modified clicks reach them before the
        // list or a card's button acts on them.
        QueueRoot.AddHandler(KeyDownEvent, OnQueueKeyDown, RoutingStrategies.Tunnel);
        foreach (Control jobs in new Control[] { JobCards, JobList })
        {
            jobs.AddHandler(KeyDownEvent, OnJobsKeyDown, RoutingStrategies.Tunnel);
            jobs.AddHandler(PointerPressedEvent, OnJobPointerPressed, RoutingStrategies.Tunnel);
            jobs.AddHandler(TappedEvent, OnJobTapped);
        }

        JobList.AddHandler(KeyDownEvent, SwallowSpaceKey, RoutingStrategies.Tunnel);
        JobList.SelectionChanged += OnSelectionChanged;
        JobCards.AddHandler(Button.ClickEvent, OnCardClick);
        CardScroll.AddHandler(PointerWheelChangedEvent, OnCardsWheel, RoutingStrategies.Tunnel);
        AddHandler(ScrollViewer.ScrollChangedEvent, OnScrollChanged);

        DragDrop.SetAllowDrop(DropGrid, true);
        DropGrid.AddHandler(DragDrop.DragOverEvent, OnDragOver);
        DropGrid.AddHandler(DragDrop.DragEnterEvent, (_, _) => DropGrid.Classes.Add("dragOver"));
        DropGrid.AddHandler(DragDrop.DragLeaveEvent, (_, _) => DropGrid.Classes.Remove("dragOver"));
        DropGrid.AddHandler(DragDrop.DropEvent, (_, _) => DropGrid.Classes.Remove("dragOver"), handledEventsToo: true);
        DropGrid.AddHandler(DragDrop.DropEvent, OnDrop);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // The window is kept while a page pushed over the queue hides it, so the queue's dialogs,
        // such as the model download's, still have an owner then.
        _window = TopLevel.GetTopLevel(this);
        _navigation = Navigation;
        ApplyCardSize();
        // The queue's keys, such as F1, reach it only from within; with the focus nowhere it
        // starts at the queue root.
        if (_window?.FocusManager?.GetFocusedElement() is null)
            QueueRoot.Focus();
        // The first chunk loads once the view has a size to count it from.
        if (_viewModel is { } viewModel && viewModel.Jobs.Count == 0)
        {
            var scroll = viewModel.IsCardsView ? CardScroll : JobList.Scroll as ScrollViewer;
            _ = scroll is null ? viewModel.LoadMoreAsync() : LoadMoreAsync(scroll, viewModel);
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_viewModel is { } old)
        {
            old.Jobs.CollectionChanged -= OnJobsChanged;
            old.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _selectionMirror?.Dispose();
        _selectionMirror = null;
        _viewModel = DataContext as HomeViewModel;
        if (_viewModel is { } viewModel)
        {
            viewModel.Jobs.CollectionChanged += OnJobsChanged;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _selectionMirror = viewModel.SelectionChanged.Subscribe(OnMirrorRequested);
            ApplyCardSize();
        }

        RegisterInteractionHandlers();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(HomeViewModel.IsCardsView):
                // A Job focused in the layout that leaves hands the focus on to the layout that
                // comes in, so the keys keep working.
                var focused = _window?.FocusManager?.GetFocusedElement() as Visual;
                var refocus = focused is null || !focused.IsEffectivelyVisible
                              || JobCards.IsKeyboardFocusWithin || JobList.IsKeyboardFocusWithin;
                KeepFirstShownJob();
                // The card panel exists only once the cards have been shown.
                Dispatcher.UIThread.Post(ApplyCardSize, DispatcherPriority.Loaded);
                if (refocus)
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_viewModel is { } vm)
                            FocusJob(vm.IsCardsView ? FirstCardedJob() : FirstListedJob(), NavigationMethod.Unspecified);
                    }, DispatcherPriority.Loaded);
                break;
            case nameof(HomeViewModel.CardWidth):
                ApplyCardSize();
                break;
        }
    }

    /// <summary>Handles the queue's own keys: those that act on the page rather than on one Job.</summary>
    private void OnQueueKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel is not { } vm)
            return;
        var command = AppKeyboardShortcuts.Current.CommandModifier;
        if (e.KeyModifiers == command && e.Key == Key.F)
        {
            e.Handled = true;
            SearchBox.Focus(NavigationMethod.Directional);
            SearchBox.SelectAll();
            return;
        }

        var action = QueueShortcuts.Match(e);
        if (e.Source is TextBox)
        {
            // Escape in the search field clears the search; other keys typed in a field stay with
            // it, except the shortcuts no field uses.
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && ReferenceEquals(e.Source, SearchBox) && vm.SearchText.Length > 0)
            {
                e.Handled = true;
                vm.SearchText = "";
                return;
            }

            if (action is not (QueueAction.ProcessFiles or QueueAction.Check or QueueAction.Combine
                or QueueAction.LargerCards or QueueAction.SmallerCards or QueueAction.DefaultCards))
                return;
        }

        e.Handled = action switch
        {
            QueueAction.ProcessFiles => Fire(vm.ProcessFilesCommand),
            QueueAction.Scan => Fire(vm.ScanCommand),
            QueueAction.Check => Fire(vm.CheckCommand),
            QueueAction.CardsView => Fire(vm.ShowCardsCommand),
            QueueAction.ListView => Fire(vm.ShowListCommand),
            QueueAction.LargerCards => ResizeCards(vm, vm.CardWidth + CardWidthStep),
            QueueAction.SmallerCards => ResizeCards(vm, vm.CardWidth - CardWidthStep),
            QueueAction.DefaultCards => ResizeCards(vm, Core.Services.CardWidth.Default),
            QueueAction.SelectAll => SelectAll(vm),
            QueueAction.ClearSelection when vm.HasSelection => ClearSelection(vm),
            QueueAction.ClearSelected => Fire(vm.ClearCommand),
            QueueAction.Combine => Fire(vm.CombineCommand),
            // Keys that move between Jobs start at the first one while no Job has the focus.
            QueueAction.MoveToJob when (e.Source as StyledElement)?.DataContext is not JobViewModel && vm.Jobs.Count > 0
                => FocusFirst(),
            _ => false,
        };

        bool FocusFirst()
        {
            FocusJob(0, NavigationMethod.Directional);
            return true;
        }
    }

    private static bool SelectAll(HomeViewModel vm)
    {
        vm.SelectAll();
        return true;
    }

    private static bool ClearSelection(HomeViewModel vm)
    {
        vm.ClearSelection();
        return true;
    }

    /// <summary>Sets the card width, held within its bounds; false in the list, where cards have no size.</summary>
    private static bool ResizeCards(HomeViewModel vm, double width)
    {
        if (!vm.IsCardsView)
            return false;
        vm.CardWidth = Math.Clamp(width, Core.Services.CardWidth.Min, Core.Services.CardWidth.Max);
        return true;
    }

    /// <summary>Runs a command when it can run; false when it cannot, so the key stays unhandled.</summary>
    private static bool Fire<TParam>(ReactiveCommand<TParam, RxVoid> command, TParam parameter = default!)
    {
        if (!((System.Windows.Input.ICommand)command).CanExecute(parameter))
            return false;
        command.Fire(parameter);
        return true;
    }

    /// <summary>Ctrl and the wheel over the cards resize them.</summary>
    private void OnCardsWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_viewModel is not { IsCardsView: true } vm || e.KeyModifiers != AppKeyboardShortcuts.Current.CommandModifier)
            return;
        e.Handled = true;
        var notches = ZoomShortcuts.WheelNotches(ref _wheelRest, e.Delta.Y);
        if (notches != 0)
            ResizeCards(vm, vm.CardWidth + notches * CardWidthStep);
    }

    /// <summary>Focuses a Job once the containers of a changed list exist — the opened Job when it is still listed.</summary>
    private void FocusJobsLater(int index)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_viewModel is not { } vm || !IsVisible)
                return;
            var current = vm.Jobs.FirstOrDefault(IsCurrentJob);
            FocusJob(current is null ? index : vm.Jobs.IndexOf(current), NavigationMethod.Unspecified);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>Makes the list's highlighted rows the view model's selection, which the cards show through their class.</summary>
    private void MirrorSelection()
    {
        if (_viewModel is not { } vm || _mirroring)
            return;
        _mirroring = true;
        var selection = JobList.Selection;
        selection.BeginBatchUpdate();
        try
        {
            selection.Clear();
            for (var i = 0; i < vm.Jobs.Count; i++)
            {
                if (vm.Jobs[i].IsSelected)
                    selection.Select(i);
            }
        }
        finally
        {
            selection.EndBatchUpdate();
            _mirroring = false;
        }
    }

    /// <summary>Puts the keyboard back in the search field once its clear button has emptied it.</summary>
    private void OnClearing()
    {
        SearchBox.Focus(NavigationMethod.Pointer);
    }

    /// <summary>The card at a position, once the layout has realized it.</summary>
    private Control? CardAt(int index) =>
        JobCards.ContainerFromIndex(index) is ContentPresenter presenter ? presenter.Child : null;

    /// <summary>Keeps the arrow keys on a row of the Jobs the cursor left.</summary>
    private void OnJobsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The focused element is read before the list changes the focus, so the handler can tell
        // whether the removed or reset Jobs held it.
        var focused = _window?.FocusManager?.GetFocusedElement();
        if (!IsVisible)
            return;
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // After a reset, the focus is only taken back when nothing else, or only the queue
            // root, held it. Focus that is elsewhere on the screen stays where it is.
            if (focused is null || ReferenceEquals(focused, QueueRoot))
            {
                // The focus is posted rather than set now, because the containers for the new Jobs
                // do not exist yet.
                FocusJobsLater(0);
                return;
            }
        }
        else if (e.Action == NotifyCollectionChangedAction.Remove
                 && (focused is null || ReferenceEquals(focused, ClearButton)
                                     || JobCards.IsKeyboardFocusWithin || JobList.IsKeyboardFocusWithin))
            FocusJobsLater(e.OldStartingIndex);
    }

    /// <summary>Focuses a Job's control, scrolling it into view — a key's second half.</summary>
    /// <param name="index">The position of the Job.</param>
    /// <param name="method">The way the focus moves.</param>
    private void FocusJob(int index, NavigationMethod method)
    {
        var jobs = _viewModel!.Jobs;
        if (jobs.Count == 0)
        {
            // With no Jobs, the focus goes to the queue root so the keyboard keeps a place on the
            // screen.
            QueueRoot.Focus();
            return;
        }

        // The key handlers can ask for positions past either end, so the index is clamped to a
        // loaded Job.
        index = Math.Clamp(index, 0, jobs.Count - 1);
        Control? container;
        if (_viewModel.IsCardsView)
        {
            // The Cards view is a sequence of rows, so the target's row is enough to scroll to.
            var size = CardSize(_viewModel.CardWidth);
            // Integer division gives the row, and each row takes a card's height plus the spacing.
            // For example, index 7 with 3 columns is row 2.
            var target = index / CardColumns(CardScroll.Viewport.Width, size.Width) * (size.Height + CardSpacing);
            var offset = CardScroll.Offset.Y;
            // Scroll only as far as needed: down just enough for the target row's bottom to show,
            // and never past its top. A row already in view leaves the offset unchanged.
            CardScroll.Offset = new(0, Math.Min(Math.Max(offset, target + size.Height - CardScroll.Viewport.Height), target));
            JobCards.UpdateLayout();
            container = CardAt(index);
            if (container is null)
            {
                // A card that the layout has not realized yet is focused after the next layout
                // pass, once the scroll has taken effect.
                Dispatcher.UIThread.Post(() => CardAt(index)?.Focus(method), DispatcherPriority.Loaded);
                return;
            }
        }
        else
        {
            JobList.ScrollIntoView(index);
            container = JobList.ContainerFromIndex(index);
        }

        container?.Focus(method);
    }

    /// <summary>Handles a key on a Job's control — the arrows move between cards and Jobs, Shift with them extends the selection, Enter opens, Space selects.</summary>
    private void OnJobsKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel is not { } vm
            || (e.Source as StyledElement)?.DataContext is not JobViewModel row)
            return;
        // This is -1 when the row is no longer in Jobs. Home and End do not use it, and the clamps
        // pull every other result back into range.
        var index = vm.Jobs.IndexOf(row);

        var action = QueueShortcuts.Match(e);
        switch (action)
        {
            case null:
                return;
            // The guards fall through when the key has no target, such as Left in the list, so the
            // key is not marked handled and keeps its default behavior.
            case QueueAction.ExtendSelection when Target(e.Key, index) is { } extended:
                e.Handled = true;
                // The task is not awaited. MoveToJobAsync logs its own failures.
                MoveToJobAsync(extended, row);
                break;
            case QueueAction.ToggleSelection:
                e.Handled = true;
                vm.Toggle(row);
                break;
            case QueueAction.OpenJob:
                e.Handled = true;
                Open(row);
                break;
            case QueueAction.MoveToJob when Target(e.Key, index) is { } target:
                e.Handled = true;
                MoveToJobAsync(target, null);
                break;
        }
    }

    /// <summary>The position an arrow key moves to — a card to each side, a row above or below, a page above or below, the first or the last; <see langword="null"/> is a key that moves just the keyboard focus.</summary>
    private int? Target(Key key, int index)
    {
        var vm = _viewModel!;
        var size = CardSize(vm.CardWidth);
        int columns, rows;
        if (!vm.IsCardsView)
        {
            columns = 1;
            // The number of whole list rows in the viewport sets the page size. Before the list
            // has a scroll viewer, this is 0.
            rows = (int)((JobList.Scroll as ScrollViewer)?.Viewport.Height / ListRowHeight ?? 0);
        }
        else
        {
            columns = CardColumns(CardScroll.Viewport.Width, size.Width);
            rows = (int)(CardScroll.Viewport.Height / (size.Height + CardSpacing));
        }

        // A viewport shorter than one row still pages by at least one row.
        var page = columns * Math.Max(1, rows);
        return key switch
        {
            Key.Left when vm.IsCardsView => index - 1,
            Key.Right when vm.IsCardsView => index + 1,
            Key.Up => index - columns,
            Key.Down => index + columns,
            Key.PageUp => index - page,
            Key.PageDown => index + page,
            Key.Home => 0,
            Key.End => vm.Jobs.Count - 1,
            _ => null,
        };
    }

    /// <summary>Makes the Job at a position the keyboard focus, loading more Jobs first when it isn't loaded yet.</summary>
    /// <param name="index">The position of the Job.</param>
    /// <param name="extendFrom">The Job the range started from; null to leave the selection be.</param>
    private async Task MoveToJobAsync(int index, JobViewModel? extendFrom)
    {
        try
        {
            var vm = _viewModel!;
            // A target past the loaded Jobs, such as PageDown near the end, first loads another
            // chunk so the focus can land beyond the old end.
            if (index >= vm.Jobs.Count)
            {
                var scroll = vm.IsCardsView ? CardScroll : JobList.Scroll as ScrollViewer;
                if (scroll is not null)
                    await LoadMoreAsync(scroll, vm);
            }

            // This also limits End or PageDown to the last Job when the load brought fewer Jobs
            // than asked. When Jobs is empty, the clamp's maximum falls below its minimum.
            index = Math.Clamp(index, 0, vm.Jobs.Count - 1);
            FocusJob(index, NavigationMethod.Directional);
            if (extendFrom is not null)
                vm.SelectRange(vm.Jobs[index], extendFrom);
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Failed to move the focus to Job {Index}", index);
        }
    }

    /// <summary>The size of one Job's card, in device-independent pixels.</summary>
    private static Size CardSize(double width) =>
        new(width, Math.Round((width - CardChromeWidth) * ThumbnailAspect) + CardChromeHeight);

    /// <summary>The number of cards across a viewport — the wrap panel's own count.</summary>
    private static int CardColumns(double available, double cardWidth) =>
        (int)Math.Max(1, (available + CardSpacing) / (cardWidth + CardSpacing));

    /// <summary>Sizes the card layout's cells, which are what space the cards.</summary>
    private void ApplyCardSize()
    {
        if (_viewModel is null || JobCards.ItemsPanelRoot is not WrapPanel layout)
            return;
        var size = CardSize(_viewModel.CardWidth);
        layout.ItemWidth = size.Width;
        layout.ItemHeight = size.Height;
    }

    /// <summary>Keeps the first Job shown in view when the layout switches between cards and list.</summary>
    private void KeepFirstShownJob()
    {
        var cards = _viewModel!.IsCardsView;
        // The first Job is read from the layout that is leaving. IsCardsView already names the
        // layout that is coming in.
        var first = cards ? FirstListedJob() : FirstCardedJob();
        // The scroll waits until the new layout has been laid out, because until then its viewport
        // and containers are not ready.
        Dispatcher.UIThread.Post(() =>
        {
            if (cards)
                ScrollCardsTo(first);
            else
                ScrollListTo(first);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>The index of the first Job the card view shows.</summary>
    private int FirstCardedJob()
    {
        var size = CardSize(_viewModel!.CardWidth);
        // Only the rows above the offset count, so a partly hidden top row still counts as the
        // first shown.
        return (int)(CardScroll.Offset.Y / (size.Height + CardSpacing)) * CardColumns(CardScroll.Viewport.Width, size.Width);
    }

    /// <summary>The index of the first Job the list shows — the first one whose row reaches below the scroll offset.</summary>
    private int FirstListedJob()
    {
        var offset = (JobList.Scroll as ScrollViewer)?.Offset.Y ?? 0;
        return JobList.GetRealizedContainers()
            .Where(row => row.Bounds.Bottom > offset)
            .Select(JobList.IndexFromContainer)
            .DefaultIfEmpty(0)
            .Min();
    }

    /// <summary>Scrolls the card view so the Job at this position opens it.</summary>
    private void ScrollCardsTo(int index)
    {
        var size = CardSize(_viewModel!.CardWidth);
        CardScroll.Offset = new(0, index / CardColumns(CardScroll.Viewport.Width, size.Width) * (size.Height + CardSpacing));
    }

    /// <summary>Scrolls the list so the Job at this position opens it — and on the next turn of layout, once its row is measured, to its top.</summary>
    private void ScrollListTo(int index)
    {
        // This guards against an index from the card view that the list has not loaded.
        if (index >= JobList.ItemCount)
            return;
        JobList.ScrollIntoView(index);
        Dispatcher.UIThread.Post(() =>
        {
            // ScrollIntoView only brings the row into view somewhere, so this puts the row's top
            // at the top of the list.
            if (JobList.ContainerFromIndex(index) is { } row && JobList.Scroll is ScrollViewer scroll)
                scroll.Offset = new(0, row.Bounds.Top);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>Rebinds the view's interactions — called when its ViewModel changes.</summary>
    private void RegisterInteractionHandlers()
    {
        // The old view model's handlers are disposed first, so a replaced ViewModel no longer
        // opens dialogs.
        _interactionHandlers?.Dispose();
        _interactionHandlers = null;

        if (DataContext is not HomeViewModel viewModel)
            return;

        List<IDisposable> handlers =
        [
            viewModel.OpenFiles.RegisterHandler(async context =>
            {
                if (_window?.StorageProvider is not { } storage)
                {
                    // Without a storage provider, the picker acts as if it were cancelled and
                    // returns no files.
                    context.SetOutput([]);
                    return;
                }

                var files = await storage.OpenFilePickerAsync(new()
                {
                    Title = LocalizationService.Current.GetString("Queue.ProcessFiles.PickerTitle"),
                    AllowMultiple = true,
                    FileTypeFilter =
                    [
                        new(LocalizationService.Current.GetString("Queue.ProcessFiles.FileType"))
                        {
                            Patterns = [.. DocumentPages.Formats.SelectMany(format => format.Extensions).Select(extension => "*" + extension)],
                            AppleUniformTypeIdentifiers = [.. DocumentPages.Formats.Select(format => format.AppleType)],
                            MimeTypes = [.. DocumentPages.Formats.Select(format => format.MimeType)],
                        },
                    ],
                });
                // Files with no local path are dropped, because the queue only takes paths.
                context.SetOutput([.. files.Select(file => file.TryGetLocalPath()).OfType<string>()]);
            }),
            viewModel.ShowDocument.RegisterHandler(context =>
            {
                // The opened Job becomes the anchor that Shift+click ranges start from.
                _current = context.Input.Job.Id;
                return PageNavigation.PushAsync(context, _navigation, new DocumentDetailView());
            }),
            viewModel.ShowCheck.RegisterHandler(context => PageNavigation.PushAsync(context, _navigation, new CheckView())),
            viewModel.ShowScan.RegisterHandler(async context =>
            {
                context.SetOutput(_window is Window window
                                  && await new ScanDialog(context.Input).ShowDialog<bool>(window));
            }),

            viewModel.ConfirmUpgradePurchase.RegisterHandler(async context =>
            {
                if (_window is not Window owner)
                {
                    // Without an owner window, no dialog can be shown, so the result is null, the
                    // same as cancelling.
                    context.SetOutput(null);
                    return;
                }

                ProUpsellAction action = await new ProUpsellDialog().ShowDialog<ProUpsellAction>(owner);
                if (action == ProUpsellAction.EnterLicense)
                    AvaloniaProUpsellService.OpenLicensePreferences(owner.DataContext as MainViewModel);
                context.SetOutput(action.Tier());
            }),
            viewModel.ChooseSplitPage.RegisterHandler(async context =>
            {
                if (_window is not Window owner)
                {
                    context.SetOutput(null);
                    return;
                }

                var (name, pages) = context.Input;
                var localization = LocalizationService.Current;
                var dialog = DialogWindow.ChooseNumber(
                    localization.GetString("Queue.Split.Title"),
                    localization.Format("Queue.Split.Message", name, pages),
                    localization.GetString("Queue.Split.Page"), localization.GetString("Queue.Split.Confirm"),
                    2, pages, 2);
                context.SetOutput(await dialog.ShowDialog<bool>(owner) && dialog.Number is { } number
                                  ? (int)number
                                  : null);
            }),
        ];

        if (viewModel.Recognition is { } recognition)
        {
            handlers.Add(recognition.ConfirmModelDownload.RegisterHandler(async context =>
            {
                if (_window is not Window owner)
                {
                    context.SetOutput(false);
                    return;
                }

                var localization = LocalizationService.Current;
                // Files that share a hash are counted only once in the download size.
                var size = context.Input.Engine.Files.DistinctBy(file => file.Sha256)
                    .Sum(file => file.Size).Bytes().Humanize();
                context.SetOutput(await DialogWindow.Confirm(localization.GetString("Queue.ModelDownload.Title"),
                        localization.Format("Queue.ModelDownload.Message", size),
                        localization.GetString("Queue.ModelDownload.Confirm"))
                    .ShowDialog<bool>(owner));
            }));
        }

        var disposable = new MultipleDisposable();
        foreach (var handler in handlers)
            disposable.Add(handler);
        _interactionHandlers = disposable;
    }

    /// <summary>Toggles the row a pointer chose with the command key, or extends the selection to it with Shift.</summary>
    private void OnJobPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var modifiers = e.KeyModifiers;
        if (_viewModel is not { } vm
            || (e.Source as StyledElement)?.DataContext is not JobViewModel row
            || !e.GetCurrentPoint(null).Properties.IsLeftButtonPressed
            || (modifiers != AppKeyboardShortcuts.Current.CommandModifier && modifiers != KeyModifiers.Shift))
            return;

        // Leave the press to the card's own button where it has one — the keys act on the whole card.
        if ((e.Source as Visual)?.FindAncestorOfType<Button>(true) is { } button
            && !button.Classes.Contains("jobCard"))
            return;

        e.Handled = true;
        if (modifiers == KeyModifiers.Shift)
            vm.SelectRange(row, vm.Jobs.FirstOrDefault(job => job.Job.Id == _current));
        else
            vm.Toggle(row);

        (e.Source as Visual)?.GetSelfAndVisualAncestors().OfType<Control>()
            .FirstOrDefault(c => c is ListBoxItem || c.Classes.Contains("jobCard"))?.Focus(NavigationMethod.Pointer);
    }

    /// <summary>Opens a Job's detail from OS input that did not arrive as a button click.</summary>
    private void OnJobTapped(object? sender, TappedEventArgs e)
    {
        // Modified taps are left to the pointer handler, and taps on buttons are left to their
        // clicks, so no Job opens twice.
        if (e.KeyModifiers is not KeyModifiers.None
            || (e.Source as StyledElement)?.DataContext is not JobViewModel row
            || (e.Source as Visual)?.FindAncestorOfType<Button>(true) is { })
            return;
        Open(row);
    }

    private void OnCardClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (e.Source is Button { DataContext: JobViewModel row } button && button.Classes.Contains("jobCard"))
            Open(row);
    }

    /// <summary>Opens a Job's detail through the view model's command.</summary>
    private void Open(JobViewModel row)
    {
        // The returned subscription is discarded. It only starts the command once.
        _ = _viewModel?.ShowDetailCommand.Execute(row).Subscribe();
    }

    private static void OnDragOver(object? sender, DragEventArgs e)
    {
        // Copy is only offered for files, so other data gets the no-drop cursor.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        try
        {
            var paths = e.DataTransfer.TryGetFiles()?.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
            if (paths is { Count: > 0 } && DataContext is HomeViewModel viewModel)
                await viewModel.AddFilesAsync(paths);
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Failed to queue dropped files");
        }
    }

    /// <summary>Reads on while a scroll nears its end.</summary>
    private async void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        try
        {
            if (e.Source is not ScrollViewer scroll
                || (!ReferenceEquals(scroll, CardScroll) && !ReferenceEquals(scroll, JobList.Scroll))
                || _viewModel is not { } viewModel || scroll.Viewport.Height <= 0
                || scroll.Extent.Height - scroll.Viewport.Height - scroll.Offset.Y >= NearEnd)
                return;

            await LoadMoreAsync(scroll, viewModel);
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "Failed to load more Jobs");
        }
    }

    /// <summary>Loads another chunk — the viewports visible times the chunk per viewport.</summary>
    private static Task LoadMoreAsync(ScrollViewer scroll, HomeViewModel viewModel)
    {
        var viewable = scroll.Viewport.Height * ViewportsPerChunk;
        var cardSize = CardSize(viewModel.CardWidth);
        // The chunk is sized to fill ViewportsPerChunk viewports, counted in whole card rows times
        // columns, or in whole list rows.
        viewModel.Chunk = viewModel.IsCardsView
            ? CardColumns(scroll.Viewport.Width, cardSize.Width) * (int)Math.Ceiling(viewable / (cardSize.Height + CardSpacing))
            : (int)Math.Ceiling(viewable / ListRowHeight);
        return viewModel.LoadMoreAsync();
    }
}
