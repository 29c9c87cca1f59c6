/*
 * Keeps a queue of PDF jobs in the SQLite "Jobs" table, where callers enqueue, page through,
 * cancel, retry, remove and clear jobs, and read page layouts back by content hash. Start launches
 * RunAsync and ExportAsync once each on the thread pool. The _wake and _exportsWake semaphores are
 * how other methods signal those loops. _running and _gate decide whether a cancel reaches live
 * work or only a queued row. Changed rows come back through RETURNING with the shared Columns list
 * and are raised as JobChanged. Deletes and cancels then call ForgetUnreferencedDocumentsAsync.
 */
using Core.Data;
using Core.Services;
using Core.Services.Export;
using Core.Services.Licensing;
using Core.Services.Recognition;
using Microsoft.Data.Sqlite;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;

namespace Core.Queue;

/// <summary>
/// Queued PDFs, run by a background loop and exported by a second one, with every
/// state change stored in the jobs table.
/// </summary>
public sealed partial class ProcessingQueue(SqliteConnectionFactory connections, Func<Action<double>?, CancellationToken, Task<RecognitionPipeline>> startRecognition, IUserPreferencesService preferences, ILicenseService licenses, TimeProvider? clock = null, Dictionaries? dictionaries = null, IReadOnlyList<ExportFormat>? formats = null) : IDisposable
{
    public const int TextLayerMinimum = 50;

    public const int TrialPageCap = 100;

    public const string ProcessedFolder = "Processed";

    /// <summary>
    /// Every read and every RETURNING clause uses this list, so updated rows come back in the same
    /// shape as listed rows. The subquery packs each job's JobExports rows into one JSON array of
    /// [Format, State, Message] triples in rowid order, and json_array_length turns OutputPages
    /// into a page count.
    /// </summary>
    private const string Columns = """
        "Id", "Path", "FileName", "Priority", "State", "EnqueuedUtc", "StartedUtc", "FinishedUtc", "ContentHash",
        "PageCount", "PagesDone", "OutputPath", "FailureReason", "OutputWrittenUtc", "OutputWatermarked", "TextPath",
        "OriginalSigned", "OutputNotPdfA", "OutputLength", "OutputFilingRisks", "Origin", "OriginalLength",
        (SELECT json_group_array(json_array("Format", "State", "Message") ORDER BY rowid) FROM "JobExports" WHERE "JobId" = "Id"),
        json_array_length("OutputPages"), "OutputEncoding", "ShrinkSizes"
        """;

    /// <summary>
    /// Processing rows sort first, then Queued, then the rest. The two CASE keys give NULL for rows
    /// that are not Queued, so only queued rows are ordered by priority and then enqueue time.
    /// Finished rows fall through to newest FinishedUtc first, and Id breaks any remaining tie.
    /// </summary>
    private const string DisplayOrder = """
        CASE "State" WHEN 'Processing' THEN 0 WHEN 'Queued' THEN 1 ELSE 2 END,
        CASE WHEN "State" = 'Queued' THEN "Priority" END,
        CASE WHEN "State" = 'Queued' THEN "EnqueuedUtc" END,
        "FinishedUtc" DESC,
        "Id"
        """;

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly IReadOnlyList<ExportFormat> _formats = formats ?? ExportFormats.All;

    /// <summary>
    /// It starts with no permits, so the export loop blocks on it until some other code calls
    /// Release. Each Release adds one permit.
    /// </summary>
    private readonly SemaphoreSlim _exportsWake = new(0);

    /// <summary>
    /// Measured seconds per page, newest <see cref="TimedPages" /> only; their average
    /// times the pages still to run is the queue's time estimate.
    /// </summary>
    private readonly Queue<double> _pageSeconds = new(TimedPages);

    /// <summary>
    /// RetryAsync releases this after re-queuing a row, so the processing loop can pick the job up
    /// without waiting.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);

    private const int TimedPages = 20;

    /// <summary>
    /// A rendered page thumbnail, <c>&lt;hash&gt;.jpg</c> in a folder beside the database.
    /// </summary>
    public string ThumbnailPath(string contentHash) => Path.Combine(_thumbnails, contentHash + ".jpg");

    /// <summary>
    /// The folder is derived from the database path: for "/data/app.db", ThumbnailPath("abc") gives
    /// "/data/thumbnails/abc.jpg". The ! assumes DatabasePath has a directory part.
    /// </summary>
    private readonly string _thumbnails = Path.Combine(Path.GetDirectoryName(connections.DatabasePath)!, "thumbnails");

