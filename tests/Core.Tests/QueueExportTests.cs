using System.Diagnostics;
using System.IO.Compression;
using Core.Queue;
using Core.Services.Export;
using Xunit;

namespace Core.Tests;

/// <summary>The exports a finished job gets, through a queue built as the program builds it.</summary>
[Collection("Queue")]
public sealed class QueueExportTests(QueueProgram program) : IDisposable
{
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("also-write-");

    public void Dispose()
    {
        program.Preferences.AlsoWrite = [];
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        folder.Delete(recursive: true);
    }

    [Fact]
    public async Task Text_is_written_beside_the_output_Word_stays_locked_on_the_free_tier_and_reads_back()
    {
        program.Preferences.OutputFolder = "";
        program.Preferences.AlsoWrite = [ExportFormats.Text.Id, ExportFormats.Word.Id];
        var database = Path.Combine(folder.FullName, "data", "app.db");
        Core.Data.TranscriptionDatabase.Initialize(database);
        using var queue = new ProcessingQueue(new Core.Data.SqliteConnectionFactory(database), program.Recognition.StartAsync,
            program.Preferences, program.Licenses);
        var page = Path.Combine(folder.FullName, "page.png");
        File.Copy(Path.Combine(QueueData(), "page.png"), page);
        var id = Assert.Single(await queue.EnqueueAsync([page], JobPriority.User)).Id;
        queue.Start();

        var waited = Stopwatch.StartNew();
        Job done;
        while (!(done = (await queue.GetJobsAsync(0, 100)).Single(job => job.Id == id)).IsFinished)
        {
            Assert.True(waited.Elapsed < TimeSpan.FromMinutes(3), $"still {done.State}");
            await Task.Delay(100);
        }

        Assert.Equal(JobState.Done, done.State);
        Assert.Equal(Path.ChangeExtension(done.OutputPath, ".txt"), done.TextPath);
        Assert.Contains("invoice", File.ReadAllText(done.TextPath!), StringComparison.OrdinalIgnoreCase);
        Assert.Contains(done.Exports, export => export.Format == ExportFormats.Word.Id && export.State == ExportState.Locked);
        Assert.False(File.Exists(Path.ChangeExtension(done.OutputPath, ".docx")));

        // Save as reads a format's bytes through the queue once its gate has passed.
        using var zip = new ZipArchive(new MemoryStream(await queue.ReadExportAsync(done, ExportFormats.Word)));
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        Assert.Contains("invoice", reader.ReadToEnd(), StringComparison.OrdinalIgnoreCase);
    }

    private static string QueueData([System.Runtime.CompilerServices.CallerFilePath] string source = "") =>
        Path.Combine(Path.GetDirectoryName(source)!, "QueueData");
}
