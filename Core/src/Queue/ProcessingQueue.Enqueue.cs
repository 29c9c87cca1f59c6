using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Core.Data;
using Core.Services.Export;
using Microsoft.Data.Sqlite;

namespace Core.Queue;

public sealed partial class ProcessingQueue : IDisposable
{
    /// <summary>
    /// Queues the given files in one transaction. A file that came from a hot folder is remembered against that folder
    /// first and skipped when the folder refuses it; a path that is already queued or being processed is never queued
    /// twice. Every new job is announced, then previewed, and a worker is woken for it. Returns the jobs added.
    /// </summary>
    public async Task<IReadOnlyList<Job>> EnqueueAsync(IEnumerable<(string Path, HotFolderFile? Folder)> files, JobPriority priority, JobOrigin? origin = null, CancellationToken ct = default)
    {
        var added = new List<Job>();
        await using (SqliteConnection connection = await connections.OpenAsync(ct).ConfigureAwait(false))
        {
            await using SqliteTransaction transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
            var session = new SqliteSearchSession(connection, transaction);
            // Every job in this batch shares one enqueue time.
            DateTime now = DateTime.UtcNow;
            foreach ((string path, HotFolderFile? folder) in files)
            {
                // Paths are made absolute so that different spellings of one file match the
                // duplicate check.
                string fullPath = Path.GetFullPath(path);
                // The folder check runs inside the same transaction as the insert, so a refused
                // file is skipped before any job row exists.
                if (folder is not null && !await RememberAsync(session, folder, fullPath, ct).ConfigureAwait(false))
                {
                    continue;
                }
                // The duplicate check and the insert are one statement. When the path is already
                // Queued or Processing, RETURNING yields no row and nothing is added.
                await using SqliteCommand command = session.Command(
                        "INSERT INTO \"Jobs\"(\"Path\", \"FileName\", \"Priority\", \"State\", \"EnqueuedUtc\", \"HotFolderId\", \"Origin\")\n" +
                        "SELECT $path, $name, $priority, 'Queued', $now, $folder, $origin\n" +
                        "WHERE NOT EXISTS (SELECT 1 FROM \"Jobs\" WHERE \"Path\" = $path AND \"State\" IN ('Queued', 'Processing'))\n" +
                        "RETURNING \"Id\", \"Path\", \"FileName\", \"Priority\", \"State\", \"EnqueuedUtc\", \"StartedUtc\", \"FinishedUtc\", \"ContentHash\",\n" +
                        "\"PageCount\", \"PagesDone\", \"OutputPath\", \"FailureReason\", \"OutputWrittenUtc\", \"OutputWatermarked\", \"TextPath\",\n" +
                        "\"OriginalSigned\", \"OutputNotPdfA\", \"OutputLength\", \"OutputFilingRisks\", \"Origin\", \"OriginalLength\",\n" +
                        "(SELECT json_group_array(json_array(\"Format\", \"State\", \"Message\") ORDER BY rowid) FROM \"JobExports\" WHERE \"JobId\" = \"Id\"),\n" +
                        "json_array_length(\"OutputPages\"), \"OutputEncoding\", \"ShrinkSizes\";")
                    .WithParameter("$path", fullPath)
                    .WithParameter("$name", Path.GetFileName(fullPath))
                    .WithParameter("$priority", (int)priority)
                    .WithParameter("$now", now)
                    .WithParameter("$folder", (object?)folder?.HotFolderId ?? DBNull.Value)
                    .WithParameter("$origin", (object?)origin?.ToString() ?? DBNull.Value);
                added.AddRange(await ReadJobsAsync(command, ct).ConfigureAwait(false));
            }
            // If anything above throws, the transaction is disposed without commit and rolls back.
            // Then no job is announced.
            await transaction.CommitAsync(ct).ConfigureAwait(false);
        }

        // Events fire only after commit, so listeners never see a job that could still roll back.
        foreach (Job job in added)
        {
            JobChanged?.Invoke(job);
        }

        try
        {
            for (int i = 0; i < added.Count; i++)
            {
                Job? previewed = await PreviewAsync(added[i], ct).ConfigureAwait(false);
                if (previewed is not null)
                {
                    // The returned list carries the previewed job, not the inserted one.
                    added[i] = previewed;
                    JobChanged?.Invoke(previewed);
                }
                _wake.Release();
            }
        }
        finally
        {
            // One release per job, plus this one even when nothing was added or a preview throws,
            // so workers always get woken.
            _wake.Release();
        }
        return added;
    }

    /// <summary>
    /// The job with the given id together with its output pages: a job still processing when <paramref name="stack"/>
    /// is set, otherwise a finished user job. Only jobs with an output and a known page count qualify; without stored
    /// pages every page of the output is taken.
    /// </summary>
    private async Task<(Job Job, IReadOnlyList<OutputPage> Pages)?> FindOutputAsync(long id, bool stack, string condition)
    {
        // AND binds tighter than OR. So $stack selects Processing jobs, and otherwise only Done
        // user jobs qualify.
        Job? job = await SingleAsync(
            $"SELECT {Columns} FROM \"Jobs\"\nWHERE \"Id\" = $id AND ($stack AND \"State\" = 'Processing' OR NOT $stack AND \"State\" = 'Done' AND {UserJob})\n    AND \"OutputPath\" IS NOT NULL {condition};",
            ("$id", id), ("$stack", stack)).ConfigureAwait(false);
        // A missing job or an unknown page count gives null.
        if (job?.PageCount is not int pageCount)
        {
            return null;
        }
        IReadOnlyList<OutputPage>? pages = await GetOutputPagesAsync(id).ConfigureAwait(false);
        return (job, pages ?? OutputPage.Every(pageCount));
    }
}