    /// <summary>
    /// CancelAsync holds this single permit while it checks _running and updates the row, so those
    /// two steps act as one against any other holder.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private readonly CancellationTokenSource _stopping = new();

    /// <summary>
    /// Which job is running now, with the cancel source of that work.
    /// </summary>
    private (long Id, CancellationTokenSource Cancel)? _running;

    private readonly SemaphoreSlim _recognizing = new(1, 1);

    private readonly SemaphoreSlim _outputs = new(1, 1);

    private readonly Lock _refreshSkipsGate = new();

    private readonly HashSet<long> _unrefreshable = [];

    private readonly HashSet<long> _keptWatermarked = [];

    private readonly BehaviorSignal<int> _trialPages = new(0);

    private readonly SemaphoreSlim _trialPagesGate = new(1, 1);

    private Task? _loop;

    private Task? _exporting;

    /// <summary>
    /// A SQL fragment that marks a job as the user's own: its Origin is NULL. Jobs queued with
    /// JobOrigin.Scan are left out wherever this fragment is used.
    /// </summary>
    private const string UserJob = "\"Origin\" IS NULL";

    public event Action<Job>? JobChanged;

    public event Action<long, double>? ModelDownload;

    public event Action? WatermarkedOutputWritten;

    /// <summary>
    /// Subscribers see a value only when it differs from the last one sent.
    /// </summary>
    public IObservable<int> TrialPages => _trialPages.DistinctUntilChanged();

    public event Action? TrialCapReached;

    public async Task<int> GetTrialPagesAsync(CancellationToken ct = default)
    {
        var id = licenses.State.TrialLicenseId;
        // Without a trial license id there is nothing to count, so the answer is 0 and no query
        // runs.
        return id is null ? 0 : await TrialPagesAsync(id, ct).ConfigureAwait(false);
    }

    public void Start()
    {
        // ??= makes repeated calls harmless, because each loop is started at most once.
        // CancellationToken.None means Task.Run never skips starting the delegate.
        _loop ??= Task.Run(RunAsync, CancellationToken.None);
        _exporting ??= Task.Run(ExportAsync, CancellationToken.None);
    }

    public Task<IReadOnlyList<Job>> EnqueueAsync(IEnumerable<string> paths, JobPriority priority, CancellationToken ct = default)
        => EnqueueAsync(paths.Select(path => (path, (HotFolderFile?)null)), priority, origin: null, ct);

    /// <summary>
    /// Hot-folder files keep their HotFolderFile record and always run at Background priority.
    /// </summary>
    public Task<IReadOnlyList<Job>> EnqueueAsync(IEnumerable<HotFolderFile> files, CancellationToken ct = default)
        => EnqueueAsync(files.Select(file => (file.Path, (HotFolderFile?)file)), JobPriority.Background, origin: null, ct);

    /// <summary>
    /// Queues scan files that existed before startup.
    /// </summary>
    public Task<IReadOnlyList<Job>> EnqueueScanAsync(string path, CancellationToken ct = default)
        => EnqueueAsync([(path, null)], JobPriority.User, JobOrigin.Scan, ct);

