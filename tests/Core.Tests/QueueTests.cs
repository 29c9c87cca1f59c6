/*
 * Runs the processing queue, the hot-folder watcher and the command-line conversion as the program
 * runs them. QueueProgram uses reflection to call the desktop Program's private registration
 * methods once, over a data folder given through APP_DATA_DIRECTORY, and then reads the
 * preferences, licence and recognition services from Splat's Locator. The "Queue" collection
 * shares that one instance between its test classes and runs them one at a time. For each test,
 * QueueTests makes a folder and a migrated database, builds a ProcessingQueue over them, enqueues
 * prepared files and polls GetJobsAsync until the job is finished. CommandLineConversionTests
 * instead starts the built program with dotnet in a process of its own and checks its exit code
 * and output streams.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Core.Data;
using Core.Platform;
using Core.Queue;
using Core.Services;
using Core.Services.Export;
using Core.Services.Licensing;
using Core.Services.Recognition;
using SkiaSharp;
using Splat;
using Xunit;
using ZXing;
using ZXing.QrCode;

namespace Core.Tests;

/// <summary>
/// The program's services, registered once for these tests the way <c>Program.Main</c> registers
/// them for a headless run, over a data folder of their own.
/// </summary>
public sealed class QueueProgram
{
    /// <summary>
    /// Built once for the whole collection, so every registered service, the preferences among
    /// them, is shared by all its tests.
    /// </summary>
    public QueueProgram()
    {
        // Keeps a data folder that is already set, such as one chosen outside the tests, and
        // otherwise makes a temporary one.
        DataFolder = Environment.GetEnvironmentVariable("APP_DATA_DIRECTORY") is { Length: > 0 } set
            ? set
            : Directory.CreateTempSubdirectory("queue-tests-").FullName;
        // Set before the program's methods run, so the services they register use this folder.
        Environment.SetEnvironmentVariable("APP_DATA_DIRECTORY", DataFolder);
        Type program = typeof(global::Platform.Desktop.Program);
        // The single argument passed to CreatePlatformServices is null.
        object?[] platform = [null];
        object registrar = program.GetMethod("CreatePlatformServices", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, platform)!;
        // The task is invoked with the registrar and two boolean arguments, and the IDisposable it
        // returns is kept as Lifetime.
        var registering = (Task<IDisposable>)program.GetMethod("RegisterServicesAsync", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [registrar, false, true])!;
        // A constructor cannot await, so it blocks until registration is complete.
        Lifetime = registering.GetAwaiter().GetResult();
        Preferences = Locator.Current.GetService<IUserPreferencesService>()!;
        Licenses = Locator.Current.GetService<ILicenseService>()!;
        Recognition = Locator.Current.GetService<RecognitionStarter>()!;
        // Waits until the licence service has published its first state, so licence checks in the
        // tests run after that point.
        Licenses.FirstStatePublished.GetAwaiter().GetResult();
    }

    public string DataFolder { get; }

    public IDisposable Lifetime { get; }

    public IUserPreferencesService Preferences { get; }

    public ILicenseService Licenses { get; }

    public RecognitionStarter Recognition { get; }

    /// <summary>
    /// The database of a test of its own under <paramref name="folder"/>, migrated, with the output
    /// settings back at their defaults.
    /// </summary>
    public SqliteConnectionFactory Database(DirectoryInfo folder)
    {
        // A previous test may have changed the shared preferences, so the output settings go back
        // to their defaults before each database is built.
        Preferences.OutputFolder = "";
        Preferences.OutputNamePattern = JobOutput.DefaultNamePattern;
        Preferences.AlsoWrite = [];
        Preferences.ReplaceOriginal = false;
        Preferences.DropBlankPages = false;
        Preferences.BlankSeparators = false;
        // Each test's database lives under its own folder, so jobs from one test never show up in
        // another.
        string database = Path.Combine(folder.FullName, "data", "app.db");
        TranscriptionDatabase.Initialize(database);
        return new SqliteConnectionFactory(database);
    }

    /// <summary>A queue built as the program builds it, over <see cref="Database"/>.</summary>
    public ProcessingQueue NewQueue(DirectoryInfo folder) =>
        new(Database(folder), Recognition.StartAsync, Preferences, Licenses);
}

/// <summary>
/// One QueueProgram instance for every class in this collection. Parallel runs are off, because
/// those classes change the same preferences.
/// </summary>
[CollectionDefinition("Queue", DisableParallelization = true)]
public sealed class QueueCollection : ICollectionFixture<QueueProgram>;

/// <summary>
/// The queue's jobs, each through a <see cref="ProcessingQueue"/> built as the program builds it,
/// over a real SQLite file in a folder of its own, with real recognition on the Free tier.
/// </summary>
[Collection("Queue")]
public sealed class QueueTests : IDisposable
{
    /// <summary>
    /// The longest a test waits for a job, a cancellation or a pause.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromMinutes(3);

    private readonly QueueProgram _program;
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("queue-");
    private readonly SqliteConnectionFactory _connections;
    private readonly ProcessingQueue _queue;

    public QueueTests(QueueProgram program)
    {
        _program = program;
        // Database resets the preferences as well as creating the database, so each test starts
        // from the defaults.
        _connections = program.Database(_folder);
        _queue = new ProcessingQueue(_connections, program.Recognition.StartAsync, program.Preferences, program.Licenses);
    }

    /// <summary>
    /// The queue is disposed first, then the connection pools are cleared, so nothing keeps files
    /// open in the folder when it is deleted.
    /// </summary>
    public void Dispose()
    {
        _queue.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _folder.Delete(recursive: true);
    }

    private static string Data(string name, [CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "QueueData", name);

    /// <summary>
    /// The optional name lets the same data file be copied twice, so that two separate jobs can be
    /// queued.
    /// </summary>
    private string Copy(string name, string? as_ = null)
    {
        string path = Path.Combine(_folder.FullName, as_ ?? name);
        File.Copy(Data(name), path);
        return path;
    }

    /// <summary>The test page as a grey scan page, for TIFFs of several pages.</summary>
    private static ScanPage TextPage()
    {
        using SKBitmap decoded = SKBitmap.Decode(Data("page.png"));
        using SKBitmap grey = decoded.Copy(SKColorType.Gray8);
        // The grey bitmap's rows may be padded past the width (RowBytes), so each row is copied on
        // its own into a tightly packed array of Width × Height bytes.
        byte[] pixels = new byte[grey.Width * grey.Height];
        for (int row = 0; row < grey.Height; row++)
        {
            grey.GetPixelSpan().Slice(row * grey.RowBytes, grey.Width).CopyTo(pixels.AsSpan(row * grey.Width));
        }

        return new ScanPage(ScanColour.Grey, grey.Width, grey.Height, 150, pixels);
    }

    /// <summary>A page carrying the separator sheet's code.</summary>
    private static ScanPage SeparatorPage()
    {
        // Width and height of 0 ask ZXing for the code at its own matrix size. Each module is then
        // drawn by hand below.
        var code = new QRCodeWriter().encode(SeparatorSheet.Payload, BarcodeFormat.QR_CODE, 0, 0);
        const int module = 12, width = 1240, height = 1754;
        byte[] pixels = Enumerable.Repeat((byte)255, width * height).ToArray();
        // Each module becomes a 12 × 12 black square, and the whole code is placed 300 pixels in
        // from the top and the left of a white page. A matrix wider than 78 modules would run past
        // the 1240-pixel width.
        for (int y = 0; y < code.Height * module; y++)
        for (int x = 0; x < code.Width * module; x++)
        {
            if (code[x / module, y / module])
            {
                pixels[(300 + y) * width + 300 + x] = 0;
            }
        }

        return new ScanPage(ScanColour.Grey, width, height, 150, pixels);
    }

    private async Task<string> TiffAsync(params ScanPage[] pages)
    {
        (string path, _, _) = await ScanFile.WriteAsync(_folder.FullName, pages.ToAsyncEnumerable(), null, DateTime.UtcNow,
            new Progress<int>(), CancellationToken.None);
        return path;
    }

    /// <summary>The test page drawn as an image into a PDF, which so has no text of its own.</summary>
    private string ImagePdf()
    {
        string path = Path.Combine(_folder.FullName, "scan.pdf");
        using SKBitmap page = SKBitmap.Decode(Data("page.png"));
        using (SKFileWStream stream = new(path))
        using (SKDocument document = SKDocument.CreatePdf(stream))
        {
            // A PDF page is measured in 72 points per inch, so at 150 pixels per inch a 1500-pixel
            // width gives 720 points. The canvas is scaled by the same factor, so the bitmap
            // exactly fills the page.
            SKCanvas canvas = document.BeginPage(page.Width * 72f / 150, page.Height * 72f / 150);
            canvas.Scale(72f / 150);
            canvas.DrawBitmap(page, 0, 0);
            document.EndPage();
        }

        return path;
    }

    private async Task<Job> QueueAsync(string path)
    {
        // One path is expected to give exactly one job.
        IReadOnlyList<Job> jobs = await _queue.EnqueueAsync([path], JobPriority.User);
        return Assert.Single(jobs);
    }

    /// <summary>
    /// Reads up to 1000 jobs and picks the one with this id. Single throws if it is gone.
    /// </summary>
    private async Task<Job> JobAsync(long id) =>
        (await _queue.GetJobsAsync(0, 1000)).Single(job => job.Id == id);

    private async Task<Job> FinishedAsync(long id)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (true)
        {
            Job job = await JobAsync(id);
            if (job.IsFinished)
            {
                return job;
            }

            // The failure message names the file and its state, to show where a job stopped.
            Assert.True(waited.Elapsed < Patience, $"{job.FileName} is still {job.State}");
            await Task.Delay(100);
        }
    }

    private static string TextOf(string pdf)
    {
        using DocumentPages document = DocumentPages.Open(pdf);
        // Joins the text layer of every page, one page per line, so that a single Contains covers
        // the whole document.
        return string.Join('\n', Enumerable.Range(0, document.Count).Select(index => JobText.Page(document.ReadTextLayer(index))));
    }

    [Fact]
    public async Task APngPageIsFiledAsASearchableWatermarkedPdf()
    {
        string png = Copy("page.png");
        Job queued = await QueueAsync(png);
        Assert.Equal(JobState.Queued, queued.State);
        _queue.Start();

        Job done = await FinishedAsync(queued.Id);

        Assert.Equal(JobState.Done, done.State);
        // With the default pattern the output is written beside the input as page_ocr.pdf.
        Assert.Equal(Path.Combine(_folder.FullName, "page_ocr.pdf"), done.OutputPath);
        Assert.Equal(1, done.PagesDone);
        Assert.Contains("Invoice", TextOf(done.OutputPath!), StringComparison.OrdinalIgnoreCase);
        // The Free tier files every output watermarked.
        Assert.True(done.OutputWatermarked);
        Assert.Equal(Searchable.Fully, done.Searchable);
    }

    [Fact]
    public async Task ATwoPageTiffIsFiledWithBothPages()
    {
        string tiff = await TiffAsync(TextPage(), TextPage());
        Job queued = await QueueAsync(tiff);
        _queue.Start();

        Job done = await FinishedAsync(queued.Id);

        Assert.Equal(JobState.Done, done.State);
        Assert.Equal(2, done.PageCount);
        Assert.Equal(2, done.PagesDone);
        using DocumentPages output = DocumentPages.Open(done.OutputPath!);
        Assert.Equal(2, output.Count);
        // The recognized pages are stored under the content hash, one per page.
        Assert.Equal(2, (await _queue.GetPagesAsync(done.ContentHash!)).Count);
    }

    [Fact]
    public async Task APdfWithoutTextGetsATextLayer()
    {
        Job queued = await QueueAsync(ImagePdf());
        _queue.Start();

        Job done = await FinishedAsync(queued.Id);

        Assert.Equal(JobState.Done, done.State);
        Assert.Contains("amount", TextOf(done.OutputPath!), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task APdfWithTextEndsAlreadySearchable()
    {
        Job queued = await QueueAsync(Copy("text.pdf"));
        _queue.Start();

        Job done = await FinishedAsync(queued.Id);

        Assert.Equal(JobState.AlreadySearchable, done.State);
        // A PDF that already has text gets no output, and no _ocr file is written.
        Assert.Null(done.OutputPath);
        Assert.False(File.Exists(Path.Combine(_folder.FullName, "text_ocr.pdf")));
    }

    [Fact]
    public async Task AFileDeletedBeforeItRunsFailsAndRunsOnRetry()
    {
        string png = Copy("page.png");
        Job queued = await QueueAsync(png);
        // The file is moved away after it is queued and moved back before the retry, so the same
        // job fails and then succeeds.
        File.Move(png, png + ".away");
        _queue.Start();

        Job failed = await FinishedAsync(queued.Id);
        Assert.Equal(JobState.Failed, failed.State);
        Assert.Equal(JobFailure.FileNotFound, failed.FailureReason);

        File.Move(png + ".away", png);
        // Retrying a failed job puts it back in the Queued state.
        Job? retried = await _queue.RetryAsync(queued.Id);
        Assert.Equal(JobState.Queued, retried?.State);
        Assert.Equal(JobState.Done, (await FinishedAsync(queued.Id)).State);
        // Done Jobs are not retried.
        Assert.Null(await _queue.RetryAsync(queued.Id));
    }

    [Fact]
    public async Task CancelStopsTheRunningJobAndTheNextRuns()
    {
        // Eight pages give the queue time to be cancelled part-way through.
        string tiff = await TiffAsync([.. Enumerable.Range(0, 8).Select(_ => TextPage())]);
        Job running = await QueueAsync(tiff);
        Job next = await QueueAsync(Copy("page.png"));
        // RunContinuationsAsynchronously keeps the test's own continuation from running inline
        // inside the queue's JobChanged handler.
        TaskCompletionSource<Task> cancelling = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.JobChanged += job =>
        {
            // Cancelled from the report of page 1 itself, before the next page starts: the test's own
            // continuation waits for a pool thread, and in the whole suite it can come after the last page.
            if (job.Id == running.Id && job is { State: JobState.Processing, PagesDone: 1 })
            {
                cancelling.TrySetResult(_queue.CancelAsync(running.Id));
            }
        };
        _queue.Start();
        // The outer await waits, up to Patience, for the handler to hand over the task from
        // CancelAsync. The inner await waits for that cancellation to finish.
        await await cancelling.Task.WaitAsync(Patience);

        Job cancelled = await FinishedAsync(running.Id);
        Assert.Equal(JobState.Cancelled, cancelled.State);
        Assert.True(cancelled.PagesDone < 8);
        Assert.Equal(JobState.Done, (await FinishedAsync(next.Id)).State);
        // No _ocr.pdf whose path contains "Scan" may be left behind. The next job's page_ocr.pdf
        // does not match, since Contains is case-sensitive.
        Assert.Empty(Directory.EnumerateFiles(_folder.FullName, "*_ocr.pdf").Where(file => file.Contains("Scan")));
    }

    [Fact]
    public async Task RemoveAndClearFinishedTakeOnlyFinishedJobs()
    {
        Job first = await QueueAsync(Copy("page.png"));
        Job second = await QueueAsync(Copy("page.png", "other.png"));
        // An id that no job has gives false.
        Assert.False(await _queue.RemoveAsync(-1));
        // Removing the second job while it is still queued succeeds, so only the first job runs.
        Assert.True(await _queue.RemoveAsync(second.Id));
        _queue.Start();
        await FinishedAsync(first.Id);

        // ClearFinishedAsync returns the ids it cleared, here only the first job's.
        Assert.Equal([first.Id], await _queue.ClearFinishedAsync());

        Assert.Empty(await _queue.GetJobsAsync(0, 10));
        QueueStatus status = await _queue.GetStatusAsync();
        Assert.Equal(0, status.Finished);
    }

    [Fact]
    public async Task CombinedJobsBecomeOneThatSplitsAndTurns()
    {
        Job a = await QueueAsync(Copy("page.png", "a.png"));
        Job b = await QueueAsync(Copy("page.png", "b.png"));
        _queue.Start();
        await FinishedAsync(a.Id);
        await FinishedAsync(b.Id);

        // The merged job replaces both originals, so it is the only job listed afterwards.
        Job? combined = await _queue.MergeAsync([a.Id, b.Id]);
        Assert.NotNull(combined);
        Job done = await FinishedAsync(combined.Id);
        Assert.Equal(JobState.Done, done.State);
        Assert.Equal(2, done.PageCount);
        Assert.Single(await _queue.GetJobsAsync(0, 10));

        // Turns page 2 by 1. The output pages then read page 1 as it was and page 2 with a turn of
        // 1.
        PageChange? turned = await _queue.RotatePageAsync(done.Id, 2, 1);
        Assert.NotNull(turned);
        Assert.Equal([new OutputPage(1), new OutputPage(2, 1)], await _queue.GetOutputPagesAsync(done.Id));

        // Splitting at page 2 moves that page into a new job, and the first job's output keeps one
        // page.
        Job? second = await _queue.SplitAsync(done.Id, 2);
        Assert.NotNull(second);
        Assert.Equal(1, second.OutputPageCount);
        using DocumentPages first = DocumentPages.Open((await JobAsync(done.Id)).OutputPath!);
        Assert.Equal(1, first.Count);
        Assert.True(File.Exists(second.OutputPath));
    }

    [Fact]
    public async Task ASeparatorSheetSplitsAStack()
    {
        string tiff = await TiffAsync(TextPage(), SeparatorPage(), TextPage());
        Job stack = await QueueAsync(tiff);
        _queue.Start();

        await FinishedAsync(stack.Id);

        IReadOnlyList<Job> jobs = await _queue.GetJobsAsync(0, 10);
        Assert.Equal(2, jobs.Count);
        Assert.All(jobs, job => Assert.Equal(JobState.Done, job.State));
        Assert.All(jobs, job => Assert.Contains("Invoice", TextOf(job.OutputPath!), StringComparison.OrdinalIgnoreCase));
        // [^2..] takes the last two characters of each name without its extension, so the two
        // parts must end in _1 and _2.
        Assert.Equal(["_1", "_2"], jobs.Select(job => Path.GetFileNameWithoutExtension(job.FileName)[^2..]).Order());
    }

    [Fact]
    public async Task AReviewedWordIsWrittenIntoTheOutput()
    {
        Job queued = await QueueAsync(Copy("page.png"));
        _queue.Start();
        Job done = await FinishedAsync(queued.Id);
        DocumentPage page = Assert.Single(await _queue.GetDocumentPagesAsync(done.ContentHash!));
        Assert.Equal("Invoice", page.Layout.TextLines().First().Words[0].Text);

        // Replaces word 0 of page 1 of that content.
        await _queue.ReviewAsync([new DocumentWord(done.ContentHash!, 1, 0)], "Rechnung");

        Stopwatch waited = Stopwatch.StartNew();
        // The output is written again after the review, so the text layer is polled until the new
        // word shows.
        while (!TextOf(done.OutputPath!).Contains("Rechnung", StringComparison.Ordinal))
        {
            Assert.True(waited.Elapsed < Patience, "The output was not written again");
            await Task.Delay(100);
        }

        Assert.Equal("Rechnung", (await _queue.GetPagesAsync(done.ContentHash!))[0].TextLines().First().Words[0].Text);
        // The rewritten output stays watermarked.
        Assert.True((await JobAsync(done.Id)).OutputWatermarked);
    }

    [Fact]
    public async Task ABlankPageSplitsAStackWhenBlankSeparatorsAreOn()
    {
        _program.Preferences.BlankSeparators = true;
        ScanPage text = TextPage();
        // The same size as the text page, with every pixel 255, so the page is entirely white.
        ScanPage blank = text with { Pixels = Enumerable.Repeat((byte)255, text.Pixels.Length).ToArray() };
        Job stack = await QueueAsync(await TiffAsync(text, blank, text));
        _queue.Start();

        await FinishedAsync(stack.Id);

        IReadOnlyList<Job> jobs = await _queue.GetJobsAsync(0, 10);
        // With blank separators on, the blank page splits text, blank, text into two jobs of one
        // page each.
        Assert.Equal(2, jobs.Count);
        Assert.All(jobs, job => Assert.Equal(1, job.OutputPageCount));
    }

    [Fact]
    public async Task TheTextFileIsWrittenBesideAndALockedExportIsKeptLocked()
    {
        _program.Preferences.AlsoWrite = [ExportFormats.Text.Id, ExportFormats.Markdown.Id];
        Job queued = await QueueAsync(Copy("page.png"));
        _queue.Start();

        Job done = await FinishedAsync(queued.Id);

        // The text file takes the output's name, page_ocr, with a .txt extension.
        Assert.Equal(Path.Combine(_folder.FullName, "page_ocr.txt"), done.TextPath);
        Assert.Contains("Invoice", File.ReadAllText(done.TextPath!));
        // Structured exports need a paid licence: on the Free tier the row stays, locked.
        JobExport markdown = Assert.Single(done.Exports);
        Assert.Equal((ExportFormats.Markdown.Id, ExportState.Locked), (markdown.Format, markdown.State));
        Assert.False(File.Exists(Path.Combine(_folder.FullName, "page_ocr.md")));
    }

    [Fact]
    public async Task ATakenOutputNameIsNumberedAndTheNamePatternApplies()
    {
        _program.Preferences.OutputNamePattern = "{name}-searchable";
        string png = Copy("page.png");
        // The name the pattern gives is already taken by a file, so the output must be numbered.
        File.WriteAllText(Path.Combine(_folder.FullName, "page-searchable.pdf"), "taken");
        Job queued = await QueueAsync(png);
        _queue.Start();

        Job done = await FinishedAsync(queued.Id);

        // The new output gets " (1)" appended, and the existing file keeps its content.
        Assert.Equal(Path.Combine(_folder.FullName, "page-searchable (1).pdf"), done.OutputPath);
        Assert.Equal("taken", File.ReadAllText(Path.Combine(_folder.FullName, "page-searchable.pdf")));
    }

    [Fact]
    public void NameTokensFillFromTheFirstPageOnlyWhenTheLicenceAllows()
    {
        // One page whose first line holds the words "Az." and "123/24", where the {aktenzeichen}
        // token is looked for.
        RecognizedPage page = new(100, 20, [
            new TextBlock(new(0, 0, 100, 20), BlockRole.Body, [new TextLine(new(0, 0, 100, 20), Quad.From(new(0, 0, 100, 20)),
                [new RecognizedWord("Az.", new(0, 0, 20, 20), Quad.From(new(0, 0, 20, 20)), 1f),
                 new RecognizedWord("123/24", new(30, 0, 60, 20), Quad.From(new(30, 0, 60, 20)), 1f)])])]);

        // With tokens on, the token is filled and "/" becomes "_", which gives "scan 123_24".
        Assert.Equal("scan 123_24", JobOutput.Name("/in/scan.pdf", "{name} {aktenzeichen}", [page], tokens: true));
        // With tokens off, the token and the space before it disappear, leaving "scan".
        Assert.Equal("scan", JobOutput.Name("/in/scan.pdf", "{name} {aktenzeichen}", [page], tokens: false));
        // A folder placement without a pattern of its own resolves to "{name}" and its own folder,
        // not to the global values.
        Assert.Equal(("{name}", "/out"), new HotFolderOutput(HotFolderPlacement.Folder, "/out").Resolve("{name}_ocr", "/global"));
        // The global placement takes the global pattern and folder as given.
        Assert.Equal(("{name}_ocr", "/global"), HotFolderOutput.Global.Resolve("{name}_ocr", "/global"));
    }

    [Fact]
    public async Task HotFoldersPauseOnTheFreeTierAndQueueNothing()
    {
        // A precondition: the tests run on the Free tier, where hot folders are gated.
        Assert.False(_program.Licenses.CanUse(GatedFeature.HotFolders));
        DirectoryInfo watched = _folder.CreateSubdirectory("watched");
        using HotFolderWatcher watcher = new(_connections, _queue);
        await watcher.AddAsync(watched.FullName);
        TaskCompletionSource<HotFolderPause> paused = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using IDisposable subscription = watcher.Pause.Subscribe(new Watch<HotFolderPause>(pause =>
        {
            // Ignores the None values and completes the task with the first real pause.
            if (pause != HotFolderPause.None)
            {
                paused.TrySetResult(pause);
            }
        }));
        File.Copy(Data("page.png"), Path.Combine(watched.FullName, "dropped.png"));

        watcher.Start();

        Assert.Equal(HotFolderPause.NeedsBusiness, await paused.Task.WaitAsync(Patience));
        // Once paused, the watcher watches no folder.
        Assert.False(await watcher.WatchesAnyAsync());
        // Five seconds give the watcher time to pick up the dropped file, had it not paused. After
        // that the queue must still be empty.
        await Task.Delay(TimeSpan.FromSeconds(5));
        Assert.Empty(await _queue.GetJobsAsync(0, 10));
    }

    /// <summary>
    /// A minimal observer that passes each value on and ignores completion and errors.
    /// </summary>
    private sealed class Watch<T>(Action<T> next) : IObserver<T>
    {
        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(T value) => next(value);
    }
}

/// <summary>
/// The headless conversion, run as a user runs it: the program itself in a process of its own, on a
/// clean data folder.
/// </summary>
public sealed class CommandLineConversionTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("cli-");

    /// <summary>
    /// Each test runs in a folder of its own, which is deleted afterwards.
    /// </summary>
    public void Dispose() => _folder.Delete(recursive: true);

    private static string Data(string name, [CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "QueueData", name);

    private async Task<(int Code, string Out, string Error)> RunAsync(params string[] args)
    {
        ProcessStartInfo start = new("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = _folder.FullName,
        };
        // Runs the program's built DLL from the test output folder, so what is tested is the
        // program a user starts.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PlatformDesktop.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        // A data folder inside the test folder, so the run starts clean and leaves nothing outside
        // it.
        start.Environment["APP_DATA_DIRECTORY"] = Path.Combine(_folder.FullName, "data");
        using Process process = Process.Start(start)!;
        // Both streams are read at the same time, before the wait for exit, so a full pipe cannot
        // block the child process.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        // Gives the process two minutes. WaitAsync throws a TimeoutException if it takes longer.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(2));
        return (process.ExitCode, await output, await error);
    }

    /// <summary>
    /// Each row is one invocation that must be refused.
    /// </summary>
    public static TheoryData<string[]> BadArguments => new()
    {
        new[] { "--formats" },
        new[] { "in.png" },
        new[] { "page.png", "out.txt" },
        new[] { "missing.png", "out.pdf" },
        new[] { "page.png", "taken.pdf" },
        new[] { "page.png", "out.pdf", "--formats", "pdf" },
    };

    [Theory]
    [MemberData(nameof(BadArguments))]
    public async Task BadArgumentsExitFiveWithTheirMessage(string[] args)
    {
        // page.png and taken.pdf exist in the working folder, so the rows that name them reach the
        // program's checks with real files.
        File.Copy(Data("page.png"), Path.Combine(_folder.FullName, "page.png"));
        File.WriteAllText(Path.Combine(_folder.FullName, "taken.pdf"), "taken");

        (int code, string output, string error) = await RunAsync(args);

        // Refused arguments give the BadArguments exit code, a message on standard error and
        // nothing on standard output.
        Assert.Equal(CommandLineConversion.BadArguments, code);
        Assert.NotEmpty(error.Trim());
        Assert.Empty(output.Trim());
    }

    [Fact]
    public async Task AGoodCallOnTheFreeTierExitsFour()
    {
        File.Copy(Data("page.png"), Path.Combine(_folder.FullName, "page.png"));

        (int code, string output, string error) = await RunAsync("page.png", "out.pdf");

        // A call that is otherwise valid is refused on the Free tier with NeedsBusiness, and no
        // output file is written.
        Assert.Equal(CommandLineConversion.NeedsBusiness, code);
        Assert.NotEmpty(error.Trim());
        Assert.Empty(output.Trim());
        Assert.False(File.Exists(Path.Combine(_folder.FullName, "out.pdf")));
    }

    [Fact]
    public async Task TheLicenceSmokeTestFailsWithoutTheTrustAnchor()
    {
        (int code, _, string error) = await RunAsync("--license-configuration-smoke-test");

        // Only a non-zero exit code and a message on standard error are required, not a particular
        // code.
        Assert.NotEqual(0, code);
        Assert.NotEmpty(error.Trim());
    }
}
