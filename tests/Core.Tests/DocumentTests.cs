using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Core.Data;
using Core.Queue;
using Core.Services.Export;
using Core.Services.Notifications;
using Core.Services.Recognition;
using Core.ViewModels;
using Core.Views;
using ReactiveUI;
using ReactiveUI.Primitives;
using SkiaSharp;
using Xunit;

namespace Core.Tests;

/// <summary>
/// The document page and Check as a user works them, over a two-page document the real queue has
/// recognized: page 1 is the queue tests' invoice page, page 2 a line with an IBAN whose check
/// digits are wrong, so Check has a word to show. The view models run on the headless UI thread,
/// as the program runs them.
/// </summary>
[Collection("Queue")]
public sealed class DocumentTests : IDisposable
{
    private static readonly TimeSpan Patience = TimeSpan.FromMinutes(3);

    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("document-");
    private readonly ProcessingQueue _queue;
    private readonly RecordingToasts _toasts = new();

    public DocumentTests(QueueProgram program)
    {
        _queue = program.NewQueue(_folder);
    }

    public void Dispose()
    {
        _queue.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _folder.Delete(recursive: true);
    }

    [Fact]
    public Task AnEditedWordIsStoredAndTheOutputRewritten() => Ui(async () =>
    {
        var job = await RecognizedAsync();
        using var detail = await DetailAsync(job);

        detail.EditedWord = 0;
        Assert.True(detail.IsEditing);
        Assert.Equal("Invoice", detail.EditText);
        detail.EditText = "Receipt";
        Run(detail.SaveWordCommand);

        await Until(() => !detail.IsEditing && detail.PageText.StartsWith("Receipt"));
        var stored = await _queue.GetDocumentPagesAsync(job);
        Assert.Equal("Receipt", Words(stored[0])[0]);
        await Until(() => TextOf(job.OutputPath!).Contains("Receipt"));

        // Undo puts the recognized word back, and Redo the edit.
        Run(detail.UndoCommand);
        await Until(() => detail.PageText.StartsWith("Invoice"));
        Run(detail.RedoCommand);
        await Until(() => detail.PageText.StartsWith("Receipt"));
        Assert.Empty(_toasts.Errors);
    });

    [Fact]
    public Task FindStepsThroughTheMatchesAndReplaceAllChangesThem() => Ui(async () =>
    {
        var job = await RecognizedAsync();
        using var detail = await DetailAsync(job);

        // Find works on the page's text, which the image view does not show.
        Assert.False(((ICommand)detail.ShowFindCommand).CanExecute(true));
        Run(detail.ShowViewCommand, PageViewMode.Text);
        Run(detail.ShowFindCommand, true);
        Assert.True(detail.IsFindOpen && detail.IsReplaceOpen);
        detail.FindText = "invoice";
        Assert.Equal(2, detail.MatchCount);
        Assert.Equal(0, detail.CurrentMatch);
        Assert.NotNull(detail.Highlights);
        Run(detail.FindNextCommand);
        Assert.Equal(1, detail.CurrentMatch);
        Run(detail.FindNextCommand);
        Assert.Equal(0, detail.CurrentMatch);

        detail.ReplaceText = "bill";
        Run(detail.ReplaceAllCommand);

        await Until(() => detail.PageText.Contains("bill") && detail.MatchCount == 0);
        var words = Words((await _queue.GetDocumentPagesAsync(job))[0]);
        Assert.Equal(["bill", "bill"], words.Where(word => word.StartsWith("bill")));
        Run(detail.CloseFindCommand);
        Assert.Null(detail.Highlights);
    });