    /// <summary>
    /// Records a hot-folder file, but only when its folder exists and is enabled; ON CONFLICT DO
    /// NOTHING leaves an existing record alone. The INSERT returns no rows, so the scalar comes
    /// from the SELECT. It is true only if this call added a row and no job already has the path as
    /// its OutputPath or TextPath, which keeps the queue's own outputs from being queued again.
    /// </summary>
    private static async Task<bool> RememberAsync(SqliteSearchSession session, HotFolderFile file, string path, CancellationToken ct)
    {
        await using var command = session.Command("""
                INSERT INTO "HotFolderFiles"("HotFolderId", "FileName", "Length", "LastWriteUtc")
                SELECT "Id", $name, $length, $modified FROM "HotFolders" WHERE "Id" = $folder AND "Enabled"
                ON CONFLICT DO NOTHING;
                SELECT changes() > 0 AND NOT EXISTS (SELECT 1 FROM "Jobs"
                    WHERE "OutputPath" = $path COLLATE PATH OR "TextPath" = $path COLLATE PATH);
                """)
            .WithParameter("$folder", file.HotFolderId)
            .WithParameter("$name", Path.GetFileName(path))
            .WithParameter("$length", file.Length)
            .WithParameter("$modified", file.LastWriteUtc)
            .WithParameter("$path", path);

        // SQLite returns the comparison as an integer 0 or 1, and this turns it into a bool.
        return Convert.ToBoolean(await command.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }

    public Task<IReadOnlyList<Job>> GetJobsAsync(int skip, int take, CancellationToken ct = default)
        => GetJobsAsync(skip, take, fileName: null, needsReview: false, ct);

    public async Task<IReadOnlyList<Job>> GetJobsAsync(int skip, int take, string? fileName, bool needsReview, CancellationToken ct = default)
    {
        var checks = await CheckSetsAsync(null, ct).ConfigureAwait(false);

        // Only hashes with at least one word to check are kept. Each is quoted, so joining them
        // below gives a JSON array of strings for json_each.
        var toCheck = checks.Where(document => document.Value is { Count: > 0 }).Select(document => $"\"{document.Key}\"");

        await using var connection = await connections.OpenAsync(ct).ConfigureAwait(false);
        // An empty $name turns the name filter off. $review narrows the list to Done user jobs
        // whose hash is in that JSON array. LIMIT and OFFSET page the rows after DisplayOrder has
        // sorted them.
        await using var command = new SqliteSearchSession(connection, null).Command($"""
                SELECT {Columns} FROM "Jobs"
                WHERE ($name = '' OR CONTAINS_IGNORE_CASE("FileName", $name))
                    AND (NOT $review OR ("State" = 'Done' AND {UserJob} AND "ContentHash" IN (SELECT "value" FROM json_each($toCheck))))
                ORDER BY {DisplayOrder} LIMIT $take OFFSET $skip;
                """)
            .WithParameter("$name", fileName ?? "")
            .WithParameter("$review", needsReview)
            .WithParameter("$toCheck", "[" + string.Join(',', toCheck) + "]")
            .WithParameter("$take", take)
            .WithParameter("$skip", skip);

        var jobs = await ReadJobsAsync(command, ct).ConfigureAwait(false);
        return [.. jobs.Select(job => WithCheckCount(job, checks))];
    }

    public async Task<QueueStatus> GetStatusAsync(CancellationToken ct = default)
    {
        var checks = await CheckSetsAsync(null, ct).ConfigureAwait(false);

        await using var connection = await connections.OpenAsync(ct).ConfigureAwait(false);
        // There are two result sets: one row of counts, then one row per Done user-job hash with
        // how many jobs share it.
        await using var command = new SqliteSearchSession(connection, null).Command($"""
            SELECT COUNT(*) FILTER (WHERE "State" = 'Processing'), COUNT(*) FILTER (WHERE "State" = 'Queued'),
                COUNT(*) FILTER (WHERE "State" NOT IN ('Processing', 'Queued')),
                COALESCE(SUM("PageCount" - "PagesDone") FILTER (WHERE "State" IN ('Processing', 'Queued')), 0)
            FROM "Jobs";
            SELECT "ContentHash", COUNT(*) FROM "Jobs" WHERE "State" = 'Done' AND {UserJob} GROUP BY "ContentHash";
            """);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);

        await reader.ReadAsync(ct).ConfigureAwait(false);

        // Columns are read by position: 0 processing, 1 queued, 2 everything else, 3 pages left on
        // active jobs. COALESCE makes that last value 0 when no job is active.
        int finished = reader.GetInt32(2), queued = reader.GetInt32(1), processing = reader.GetInt32(0), pages = reader.GetInt32(3);

        int checkWords = 0, jobsToCheck = 0;

        await reader.NextResultAsync(ct).ConfigureAwait(false);

        // Words are counted once per distinct hash, but jobs are counted per job. A hash with 3
        // words shared by 2 done jobs adds 3 to checkWords and 2 to jobsToCheck.
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            if (checks.GetValueOrDefault(reader.GetString(0)) is { Count: > 0 } words)
            {
                checkWords += words.Count;
                jobsToCheck += reader.GetInt32(1);
            }
        }

        double? seconds;
        // The average is taken under a lock on the sample queue, so it sees a consistent set of
        // samples.
        lock (_pageSeconds)
        {
            seconds = _pageSeconds.Count == 0 ? null : _pageSeconds.Average();
        }

