/*
 * Tests for the extra exports a finished job gets, through a queue that the shared QueueProgram
 * fixture builds the way the program does. NewQueue resets the output preferences and migrates a
 * fresh database in the test's own folder. Each test then sets the preferences it needs, enqueues
 * one page, starts the queue and polls until the job is finished. Dispose puts back the
 * preferences these tests change, because the fixture and its preferences are shared by the whole
 * "Queue" collection.
 */
using System.Diagnostics;
using System.IO.Compression;
using Core.Queue;
using Core.Services.Export;
using SkiaSharp;
using Xunit;

namespace Core.Tests;

/// <summary>The exports a finished job gets, through a queue built as the program builds it.</summary>
[Collection("Queue")]
public sealed class QueueExportTests(QueueProgram program) : IDisposable
{
    /// <summary>
    /// A temporary folder per test, holding the database, the input page and the outputs written
    /// beside it.
    /// </summary>
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("also-write-");

    /// <summary>
    /// The collection shares one preferences service, so the export list is emptied and the filing
    /// limit set back to 35 before the next test.
    /// </summary>
    public void Dispose()
    {
        program.Preferences.AlsoWrite = [];
        program.Preferences.FilingSizeLimitMb = 35;
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        folder.Delete(recursive: true);
    }

    [Fact]
    public async Task Text_is_written_beside_the_output_Word_stays_locked_on_the_free_tier_and_reads_back()
    {
        using var queue = program.NewQueue(folder);
        // Text is written beside the output, while Word needs a paid tier, so on the Free tier
        // Word is recorded only as locked.
        program.Preferences.AlsoWrite = [ExportFormats.Text.Id, ExportFormats.Word.Id];
        var page = Path.Combine(folder.FullName, "page.png");
        File.Copy(Path.Combine(QueueData(), "page.png"), page);
        var id = Assert.Single(await queue.EnqueueAsync([page], JobPriority.User)).Id;
        queue.Start();

        var done = await FinishedAsync(queue, id);

        Assert.Equal(JobState.Done, done.State);
        // The text file takes the output's name with a .txt extension.
        Assert.Equal(Path.ChangeExtension(done.OutputPath, ".txt"), done.TextPath);
        Assert.Contains("invoice", File.ReadAllText(done.TextPath!), StringComparison.OrdinalIgnoreCase);
        Assert.Contains(done.Exports, export => export.Format == ExportFormats.Word.Id && export.State == ExportState.Locked);
        // A locked export leaves no file on disk, even though its row exists.
        Assert.False(File.Exists(Path.ChangeExtension(done.OutputPath, ".docx")));

        // Save as reads a format's bytes through the queue once its gate has passed.
        using var zip = new ZipArchive(new MemoryStream(await queue.ReadExportAsync(done, ExportFormats.Word)));
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        Assert.Contains("invoice", reader.ReadToEnd(), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Shrink_to_fit_rewrites_an_output_over_the_filing_limit_smaller()
    {
        using var queue = program.NewQueue(folder);
        // A 1 MB limit, so the large output below is over it.
        program.Preferences.FilingSizeLimitMb = 1;
        // A photograph-like page that a lossless output stores at several megabytes.
        var photo = Path.Combine(folder.FullName, "photo.png");
        // Fixed seed 7 makes the noise the same on every run. Random pixels barely compress.
        using (var bitmap = new SKBitmap(1000, 1300))
        {
            var pixels = bitmap.GetPixelSpan();
            new Random(7).NextBytes(pixels);
            // Sets every fourth byte, starting at index 3, to 255, which is the alpha byte of each
            // 4-byte pixel, so the image is fully opaque.
            for (var i = 3; i < pixels.Length; i += 4)
                pixels[i] = 255;
            File.WriteAllBytes(photo, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        var id = Assert.Single(await queue.EnqueueAsync([photo], JobPriority.User)).Id;
        queue.Start();
        var done = await FinishedAsync(queue, id);
        // On failure the message shows the job's state and size, to tell a failed job from a small
        // output.
        Assert.True(done.CanShrinkToFit(1), $"{done.State}, {done.OutputLength} bytes");

        var shrunk = await queue.ShrinkToFitAsync(id);

        Assert.NotNull(shrunk);
        Assert.True(shrunk.OutputLength < done.OutputLength, $"{shrunk.OutputLength} of {done.OutputLength} bytes");
        // The reported length must match the file actually written.
        Assert.Equal(shrunk.OutputLength, new FileInfo(shrunk.OutputPath!).Length);
    }

    /// <summary>
    /// Polls every 100 ms, up to three minutes, and fails with the last state if the job has not
    /// finished by then.
    /// </summary>
    private static async Task<Job> FinishedAsync(ProcessingQueue queue, long id)
    {
        var waited = Stopwatch.StartNew();
        Job done;
        while (!(done = (await queue.GetJobsAsync(0, 100)).Single(job => job.Id == id)).IsFinished)
        {
            Assert.True(waited.Elapsed < TimeSpan.FromMinutes(3), $"still {done.State}");
            await Task.Delay(100);
        }
        return done;
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so the data folder is found
    /// beside the test sources.
    /// </summary>
    private static string QueueData([System.Runtime.CompilerServices.CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "QueueData");
}
