/*
 * Exercises the queue page against a real ProcessingQueue over a temporary SQLite database.
 * HomeTests gives the queue a processing delegate that throws and starts the queue in just one
 * test, so most Jobs stay Queued. Tests either drive HomeViewModel directly or show HomeView,
 * MainWindow and dialogs in the headless Avalonia session through Ui, feeding in keys, mouse,
 * wheel and drag events. Until polls for each outcome while pumping the dispatcher, because
 * commands run through ICommand and are not awaited. HomeFinishedTests uses the shared
 * QueueProgram fixture to process sample images to Done, then checks rotate, split, reveal, shrink
 * and the watermark notice through small recording fakes.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Core.Data;
using Core.Platform;
using Core.Queue;
using Core.Services;
using Core.Services.Licensing;
using Core.Services.Notifications;
using Core.ViewModels;
using Core.Views;
using ReactiveUI;
using ReactiveUI.Primitives;
using Xunit;

namespace Core.Tests;

/// <summary>
/// The queue page as a user works it: files in, per-job commands, selection, clearing, search and
/// the review filter, paging, cards and list, the upgrade prompt and toasts; About and the keyboard
/// shortcuts. The queue is the real one over a scratch database, not started, so its Jobs stay
/// Queued until a test moves them.
/// </summary>
public sealed class HomeTests : IDisposable
{
    /// <summary>
    /// Holds the settings file and the database, and is deleted in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("home-tests").FullName;
    private readonly UserPreferencesService _settings;
    private readonly ProcessingQueue _queue;

    public HomeTests()
    {
        _settings = new UserPreferencesService(Path.Combine(_folder, "settings.json"));
        // Pooling is off, so no pooled connection keeps the database file open when Dispose
        // deletes the folder.
        var connections = new SqliteConnectionFactory(Path.Combine(_folder, "app.db"), pooling: false);
        using (var connection = connections.Open())
            TranscriptionSchemaUpgrader.Apply(connection);
        // The processing delegate throws, so processing a Job fails loudly rather than silently
        // changing its state.
        _queue = new ProcessingQueue(connections,
            (_, _) => throw new InvalidOperationException("The queue is not started in these tests."),
            _settings, new LicenseService());
    }

    public void Dispose()
    {
        // The queue is disposed before its folder is deleted.
        _queue.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task ProcessFilesQueuesThePickedDocumentsAndShowsThem()
    {
        using var home = await HomeAsync();
        // The picker returns three paths; the text file is expected to be skipped, leaving two
        // Jobs.
        home.OpenFiles.RegisterHandler(context => context.SetOutput([File("a.pdf"), File("b.png"), File("notes.txt")]));

        // The command starts without being awaited, so the result is polled for below.
        Run(home.ProcessFilesCommand);

        await Until(() => home.Jobs.Count == 2);
        // Sorted, because the order in which the rows arrive is not asserted.
        Assert.Equal(["a.pdf", "b.png"], home.Jobs.Select(row => row.FileName).Order());
        Assert.All(home.Jobs, row => Assert.Equal(JobState.Queued, row.Job!.State));
    }

    [Fact]
    public async Task CancelRetryAndRemoveActOnTheirJob()
    {
        using var home = await HomeAsync();
        // Adds files directly, without going through the picker interaction.
        await home.AddFilesAsync([File("a.pdf")]);
        await Until(() => home.Jobs.Count == 1);
        var row = home.Jobs[0];

        Run(home.CancelCommand, row);
        // A cancelled Job is expected to become retryable.
        await Until(() => row.Job!.State == JobState.Cancelled);
        Assert.True(row.CanRetry);

        Run(home.RetryCommand, row);
        await Until(() => row.Job!.State == JobState.Queued);

        Run(home.CancelCommand, row);
        // Removal is waited for until the row allows it after the second cancel.
        await Until(() => row.CanRemove);
        Run(home.RemoveCommand, row);
        await Until(() => home.Jobs.Count == 0);
        // The Job must be gone from the database as well as from the page.
        Assert.Empty(await _queue.GetJobsAsync(0, 10));
    }

    [Fact]
    public async Task ClearRemovesTheSelectedJobsEvenWhileTheyWait()
    {
        using var home = await HomeAsync();
        await home.AddFilesAsync([File("a.pdf"), File("b.pdf"), File("c.pdf")]);
        await Until(() => home.Jobs.Count == 3);
        // With nothing selected, clearing is disabled.
        Assert.False(home.CanClear);

        home.Toggle(home.Jobs[0]);
        // Extends the selection to the second row, so a.pdf and b.pdf are selected.
        home.SelectRange(home.Jobs[1], null);
        Assert.True(home.CanClear);
        // Two selected rows also enable combining.
        Assert.True(home.CanCombine);
        Run(home.ClearCommand);

        await Until(() => home.Jobs.Count == 1);
        Assert.Equal("c.pdf", home.Jobs[0].FileName);
        Assert.False(home.HasSelection);
        // Only c.pdf is left in the database.
        Assert.Single(await _queue.GetJobsAsync(0, 10));
    }

    [Fact]
    public async Task CombineMergesTheSelectedDocumentsIntoOneJob()
    {
        using var home = await HomeAsync();
        // Text copies a real one-page PDF, since combining needs actual pages.
        await home.AddFilesAsync([Text("first.pdf"), Text("second.pdf"), Text("third.pdf")]);
        await Until(() => home.Jobs.Count == 3);

        home.Toggle(home.Jobs.Single(row => row.FileName == "first.pdf"));
        // A single selected document cannot be combined.
        Assert.False(home.CanCombine);
        home.Toggle(home.Jobs.Single(row => row.FileName == "second.pdf"));
        Run(home.CombineCommand);

        // Waits until the two sources have been replaced by one combined Job.
        await Until(() => home.Jobs.Count == 2 && home.Jobs.All(row => row.FileName != "first.pdf"));
        var combined = home.Jobs.Single(row => row.FileName != "third.pdf");
        // The combined Job has the two source pages, and the database holds two Jobs in total.
        Assert.Equal(2, combined.Job!.PageCount);
        Assert.Equal(2, (await _queue.GetJobsAsync(0, 10)).Count);
    }

    [Fact]
    public Task EnterOpensTheFocusedDocumentOnTopOfTheQueue() => Ui(async () =>
    {
        using var home = Home();
        var job = Assert.Single(await _queue.EnqueueAsync([Text("invoice.pdf")], JobPriority.User));
        // The only test in this class that starts the queue; the text-bearing PDF is expected to
        // finish as AlreadySearchable.
        _queue.Start();
        var view = new HomeView { DataContext = home };
        var navigation = new NavigationPage();
        var window = new Window { Width = 1000, Height = 700, Content = navigation };
        window.Show();
        await navigation.PushAsync(view);
        await Until(() => home.Jobs.Count == 1 && home.Jobs[0].Job!.State == JobState.AlreadySearchable);
        // Layout runs before the focus search, so the card exists in the visual tree.
        Layout(window);

        // Focuses the single job card; Enter then pushes the detail view for its Job.
        view.GetVisualDescendants().OfType<Button>().Single(button => button.Classes.Contains("jobCard")).Focus();
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        await Until(() => navigation.NavigationStack.LastOrDefault() is DocumentDetailView);
        var detail = (DocumentDetailView)navigation.NavigationStack[^1];
        Assert.Equal(job.Id, ((DocumentDetailViewModel)detail.DataContext!).Job.Id);
        window.Close();
    });

    [Fact]
    public async Task SearchAndTheReviewFilterNarrowTheJobs()
    {
        using var home = await HomeAsync();
        await home.AddFilesAsync([File("alpha.pdf"), File("beta.pdf"), File("alphabet.png")]);
        await Until(() => home.Jobs.Count == 3);

        // "alpha" matches both alpha.pdf and alphabet.png, but not beta.pdf.
        home.SearchText = "alpha";
        await Until(() => home.Jobs.Count == 2);
        Assert.All(home.Jobs, row => Assert.StartsWith("alpha", row.FileName));

        // No Job is done, so none needs review.
        home.NeedsReview = true;
        await Until(() => home.HasNoMatches);
        Assert.Empty(home.Jobs);
        // The review filter is also written to the user's settings.
        Assert.True(_settings.QueueNeedsReview);

        home.NeedsReview = false;
        // Clearing the search with the review filter off brings back all three Jobs.
        Run(home.ClearSearchCommand);
        await Until(() => home.Jobs.Count == 3);
    }

    [Fact]
    public async Task JobsLoadAChunkAtATime()
    {
        // The Jobs are enqueued before the page exists, so they come only from loading.
        await _queue.EnqueueAsync([File("a.pdf"), File("b.pdf"), File("c.pdf")], JobPriority.User);
        using var home = Home();
        // With chunks of 2, the first load brings two of the three Jobs and the second load brings
        // the last one.
        home.Chunk = 2;

        await home.LoadMoreAsync();
        Assert.Equal(2, home.Jobs.Count);
        await home.LoadMoreAsync();
        Assert.Equal(3, home.Jobs.Count);
    }

    [Fact]
    public Task TheListLoadsMoreJobsAsItScrollsToItsEnd() => Ui(async () =>
    {
        // Eighty Jobs are added, and list mode is set before the page is created so the view opens
        // as a list.
        await _queue.EnqueueAsync(Enumerable.Range(1, 80).Select(number => File($"page{number:00}.pdf")), JobPriority.User);
        _settings.QueueViewMode = QueueViewMode.List;
        using var home = Home();
        var view = new HomeView { DataContext = home };
        var window = new Window { Width = 800, Height = 500, Content = view };
        window.Show();
        await Until(() => home.Jobs.Count > 0);
        Layout(window);
        var loaded = home.Jobs.Count;
        // Fewer than 80 rows at first shows that the list loaded only part of the queue.
        Assert.InRange(loaded, 1, 79);

        var scroll = view.GetVisualDescendants().OfType<ListBox>().Single().Scroll as ScrollViewer;
        // Scrolls to the bottom of the list's content.
        scroll!.Offset = new Vector(0, scroll.Extent.Height);
        await Until(() =>
        {
            // Layout runs inside the poll, so the new offset is applied and can trigger the next
            // load.
            Layout(window);
            return home.Jobs.Count > loaded;
        });
        window.Close();
    });

    [Fact]
    public Task UpgradeAsksWhichLicenceAndOpensItsCheckout() => Ui(async () =>
    {
        // Records which tier's checkout is opened.
        var upsell = new Upsell();
        using var home = Home(upsell);
        var window = new Window { Content = new HomeView { DataContext = home } };
        window.Show();
        Layout(window);
        // The default licence shows the upgrade prompt.
        Assert.True(home.ShowsUpgrade);

        Run(home.UpgradeCommand);
        await Until(() => window.OwnedWindows.OfType<ProUpsellDialog>().Any());
        var prompt = window.OwnedWindows.OfType<ProUpsellDialog>().Single();
        Layout(prompt);
        // Finds the Personal button by its Tag and raises Click directly, without pointer input.
        prompt.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Tag, ProUpsellAction.BuyPersonal))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        await Until(() => upsell.Tiers.Count == 1);
        // Choosing Personal opens the Personal checkout exactly once.
        Assert.Equal(LicenseTier.Personal, upsell.Tiers[0]);
        window.Close();
    });

    [Fact]
    public Task DroppedFilesAreQueued() => Ui(async () =>
    {
        using var home = Home();
        var window = new Window { Width = 800, Height = 600, Content = new HomeView { DataContext = home } };
        window.Show();
        Layout(window);
        var data = new DataTransfer();
        // The text file is expected to be refused, so only dropped.pdf becomes a Job.
        foreach (var path in new[] { File("dropped.pdf"), File("notes.txt") })
            data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(path))!));

        // DragEnter then Drop, both at the centre of the 800 by 600 window.
        window.DragDrop(new Point(400, 300), RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
        window.DragDrop(new Point(400, 300), RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);

        await Until(() => home.Jobs.Count == 1);
        Assert.Equal("dropped.pdf", home.Jobs[0].FileName);
        window.Close();
    });

    [Fact]
    public Task TheQueueShowsThreeJobsAsCardsAndAsRowsAndItsKeysSelectAndResize() => Ui(async () =>
    {
        using var home = Home();
        await home.AddFilesAsync([File("a.pdf"), File("b.pdf"), File("c.pdf")]);
        var view = new HomeView { DataContext = home };
        var window = new Window { Width = 1000, Height = 700, Content = view };
        window.Show();
        await Until(() => home.Jobs.Count == 3);
        Layout(window);

        var cards = view.GetVisualDescendants().OfType<Button>().Where(button => button.Classes.Contains("jobCard")).ToList();
        Assert.Equal(3, cards.Count);
        // The cards must appear in the same order as the page's Jobs.
        Assert.Equal(home.Jobs.Select(row => row.FileName), cards.Select(card => ((JobViewModel)card.DataContext!).FileName));

        cards[0].Focus();
        // Space toggles the focused card's selection.
        window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        Assert.True(home.Jobs[0].IsSelected);
        // Shift+Right extends the selection to the next card.
        window.KeyPress(Key.Right, RawInputModifiers.Shift, PhysicalKey.ArrowRight, null);
        Layout(window);
        Assert.Equal([true, true, false], home.Jobs.Select(row => row.IsSelected));
        // Ctrl+A selects every row, and Escape clears the selection.
        window.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        Assert.All(home.Jobs, row => Assert.True(row.IsSelected));
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(home.HasSelection);

        // Ctrl-click toggles only the third card, since the selection was just cleared.
        Click(cards[2], RawInputModifiers.Control);
        Assert.Equal([false, false, true], home.Jobs.Select(row => row.IsSelected));
        // Shift-click selects the range from the third card back to the first.
        Click(cards[0], RawInputModifiers.Shift);
        Assert.All(home.Jobs, row => Assert.True(row.IsSelected));
        // Ctrl-click deselects the middle card and leaves the other two selected.
        Click(cards[1], RawInputModifiers.Control);
        Assert.Equal([true, false, true], home.Jobs.Select(row => row.IsSelected));
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);

        void Click(Control card, RawInputModifiers modifiers)
        {
            // Clicks half-way across and a quarter of the way down the card, converted to window
            // coordinates.
            var centre = card.TranslatePoint(new Point(card.Bounds.Width / 2, card.Bounds.Height / 4), window)!.Value;
            window.MouseDown(centre, MouseButton.Left, modifiers);
            window.MouseUp(centre, MouseButton.Left, modifiers);
            Layout(window);
        }

        // Ctrl+Minus narrows the cards by 20 from the default.
        window.KeyPress(Key.OemMinus, RawInputModifiers.Control, PhysicalKey.Minus, "-");
        Assert.Equal(CardWidth.Default - 20, home.CardWidth);
        // Ctrl with a wheel delta of 2 goes from Default − 20 to Default + 20, that is 20 per
        // notch.
        window.MouseWheel(new Point(300, 300), new Vector(0, 2), RawInputModifiers.Control);
        Assert.Equal(CardWidth.Default + 20, home.CardWidth);
        // Ctrl+0 restores the default width.
        window.KeyPress(Key.D0, RawInputModifiers.Control, PhysicalKey.Digit0, "0");
        Assert.Equal(CardWidth.Default, home.CardWidth);

        // Key 2 switches to the list and saves that mode in the settings.
        window.KeyPress(Key.D2, RawInputModifiers.None, PhysicalKey.Digit2, "2");
        Layout(window);
        Assert.False(home.IsCardsView);
        Assert.Equal(QueueViewMode.List, _settings.QueueViewMode);
        var rows = view.GetVisualDescendants().OfType<ListBoxItem>().ToList();
        Assert.Equal(3, rows.Count);
        Assert.Contains(rows[0].GetVisualDescendants().OfType<TextBlock>(), text => text.Text == home.Jobs[0].FileName);

        // The page's own picker handler is overridden by one that picks a file.
        home.OpenFiles.RegisterHandler(context => context.SetOutput([File("d.pdf")]));
        // F1 runs the add-files action through the overriding picker handler.
        window.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null);
        await Until(() => home.Jobs.Count == 4);

        window.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        // Ctrl+A then Delete removes all four Jobs, none of which has started.
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        await Until(() => home.Jobs.Count == 0);
        window.Close();
    });

    [Fact]
    public Task TheUpsellPromptOffersOnlyTheTierThatUnlocksTheToolAndReturnsTheChoice() => Ui(async () =>
    {
        var owner = new Window();
        owner.Show();
        // The hot-folders feature is expected to offer only the Business tier.
        var dialog = new ProUpsellDialog(GatedFeature.HotFolders, Localization.LocalizationService.Current);
        // ShowDialog resolves with the action whose button was clicked.
        var shown = dialog.ShowDialog<ProUpsellAction>(owner);
        Layout(dialog);

        var buttons = dialog.GetVisualDescendants().OfType<Button>().Where(button => button.Tag is ProUpsellAction).ToList();
        Assert.DoesNotContain(buttons, button => (ProUpsellAction)button.Tag! == ProUpsellAction.BuyPersonal);
        buttons.Single(button => (ProUpsellAction)button.Tag! == ProUpsellAction.BuyBusiness)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        Assert.Equal(ProUpsellAction.BuyBusiness, await shown);
        owner.Close();
    });

    [Fact]
    public Task AToastShowsItsBuyActionAndRunsIt() => Ui(async () =>
    {
        var window = new Window { Width = 800, Height = 600 };
        window.Show();
        // Attached to the window, toasts appear in its visual tree.
        var toasts = new AvaloniaToastService(Localization.LocalizationService.Current, new MessageBus());
        toasts.Attach(window);
        var bought = false;

        // No duration is set; the Buy button is then expected to disappear only after it is
        // clicked.
        toasts.Show(new ToastRequest
        {
            Title = "Watermarked",
            Message = "Buy to remove the watermark",
            Duration = null,
            Actions = [new ToastAction("Buy", () => bought = true)],
        });
        await Until(() => Buttons(window).Any(button => Equals(button.Content, "Buy")));

        Buttons(window).Single(button => Equals(button.Content, "Buy"))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.True(bought);
        await Until(() => !Buttons(window).Any(button => Equals(button.Content, "Buy")));
        window.Close();

        // Lays the window out first, so a newly shown toast's buttons are found.
        static IEnumerable<Button> Buttons(Window window)
        {
            Layout(window);
            return window.GetVisualDescendants().OfType<Button>();
        }
    });

    [Fact]
    public Task AboutOpensFromTheMenuWithTheShippedComponentsAndItsNoticesBesideTheBinaries() => Ui(async () =>
    {
        var (window, main) = Main(new LicenseService());

        var about = await OpenedAsync<AboutDialog>(window, main.AboutCommand);
        // The About dialog must list attributions, and the notices file must exist at the path it
        // names.
        Assert.Contains(about.Attributions, attribution => attribution.Name == "ONNX Runtime" && attribution.License == "MIT");
        Assert.True(System.IO.File.Exists(AboutDialog.NoticesPath));
        Assert.Contains("RapidOcrNet", System.IO.File.ReadAllText(AboutDialog.NoticesPath));

        about.Close();
        // Closing About leaves the main window open.
        await Until(() => window.OwnedWindows.Count == 0);
        Assert.True(window.IsVisible);
        window.Close();
    });

    [Fact]
    public Task TheShortcutsOpenFromTheMenuGroupingEveryQueueAndDocumentAction() => Ui(async () =>
    {
        var (window, main) = Main(new LicenseService());

        var shortcuts = await OpenedAsync<KeyboardShortcutsDialog>(window, main.KeyboardShortcutsCommand);
        // There are four groups; in the queue group, N queue actions give N + 4 rows.
        Assert.Equal(4, shortcuts.Groups.Count);
        // The queue group has the search keys, one row per queue action and the wheel and click rows.
        Assert.Equal(Enum.GetValues<QueueAction>().Length + 4, shortcuts.Groups[0].Items.Count);
        // The document group has exactly one row per detail action.
        Assert.Equal(Enum.GetValues<DetailAction>().Length, shortcuts.Groups[1].Items.Count);
        Assert.Contains(shortcuts.Groups[0].Items, item => item.Gesture == "Ctrl+K");

        shortcuts.Close();
        await Until(() => window.OwnedWindows.Count == 0);
        window.Close();
    });

    [Fact]
    public Task ATrialThatStartsIsWelcomedOnce() => Ui(async () =>
    {
        // A trial that has a licence id and ends in fourteen days.
        var trial = LicenseState.Personal with { TrialExpiresAt = DateTimeOffset.UtcNow.AddDays(14), TrialLicenseId = "trial" };
        var (window, main) = Main(new LicenseService(trial));

        // The welcome dialog's Task completes only after the dialog closes.
        var ready = main.OnUiReadyAsync();
        await Until(() => window.OwnedWindows.OfType<DialogWindow>().Any());
        var welcome = window.OwnedWindows.OfType<DialogWindow>().Single();
        Assert.Equal(Localization.LocalizationService.Current.GetString("Trial.Welcome.Title"), welcome.Heading);
        Assert.NotEqual("Trial.Welcome.Message", welcome.Message);

        welcome.Close(true);
        await ready;
        // Closing the welcome saves the flag, so the second call below shows nothing.
        Assert.True(_settings.HasShownTrialWelcome);
        await main.OnUiReadyAsync();
        Assert.Empty(window.OwnedWindows);
        window.Close();
    });

    /// <summary>The main window over these tests' settings and a licence.</summary>
    private (MainWindow Window, MainViewModel Main) Main(ILicenseService licenses)
    {
        // Each call builds a new main view model and window over the same settings.
        var main = new MainViewModel(_settings, licenses);
        var window = new MainWindow { Width = 1000, Height = 700, DataContext = main };
        window.Show();
        return (window, main);
    }

    /// <summary>Runs a menu command and waits for the window it opens over the main window.</summary>
    private static async Task<TWindow> OpenedAsync<TWindow>(Window owner, ICommand command) where TWindow : Window
    {
        // Runs the command, then waits for the owned window of the requested type.
        command.Execute(null);
        await Until(() => owner.OwnedWindows.OfType<TWindow>().Any());
        return owner.OwnedWindows.OfType<TWindow>().Single();
    }

    /// <summary>
    /// The null arguments leave out the optional services these tests do not need; Inline runs UI
    /// work on the caller's thread.
    /// </summary>
    private HomeViewModel Home(IProUpsellService? upsell = null) =>
        new(_queue, null, null, null, _settings, upsell, Inline, new MessageBus(), licenses: new LicenseService());

    /// <summary>A page with its first (empty) chunk loaded, as the view loads it, so new Jobs join it.</summary>
    private async Task<HomeViewModel> HomeAsync()
    {
        var home = Home();
        // Loading the first chunk first lets Jobs added later join the page.
        await home.LoadMoreAsync();
        return home;
    }

    private static Task Inline(Action action)
    {
        // Runs the work at once and reports it as already finished.
        action();
        return Task.CompletedTask;
    }

    private string File(string name)
    {
        var path = Path.Combine(_folder, name);
        // A single zero byte is enough for Jobs that are never processed.
        System.IO.File.WriteAllBytes(path, [0]);
        return path;
    }

    /// <summary>A copy of the queue tests' one-page PDF that carries its own text.</summary>
    private string Text(string name, [CallerFilePath] string source = "")
    {
        var path = Path.Combine(_folder, name);
        // CallerFilePath gives this source file's path at compile time, so QueueData is looked up
        // beside the test source.
        System.IO.File.Copy(Path.Combine(Path.GetDirectoryName(source)!, "QueueData", "text.pdf"), path);
        return path;
    }

    private static void Run<TParam>(ReactiveCommand<TParam, RxVoid> command, TParam parameter = default!) =>
        ((ICommand)command).Execute(parameter);

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms and fails after about 5 s, that is 250 polls; on the UI thread it also
        // runs pending dispatcher jobs.
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 5000, "The condition did not come true in time.");
            if (Dispatcher.UIThread.CheckAccess())
                Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    private static void Layout(TopLevel topLevel)
    {
        // Two rounds of jobs and layout, so work queued by the first layout is laid out as well.
        Dispatcher.UIThread.RunJobs();
        topLevel.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        topLevel.UpdateLayout();
    }

    /// <summary>
    /// Static, because the headless session is shared by the whole assembly.
    /// </summary>
    private static bool _textsPublished;

    /// <summary>Runs a test on the headless UI thread, until its last await.</summary>
    private static Task<bool> Ui(Func<Task> test) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(HomeTests).Assembly).Dispatch(async () =>
        {
            // No localization service is registered here, so the texts are published, once, by one
            // of its own.
            if (!_textsPublished)
            {
                // Publishes the texts into the application's resources.
                new Localization.LocalizationService().RefreshApplicationResources();
                _textsPublished = true;
            }

            await test();
            // The result exists only because Dispatch needs a return value.
            return true;
        }, CancellationToken.None);

    /// <summary>
    /// Records each checkout tier requested; ShowAsync does nothing.
    /// </summary>
    internal sealed class Upsell : IProUpsellService
    {
        public List<LicenseTier> Tiers { get; } = [];

        public Task ShowAsync(GatedFeature feature) => Task.CompletedTask;

        public Task OpenCheckoutAsync(LicenseTier tier = LicenseTier.Personal)
        {
            Tiers.Add(tier);
            return Task.CompletedTask;
        }
    }
}

/// <summary>
/// The queue page's commands that need finished documents: the queue runs with the program's own
/// recognition, as the queue tests run it, over a scratch database.
/// </summary>
[Collection("Queue")]
public sealed class HomeFinishedTests : IDisposable
{
    private readonly QueueProgram _program;
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("home-finished-");
    private readonly ProcessingQueue _queue;
    /// <summary>
    /// Records the paths passed to RevealAsync.
    /// </summary>
    private readonly Launcher _launcher = new();
    /// <summary>
    /// The lock that the UI delegate in FinishedAsync takes around each action.
    /// </summary>
    private readonly object _ui = new();
    private readonly RecordingToasts _toasts = new();
    /// <summary>
    /// Records the checkout tiers opened from the watermark notice.
    /// </summary>
    private readonly HomeTests.Upsell _upsell = new();

    public HomeFinishedTests(QueueProgram program)
    {
        _program = program;
        // The fixture builds a queue over a database inside this test's folder.
        _queue = program.NewQueue(_folder);
    }

    public void Dispose()
    {
        _queue.Dispose();
        // Releases pooled SQLite connections so the folder can be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _folder.Delete(recursive: true);
    }

    [Fact]
    public async Task RotateAllTurnsEveryPageOfTheSelectedDocument()
    {
        using var home = await FinishedAsync("page.png");
        var row = home.Jobs[0];

        home.Toggle(row);
        // A selected finished Job can be rotated.
        Assert.True(home.CanRotateAll);
        Run(home.RotateAllCommand);

        // Every output page must reach rotation 1; while the pages are still null, the check keeps
        // polling.
        await Until(async () => (await _queue.GetOutputPagesAsync(row.Job!.Id))?.All(page => page.Rotation == 1) == true);
    }

    [Fact]
    public async Task SplitAsksAfterWhichPageAndFilesTwoDocuments()
    {
        using var home = await FinishedAsync("page.png", "page2.png");
        home.SelectAll();
        // Combines the two finished pages into one Job and waits for it to be Done.
        Run(home.CombineCommand);
        await Until(() => Task.FromResult(home.Jobs.Count == 1 && home.Jobs[0].Job!.State == JobState.Done));
        (string File, int Pages)? asked = null;
        home.ChooseSplitPage.RegisterHandler(context =>
        {
            // Keeps the file and the page count the dialog is asked with.
            asked = context.Input;
            // The second part starts at page 2, the first the dialog offers.
            context.SetOutput(2);
        });

        home.Toggle(home.Jobs[0]);
        Assert.True(home.CanSplit);
        Run(home.SplitCommand);

        await Until(() => Task.FromResult(home.Jobs.Count == 2));
        // The dialog is asked about a two-page document.
        Assert.Equal(2, asked?.Pages);
        // Each part has a single page; PageCount is used when OutputPageCount is null.
        Assert.All(home.Jobs, part => Assert.Equal(1, part.Job!.OutputPageCount ?? part.Job.PageCount));
    }

    [Fact]
    public async Task RevealShowsTheOutputFile()
    {
        using var home = await FinishedAsync("page.png");
        var row = home.Jobs[0];
        // A finished Job with output can reveal it.
        Assert.True(row.CanReveal);

        Run(home.RevealOutputCommand, row);

        await Until(() => Task.FromResult(_launcher.Revealed.Count == 1));
        // The path revealed is the Job's output file.
        Assert.Equal(row.Job!.OutputPath, _launcher.Revealed[0]);
    }

    [Fact]
    public async Task ShrinkToFitRewritesAnOversizeOutputSmaller()
    {
        using var home = await FinishedAsync("page.png");
        var row = home.Jobs[0];
        var before = row.Job!.OutputLength;
        // The fixture's preferences are shared, so the old limit is restored in finally.
        var limit = _program.Preferences.FilingSizeLimitMb;
        // Under a limit of 0 MB every output is too large, and the shrink goes down every rung.
        _program.Preferences.FilingSizeLimitMb = 0;
        try
        {
            // Recomputes the row's texts under the new limit.
            row.RefreshTexts();
            Assert.True(row.CanShrinkToFit);
            Assert.NotNull(row.OversizeText);

            Run(home.ShrinkToFitCommand, row);

            // Waits until the shrink has recorded at least one size.
            await Until(() => Task.FromResult(home.Jobs[0].Job!.ShrinkSizes is { Count: > 0 }));
            Assert.True(home.Jobs[0].Job!.OutputLength < before);
        }
        finally
        {
            _program.Preferences.FilingSizeLimitMb = limit;
        }
    }

    [Fact]
    public async Task AWatermarkedOutputIsToldOnceWithABuyAction()
    {
        // Clears the flag so this finish triggers the notice.
        _program.Preferences.HasShownWatermarkNotice = false;
        using var home = await FinishedAsync("page.png");

        // Exactly one toast is shown, and the flag is then saved.
        var notice = Assert.Single(_toasts.Shown);
        Assert.True(_program.Preferences.HasShownWatermarkNotice);
        var buy = Assert.Single(notice.Actions);
        // Running the Buy action opens the Personal checkout.
        buy.Execute();
        await Until(() => Task.FromResult(_upsell.Tiers.Count == 1));
        Assert.Equal(LicenseTier.Personal, _upsell.Tiers[0]);
    }

    /// <summary>A page that finished processing, shown on a page of its own.</summary>
    private async Task<HomeViewModel> FinishedAsync(params string[] names)
    {
        // Uses the fixture's preferences with recording toasts, launcher and upsell.
        var home = new HomeViewModel(_queue, null, _toasts, _launcher, _program.Preferences, _upsell,
            action =>
            {
                // Queue events arrive on the queue's threads; one at a time stands in for the UI thread.
                lock (_ui)
                    action();
                return Task.CompletedTask;
            }, new MessageBus());
        // Loads the empty first chunk, so the added Jobs join the page.
        await home.LoadMoreAsync();
        var paths = names.Select(name =>
        {
            var path = Path.Combine(_folder.FullName, name);
            // Every name is a copy of the same sample image.
            System.IO.File.Copy(Data("page.png"), path);
            return path;
        }).ToList();
        await home.AddFilesAsync(paths);
        // The queue starts only after the files are added.
        _queue.Start();
        // Waits until every Job is Done.
        await Until(() => Task.FromResult(home.Jobs.Count == names.Length && home.Jobs.All(row => row.Job!.State == JobState.Done)));
        return home;
    }

    private static string Data(string name, [CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "QueueData", name);

    private static void Run<TParam>(ReactiveCommand<TParam, RxVoid> command, TParam parameter = default!) =>
        ((ICommand)command).Execute(parameter);

    private static async Task Until(Func<Task<bool>> condition)
    {
        var waited = Stopwatch.StartNew();
        while (!await condition())
        {
            // Allows up to two minutes and polls every 50 ms, because real recognition runs.
            Assert.True(waited.Elapsed < TimeSpan.FromMinutes(2), "The condition did not come true in time.");
            await Task.Delay(50);
        }
    }

    private sealed class Launcher : IFileLauncher
    {
        public List<string> Revealed { get; } = [];

        /// <summary>
        /// Opening files and links reports failure, and only reveals are recorded.
        /// </summary>
        public Task<bool> OpenAsync(string file) => Task.FromResult(false);

        public Task<bool> RevealAsync(string file)
        {
            Revealed.Add(file);
            return Task.FromResult(true);
        }

        public Task<bool> OpenUriAsync(Uri uri) => Task.FromResult(false);
    }
}