    [Fact]
    public Task PagesTurnGoAndComeBackWithUndo() => Ui(async () =>
    {
        var job = await RecognizedAsync();
        using var detail = await DetailAsync(job);

        Run(detail.RotateRightCommand);
        await Until(() => detail.Pages[0].Page is { Rotation: not 0 } && detail.CanUndoPages);
        Assert.NotEqual(0, (await _queue.GetOutputPagesAsync(job.Id))![0].Rotation);

        Run(detail.NextPageCommand);
        Assert.Equal(2, detail.SelectedPage!.Number);
        Run(detail.DeletePageCommand);
        await Until(() => detail.Pages.Count == 1 && detail.CanUndoPages);
        Assert.False(detail.CanDeletePage);

        Run(detail.UndoPagesCommand);
        await Until(() => detail.Pages.Count == 2 && !detail.CanUndoPages);
        using (DocumentPages output = DocumentPages.Open((await JobAsync(job.Id)).OutputPath!))
        {
            Assert.Equal(2, output.Count);
        }

        // The second page moved up becomes the first, and stays the one shown.
        Run(detail.NextPageCommand);
        Run(detail.MovePageUpCommand);
        await Until(() => detail.Pages[0].Number == 2 && detail.Pages[1].Number == 1);
        Assert.Equal(2, detail.SelectedPage!.Number);
        Assert.Empty(_toasts.Errors);
    });

    [Fact]
    public Task SplitHereMakesTheRestADocumentOfItsOwn() => Ui(async () =>
    {
        var job = await RecognizedAsync();
        using var detail = await DetailAsync(job);
        Assert.False(detail.CanSplitHere);

        Run(detail.NextPageCommand);
        Run(detail.SplitHereCommand);

        await Until(() => _toasts.Shown.Any(toast => toast.Severity == ToastSeverity.Success));
        var jobs = await _queue.GetJobsAsync(0, 10);
        Assert.Equal(2, jobs.Count);
        Assert.All(jobs.Where(other => other.OutputPath is not null), other =>
        {
            using DocumentPages pages = DocumentPages.Open(other.OutputPath!);
            Assert.Equal(1, pages.Count);
        });
    });

    [Fact]
    public Task CheckDecidesForThePlacesLeftInAndUndoes() => Ui(async () =>
    {
        var job = await RecognizedAsync();
        Assert.True(job.NeedsReview);
        using var check = new CheckViewModel(job, _queue, _toasts);
        await check.Started;
        var group = Assert.IsType<CheckGroup>(check.Current);
        Assert.True(check.ChecksumFails);
        var other = Assert.Single(check.Others);
        other.IsIncluded = false;

        check.EditText = "DE89";
        Run(check.DecideCommand, check.EditText);
        await Until(() => check.CanUndo);
        var stored = await _queue.GetDocumentPagesAsync(job);
        Assert.Equal("DE89", WordOf(stored, group.Members[0].Key));
        Assert.Equal(group.Text, WordOf(stored, other.Member.Key));
        // The place left out comes next, on its own.
        Assert.Equal([other.Member], check.Current!.Members);

        Run(check.UndoCommand);
        await Until(() => !check.CanUndo && check.CanDecide);
        Assert.Same(group, check.Current);
        Assert.False(Assert.Single(check.Others).IsIncluded);
        Assert.Equal(group.Text, WordOf(await _queue.GetDocumentPagesAsync(job), group.Members[0].Key));
        Run(check.SkipCommand);
        await Until(() => check.Index == 1);
        Assert.Empty(_toasts.Errors);
    });

    [Fact]
    public Task CheckAnswersItsKeysAndBackLeavesIt() => Ui(async () =>
    {
        var job = await RecognizedAsync();
        var check = new CheckViewModel(job, _queue, _toasts);
        var (navigation, window, shown) = await ShowAsync(check, new CheckView());
        await check.Started;
        Layout(window);

        // Space switches the other places off, Tab skips, typing and Enter decide.
        window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        Assert.False(check.Others[0].IsIncluded);
        window.KeyPress(Key.Tab, RawInputModifiers.None, PhysicalKey.Tab, null);
        await Until(() => check.Index == 1 && check.CanDecide);
        Layout(window);
        // Typed a key at a time, as a reader types: each key adds to the box rather than replacing it.
        foreach (char key in "9999")
        {
            window.KeyTextInput(key.ToString());
            Layout(window);
        }
        await Until(() => check.EditText == "9999");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await Until(() => check.Index == 2 && check.CanUndo);

        // Enter decides the rest, and on the finished page, which has no word box, leaves.
        while (!check.IsFinished)
        {
            var index = check.Index;
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await Until(() => check.Index > index && (check.CanDecide || check.IsFinished));
            Layout(window);
        }
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await shown.WaitAsync(Patience);
        Assert.IsNotType<CheckView>(navigation.NavigationStack[^1]);
        window.Close();

        // Escape leaves while a word is still open (the skipped one).
        var reopened = new CheckViewModel(job, _queue, _toasts);
        var (_, again, left) = await ShowAsync(reopened, new CheckView());
        await reopened.Started;
        Layout(again);
        Assert.False(reopened.IsFinished);
        again.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await left.WaitAsync(Patience);
        again.Close();
    });