        // The estimate is the average seconds per page times the pages left; 2.5 s over 40 pages
        // gives 100 s. It is null when no samples exist or no pages remain.
        return new QueueStatus(processing, queued, finished, pages, seconds is { } average && pages > 0 ? TimeSpan.FromSeconds(average * pages) : null, checkWords, jobsToCheck);
    }

    public async Task CancelAsync(long id, CancellationToken ct = default)
    {
        Job? cancelled = null;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // For the running job, only its cancel source is signalled and the method returns at
            // once. The row is not changed here, and JobChanged is not raised by this method.
            if (_running is { } running && running.Id == id)
            {
                await running.Cancel.CancelAsync().ConfigureAwait(false);
                return;
            }

            // Only a Queued row changes, so a wrong id or a finished job yields null and nothing
            // is raised. Clearing ContentHash detaches the document so it can be forgotten below.
            // The event and the cleanup run after the gate is released.
            cancelled = await SingleAsync($"""
                UPDATE "Jobs" SET "State" = 'Cancelled', "FinishedUtc" = $now, "ContentHash" = NULL, "PagesDone" = 0
                WHERE "Id" = $id AND "State" = 'Queued'
                RETURNING {Columns};
                """, [("$id", id), ("$now", DateTime.UtcNow)]).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        if (cancelled is not null)
        {
            JobChanged?.Invoke(cancelled);
            await ForgetUnreferencedDocumentsAsync().ConfigureAwait(false);
        }
    }

    public async Task<bool> RemoveAsync(long id, CancellationToken ct = default)
    {
        await using (var connection = await connections.OpenAsync(ct).ConfigureAwait(false))
        {
            // A Processing row is never deleted. When no row matches, the method returns false and
            // skips the cleanup.
            await using var command = new SqliteSearchSession(connection, null)
                .Command("DELETE FROM \"Jobs\" WHERE \"Id\" = $id AND \"State\" <> 'Processing';")
                .WithParameter("$id", id);

            if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 0)
            {
                return false;
            }
        }

        // The connection block has already closed before the cleanup runs.
        await ForgetUnreferencedDocumentsAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Queues a failed or cancelled job again, unless its path is already queued or
    /// processing.
    /// </summary>
    public async Task<Job?> RetryAsync(long id, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // NOT EXISTS refuses the retry while another job for the same path is Queued or
        // Processing, which keeps two active jobs from sharing a path. A blocked retry, or a row
        // that is not Failed or Cancelled, returns null.
        var job = await SingleAsync($"""
            UPDATE "Jobs" SET "State" = 'Queued', "EnqueuedUtc" = $now, "StartedUtc" = NULL, "FinishedUtc" = NULL,
                "PagesDone" = 0, "FailureReason" = NULL
            WHERE "Id" = $id AND "State" IN ('Failed', 'Cancelled')
                AND NOT EXISTS (SELECT 1 FROM "Jobs" AS "Pending"
                    WHERE "Pending"."Path" = "Jobs"."Path" AND "Pending"."State" IN ('Queued', 'Processing'))
            RETURNING {Columns};
            """, [("$id", id), ("$now", DateTime.UtcNow)]).ConfigureAwait(false);

        if (job is null)
        {
            return null;
        }

        JobChanged?.Invoke(job);
        _wake.Release();
        return job;
    }

    /// <summary>
    /// Removes every job that is neither queued nor processing and returns their ids.
    /// </summary>
    public async Task<IReadOnlyList<long>> ClearFinishedAsync(CancellationToken ct = default)
    {
        List<long> ids = [];

        await using (var connection = await connections.OpenAsync(ct).ConfigureAwait(false))
        {
            await using var command = new SqliteSearchSession(connection, null)
                .Command("DELETE FROM \"Jobs\" WHERE \"State\" NOT IN ('Queued', 'Processing') RETURNING \"Id\";");
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);

            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                ids.Add(reader.GetInt64(0));
            }
        }

        // The document cleanup runs only when something was actually deleted.
        if (ids.Count > 0)
        {
            await ForgetUnreferencedDocumentsAsync().ConfigureAwait(false);
        }

        return ids;
    }

    public async Task<IReadOnlyList<RecognizedPage>> GetPagesAsync(string contentHash, CancellationToken ct = default)
    {
        List<RecognizedPage> pages = [];

        await using (var connection = await connections.OpenAsync(ct).ConfigureAwait(false))
        {
            // Pages come back only when the stored page count equals the document's PageCount. A
            // document with only some pages saved gives an empty list. Rows are ordered by page
            // number.
            await using var command = new SqliteSearchSession(connection, null).Command("""
                    SELECT p."Layout" FROM "Pages" p JOIN "Documents" d ON d."Hash" = p."ContentHash"
                    WHERE p."ContentHash" = $hash AND d."PageCount" = (SELECT count(*) FROM "Pages" WHERE "ContentHash" = $hash)
                    ORDER BY p."Number";
                    """)
                .WithParameter("$hash", contentHash);
            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);

            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                pages.Add(PageLayoutJson.Deserialize(reader.GetString(0)));
            }
        }

        var finals = await FinalTextsAsync(contentHash, ct).ConfigureAwait(false);

        // Each page is passed to Reviewed with its 1-based number and the final texts for the
        // hash.
        return [.. pages.Select((page, index) => Reviewed(page, index + 1, finals))];
    }
}