    [Fact]
    public Task ThePageAnswersItsKeysAndBackLeavesIt() => Ui(async () =>
    {
        var job = await RecognizedAsync();
        var detail = new DocumentDetailViewModel(job, _queue, toasts: _toasts);
        var (navigation, window, shown) = await ShowAsync(detail, new DocumentDetailView());
        var home = navigation.NavigationStack[0];
        await Until(() => detail.ShownPage is not null);
        Layout(window);

        // Enter on a cleared word box saves nothing and leaves the box the keys; Escape then closes it.
        detail.EditedWord = 0;
        Layout(window);
        window.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Layout(window);
        Assert.True(detail.IsEditing);
        Assert.IsType<TextBox>(window.FocusManager!.GetFocusedElement());
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(detail.IsEditing);

        window.KeyPress(Key.D2, RawInputModifiers.None, PhysicalKey.Digit2, "2");
        Assert.Equal(PageViewMode.Text, detail.ViewMode);
        window.KeyPress(Key.D3, RawInputModifiers.None, PhysicalKey.Digit3, "3");
        Assert.Equal(PageViewMode.Both, detail.ViewMode);
        window.KeyPress(Key.OemPlus, RawInputModifiers.Control, PhysicalKey.Equal, "+");
        Assert.Equal(1.25, detail.Zoom);
        window.KeyPress(Key.PageDown, RawInputModifiers.Control, PhysicalKey.PageDown, null);
        Assert.Equal(2, detail.SelectedPage!.Number);
        // With nothing selected, the shown page's text is copied.
        window.KeyPress(Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");
        Assert.Equal(detail.PageText, await window.Clipboard!.TryGetTextAsync());
        window.KeyPress(Key.F, RawInputModifiers.Control, PhysicalKey.F, "f");
        Assert.True(detail.IsFindOpen);
        Layout(window);
        window.KeyTextInput("days");
        await Until(() => detail.FindText == "days");

        // Escape closes Find first, then leaves the page, which lets its view model go.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(detail.IsFindOpen);
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await shown.WaitAsync(Patience);
        Assert.Same(home, navigation.NavigationStack[^1]);
        Assert.True(detail.Stopped.IsCompleted || await Task.WhenAny(detail.Stopped, Task.Delay(5000)) == detail.Stopped);
        window.Close();
    });

    /// <summary>
    /// A window whose navigation shows <paramref name="page"/> for <paramref name="viewModel"/> on top
    /// of a root page, as the home page shows its pages; the task ends when the page is left.
    /// </summary>
    private static async Task<(NavigationPage Navigation, Window Window, Task Shown)> ShowAsync<TViewModel>(
        TViewModel viewModel, Page page)
    {
        var navigation = new NavigationPage();
        var window = new Window { Width = 1100, Height = 800, Content = navigation };
        window.Show();
        await navigation.PushAsync(new ContentPage());
        var interaction = new Interaction<TViewModel, RxVoid>();
        interaction.RegisterHandler(context => PageNavigation.PushAsync(context, navigation, page));
        Task shown = interaction.Handle(viewModel);
        // Until its push has ended too, since the navigation ignores a Back while it is still moving.
        await Until(() => navigation.NavigationStack.LastOrDefault() == page && !navigation.IsNavigating);
        return (navigation, window, shown);
    }

    private static string WordOf(IReadOnlyList<DocumentPage> pages, DocumentWord word) =>
        Words(pages.Single(page => page.Number == word.Page))[word.Ordinal];

    /// <summary>The two-page document, queued and recognized.</summary>
    private async Task<Job> RecognizedAsync()
    {
        string path = Path.Combine(_folder.FullName, "letter.pdf");
        using (SKBitmap invoice = SKBitmap.Decode(Data("page.png")))
        using (SKBitmap iban = Lines(invoice.Width, invoice.Height, "Pay to DE12 3456 7890 1234 5678 90", "Paid by DE12 3456 7890 1234 5678 90"))
        using (SKFileWStream stream = new(path))
        using (SKDocument document = SKDocument.CreatePdf(stream))
        {
            foreach (var page in new[] { invoice, iban })
            {
                // Drawn as images, so the PDF has no text of its own and is recognized.
                SKCanvas canvas = document.BeginPage(page.Width * 72f / 150, page.Height * 72f / 150);
                canvas.Scale(72f / 150);
                canvas.DrawBitmap(page, 0, 0);
                document.EndPage();
            }
        }

        Job queued = Assert.Single(await _queue.EnqueueAsync([path], JobPriority.User));
        _queue.Start();
        Stopwatch waited = Stopwatch.StartNew();
        while (true)
        {
            Job job = await JobAsync(queued.Id);
            if (job.IsFinished)
            {
                Assert.Equal(JobState.Done, job.State);
                // Read once more: the read that first finds the job done may have counted its
                // checks just before it was.
                return await JobAsync(queued.Id);
            }

            Assert.True(waited.Elapsed < Patience, $"{job.FileName} is still {job.State}");
            await Task.Delay(100);
        }
    }

    /// <summary>A page of black lines on white, in the size of the other.</summary>
    private static SKBitmap Lines(int width, int height, params string[] lines)
    {
        var bitmap = new SKBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        using var font = new SKFont(SKTypeface.Default, 44);
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        for (var line = 0; line < lines.Length; line++)
        {
            canvas.DrawText(lines[line], 84, 230 + line * 70, font, ink);
        }
        return bitmap;
    }

    /// <summary>The view model of the document's page, once it shows the first page.</summary>
    private async Task<DocumentDetailViewModel> DetailAsync(Job job)
    {
        var detail = new DocumentDetailViewModel(job, _queue, toasts: _toasts);
        await Until(() => detail.ShownPage is { Number: 1 } && detail.Pages.Count == 2);
        return detail;
    }

    private async Task<Job> JobAsync(long id) =>
        (await _queue.GetJobsAsync(0, 1000)).Single(job => job.Id == id);

    private static string[] Words(DocumentPage page) =>
        [.. page.Layout.TextLines().SelectMany(line => line.Words).Select(word => word.Text)];

    private static string TextOf(string pdf)
    {
        using DocumentPages document = DocumentPages.Open(pdf);
        return string.Join('\n', Enumerable.Range(0, document.Count).Select(index => JobText.Page(document.ReadTextLayer(index))));
    }

    private static string Data(string name, [CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "QueueData", name);

    private static void Run<TParam, TResult>(ReactiveCommand<TParam, TResult> command, TParam parameter = default!)
    {
        // A command that just ran is ready again once the UI thread has seen it end.
        for (int wait = 0; wait < 500 && !((ICommand)command).CanExecute(parameter); wait++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }

        Assert.True(((ICommand)command).CanExecute(parameter));
        ((ICommand)command).Execute(parameter);
    }

    private static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    private static async Task Until(Func<Task<bool>> condition)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (!await condition())
        {
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(60), "The condition did not come true in time.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    private static void Layout(TopLevel topLevel)
    {
        Dispatcher.UIThread.RunJobs();
        topLevel.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs a test on the headless UI thread, with the texts published as the program publishes them.</summary>
    private static Task Ui(Func<Task> test) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DocumentTests).Assembly).Dispatch(async () =>
        {
            new Localization.LocalizationService().RefreshApplicationResources();
            await test();
            return true;
        }, CancellationToken.None);
}
