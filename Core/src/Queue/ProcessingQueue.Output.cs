/*
 * Keeps finished jobs' outputs current and records what was written for them. Results go into the
 * Jobs, JobExports and TrialPages tables. Output refreshes run one at a time under the _outputs
 * semaphore, and ids that fail are remembered in memory so they are not picked again. License and
 * trial checks decide three things: whether output carries a watermark, whether original files may
 * be replaced and whether hot folders pause. Each stored path is saved with its length and last
 * write time, so IsAsWrittenAsync can later tell whether the file on disk was changed. Pending
 * exports are handed to a background loop that is woken by the _exportsWake semaphore.
 */
using System.Text.Json;
using Core.Data;
using Core.Localization;
using Core.Services;
using Core.Services.Export;
using Core.Services.Licensing;
using Core.Services.Recognition;
using Microsoft.Data.Sqlite;

namespace Core.Queue;

public sealed partial class ProcessingQueue : IDisposable
{
    /// <summary>
    /// Handles at most one job per call. It returns false only when no job qualifies, and true
    /// whenever a job was tried, even if that attempt failed, so a caller can loop until false.
    /// </summary>
    private async Task<bool> RefreshNextAsync(CancellationToken stopping)
    {
        // Held until the finally block, so only one refresh runs at a time.
        await _outputs.WaitAsync(stopping).ConfigureAwait(false);
        try
        {
            string skipped, kept;
            // Snapshots the skip sets as JSON arrays for json_each: ids 4 and 9 become "[4,9]",
            // and an empty set becomes "[]", which excludes nothing.
            using (_refreshSkipsGate.EnterScope())
            {
                skipped = "[" + string.Join(',', _unrefreshable) + "]";
                kept = "[" + string.Join(',', _keptWatermarked) + "]";
            }

            bool purchase = false;
            Job? job = await SingleAsync($"""
                SELECT {Columns} FROM "Jobs" j
                WHERE "State" = 'Done' AND "OutputPath" IS NOT NULL AND "Id" NOT IN (SELECT "value" FROM json_each($skipped)) AND {OutputDue}
                ORDER BY "Id" LIMIT 1;
                """, ("$skipped", skipped)).ConfigureAwait(false);

            // Only when no output is due and the license is paid, a watermarked output is looked
            // for instead, leaving out the ones listed in _keptWatermarked. purchase then tells
            // RewriteAsync that this rewrite comes from that second query.
            if (job is null && Paid(licenses.State))
            {
                purchase = true;
                job = await SingleAsync($"""
                    SELECT {Columns} FROM "Jobs" j
                    WHERE "State" = 'Done' AND "OutputPath" IS NOT NULL AND "OutputWatermarked" = 1
                        AND "Id" NOT IN (SELECT "value" FROM json_each($skipped)) AND "Id" NOT IN (SELECT "value" FROM json_each($kept))
                    ORDER BY "Id" LIMIT 1;
                    """, ("$skipped", skipped), ("$kept", kept)).ConfigureAwait(false);
            }

            if (job is null) return false;
            try
            {
                // JobChanged receives the rewritten job with its check count. The count is read
                // with CancellationToken.None, so a stop request does not cut it short.
                Job? j = await RewriteAsync(job, await GetOutputPagesAsync(job.Id).ConfigureAwait(false), purchase, null, stopping).ConfigureAwait(false);
                if (j is not null && JobChanged is { } changed)
                    changed(WithCheckCount(j, await CheckSetsAsync(job.ContentHash, CancellationToken.None).ConfigureAwait(false)));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warn(ex, "Refreshing the Output of {Path} failed", job.Path);
                lock (_refreshSkipsGate) _unrefreshable.Add(job.Id);
            }

            return true;
        }
        finally
        {
            _outputs.Release();
        }
    }

    /// <summary>
    /// True only when an original length is recorded for the job, and then either a watermark would
    /// apply or the output on disk no longer matches its recorded length and write time.
    /// </summary>
    private async Task<bool> KeepsReplacedAsync(Job job, string? watermark) =>
        await OriginalLengthAsync(job.Id).ConfigureAwait(false) is not null
        && (watermark != null || !await IsAsWrittenAsync(job.Id, job.OutputPath, WrittenFile.Output).ConfigureAwait(false));

    /// <summary>
    /// A null result means the output is written without a watermark.
    /// </summary>
    private async Task<string?> WatermarkAsync(CancellationToken ct) =>
        await UnlockedAsync(GatedFeature.CleanOutput, ct).ConfigureAwait(false)
            ? null
            : LocalizationService.Current.GetString("Output.Watermark");

    /// <summary>
    /// Waits for the first published license state so the decision is not made on a default state.
    /// A trial license counts as unlocked only while its counted pages are strictly below
    /// TrialPageCap; reaching the cap locks it.
    /// </summary>
    private async Task<bool> UnlockedAsync(GatedFeature feature, CancellationToken ct)
    {
        await licenses.FirstStatePublished.WaitAsync(ct).ConfigureAwait(false);
        if (!licenses.CanUse(feature)) return false;
        string? trial = licenses.State.TrialLicenseId;
        return trial == null || await TrialPagesAsync(trial, ct).ConfigureAwait(false) < TrialPageCap;
    }

    private string Name(string original, string pattern, IReadOnlyList<RecognizedPage> pages) =>
        JobOutput.Name(original, pattern, pages, licenses.CanUse(GatedFeature.NameTokens));

    /// <summary>
    /// Unlike UnlockedAsync, this does not wait for the first license state. It checks the feature
    /// first and then the trial cap, using the same at-or-above boundary.
    /// </summary>
    public async Task<HotFolderPause> HotFolderPauseAsync(CancellationToken ct = default)
    {
        if (!licenses.CanUse(GatedFeature.HotFolders)) return HotFolderPause.NeedsBusiness;
        string? trial = licenses.State.TrialLicenseId;
        return trial != null && await TrialPagesAsync(trial, ct).ConfigureAwait(false) >= TrialPageCap
            ? HotFolderPause.TrialCap
            : HotFolderPause.None;
    }

    /// <summary>
    /// Paid means a non-default tier, a proof that is valid or in its grace period, and a license
    /// that is not a trial.
    /// </summary>
    private static bool Paid(LicenseState? state) =>
        state is not null
        && state.Tier != default
        && state.ProofState is LicenseProofState.Valid or LicenseProofState.GracePeriod
        && !state.IsTrial;

    /// <summary>
    /// coalesce turns the empty sum into 0 when the license has no rows yet.
    /// </summary>
    private async Task<int> TrialPagesAsync(string trial, CancellationToken ct)
    {
        await using SqliteConnection connection = await connections.OpenAsync(ct).ConfigureAwait(false);
        await using SqliteCommand command = Command(connection, """
            SELECT coalesce(sum("Pages"), 0) FROM "TrialPages" WHERE "LicenseId" = $trial;
            """, ("$trial", trial));
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Counts a document's pages against the current trial license. Nothing is counted when no
    /// trial license is active.
    /// </summary>
    private async Task CountTrialPagesAsync(string hash, int pages)
    {
        string? trial = licenses.State.TrialLicenseId;
        if (trial == null) return;

        await using (SqliteConnection connection = await connections.OpenAsync(CancellationToken.None).ConfigureAwait(false))
        await using (SqliteCommand command = Command(connection, """
            INSERT INTO "TrialPages"("LicenseId", "ContentHash", "Pages") VALUES ($trial, $hash, $pages)
            ON CONFLICT DO NOTHING RETURNING 1;
            """, ("$trial", trial), ("$hash", hash), ("$pages", pages)))
        {
            // When the insert hits a conflict, RETURNING yields no row and the scalar is null. In
            // that case nothing is published and no event fires, so a repeated insert is not
            // counted twice.
            if (await command.ExecuteScalarAsync(CancellationToken.None).ConfigureAwait(false) == null) return;
        }

        int count = await TrialPagesAsync(trial, CancellationToken.None).ConfigureAwait(false);
        await PublishTrialPagesAsync().ConfigureAwait(false);
        // Fires only on the insert that crosses the cap. For example, with a cap of 50, adding 5
        // pages to reach 52 fires (47 < 50 ≤ 52), but a later 3 pages reaching 55 does not (52 is
        // not below 50).
        if (count - pages < TrialPageCap && count >= TrialPageCap) TrialCapReached?.Invoke();
    }

    /// <summary>
    /// The gate makes reads and publications happen one at a time. A read failure is logged and
    /// nothing is published, so callers never see the exception.
    /// </summary>
    private async Task PublishTrialPagesAsync()
    {
        await _trialPagesGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            _trialPages.OnNext(await GetTrialPagesAsync(CancellationToken.None).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Reading the trial page count failed");
        }
        finally
        {
            _trialPagesGate.Release();
        }
    }

    /// <summary>
    /// Returns the job's hot folder settings. When the job has no hot folder, the join yields no
    /// row and the global placement is used.
    /// </summary>
    private async Task<HotFolderOutput> OutputPlacementAsync(long id)
    {
        await using SqliteConnection connection = await connections.OpenAsync(CancellationToken.None).ConfigureAwait(false);
        await using SqliteCommand command = new SqliteSearchSession(connection, null).Command("""
            SELECT h."OutputPlacement", h."OutputFolder", h."OutputNamePattern", h."AfterSuccess", h."BlankSeparators"
            FROM "Jobs" j JOIN "HotFolders" h ON h."Id" = j."HotFolderId" WHERE j."Id" = $id;
            """).WithParameter("$id", id);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(CancellationToken.None).ConfigureAwait(false);
        return await reader.ReadAsync(CancellationToken.None).ConfigureAwait(false)
            ? HotFolderOutput.Read(reader, 0)
            : HotFolderOutput.Global;
    }

    /// <summary>
    /// The WrittenFile name is spliced into the column names, so WrittenFile.Output compares
    /// against "OutputLength" and "OutputLastWriteUtc". A missing file counts as not as written.
    /// </summary>
    private async Task<bool> IsAsWrittenAsync(long id, string path, WrittenFile file)
    {
        FileInfo info = new(path);
        if (!info.Exists) return false;

        string sql = $"""
            SELECT 1 FROM "Jobs" WHERE "Id" = $id AND "{file}Length" = $length AND "{file}LastWriteUtc" = $modified;
            """;
        await using SqliteConnection connection = await connections.OpenAsync(CancellationToken.None).ConfigureAwait(false);
        await using SqliteCommand command = new SqliteSearchSession(connection, null).Command(sql)
            .WithParameter("$id", id)
            .WithParameter("$length", info.Length)
            .WithParameter("$modified", info.LastWriteTimeUtc);
        return await command.ExecuteScalarAsync(CancellationToken.None).ConfigureAwait(false) != null;
    }

    /// <summary>
    /// Stores the new output together with its filing risks, length and write time, so later
    /// IsAsWrittenAsync checks can detect edits. A null shrink keeps the recorded encoding through
    /// coalesce, ShrinkSizes is always cleared, and the page order is stored as JSON, or as null
    /// when none is given.
    /// </summary>
    private async Task<Job?> RecordOutputAsync(long id, string output, DateTime written, bool watermarked, bool notPdfA, long? originalLength, IReadOnlyList<OutputPage>? order = null, PageEncoding? shrink = null)
    {
        FilingRisks filing = await FilingInspection.InspectAsync(output).ConfigureAwait(false);
        FileInfo info = new(output);
        return await SingleAsync($"""
            UPDATE "Jobs" SET "OutputPath" = $output, "OutputWrittenUtc" = $written, "OutputLength" = $length, "OutputLastWriteUtc" = $modified,
                "OutputWatermarked" = $watermarked, "OutputNotPdfA" = $notPdfA, "OutputFilingRisks" = $filing,
                "OriginalLength" = $originalLength, "OutputPages" = $pages, "OutputEncoding" = coalesce($shrink, "OutputEncoding"), "ShrinkSizes" = NULL
            WHERE "Id" = $id
            RETURNING {Columns};
            """,
            ("$id", id),
            ("$output", output),
            ("$written", written),
            ("$length", info.Length),
            ("$modified", info.LastWriteTimeUtc),
            ("$watermarked", watermarked),
            ("$notPdfA", notPdfA),
            ("$filing", (int)filing),
            ("$originalLength", originalLength),
            ("$pages", order == null ? null : JsonSerializer.Serialize(order)),
            ("$shrink", shrink?.ToString())).ConfigureAwait(false);
    }

    /// <summary>
    /// Replacing the original needs all five conditions: the preference is on, the job is not from
    /// a hot folder, no watermark applies, the source is a PDF and the feature is licensed.
    /// </summary>
    private bool ReplacesOriginal(Job job, string? watermark) =>
        preferences.ReplaceOriginal && !job.FromHotFolder && watermark == null && JobOutput.IsPdf(job.Path) &&
        licenses.CanUse(GatedFeature.ReplaceOriginal);

    /// <summary>
    /// Takes the later of the recorded and preferred encodings in enum order, so a job already
    /// recorded at a later encoding is never moved back to an earlier one.
    /// </summary>
    private PageEncoding PageEncodingOf(Job job)
    {
        PageEncoding preferred = !job.FromScan && !preferences.SmallerImages ? PageEncoding.Original : PageEncoding.Smaller;
        return job.OutputEncoding is { } recorded && recorded > preferred ? recorded : preferred;
    }

    /// <summary>
    /// Scan jobs take the run length from their scan file. Hot folder jobs use their folder's
    /// setting and other jobs the global preference, giving a run of 1 or null, where null means no
    /// separator run applies.
    /// </summary>
    private async Task<int?> BlankSeparatorRunAsync(Job? job)
    {
        if (job is { FromScan: true }) return ScanFile.BlankSeparatorRun(job.Path);
        if (job is { FromHotFolder: true })
            return (await OutputPlacementAsync(job.Id).ConfigureAwait(false)).BlankSeparators ? 1 : null;
        return preferences.BlankSeparators ? 1 : null;
    }

    /// <summary>
    /// Yields the 1-based numbers of dropped pages that form consecutive runs at least run long.
    /// The loop goes one past the last page so a trailing run is still flushed. For example,
    /// dropped flags F,T,T,F,T with run 2 yield 2 and 3; the final single dropped page is too short
    /// a run and is skipped.
    /// </summary>
    private static IEnumerable<int> BlankRuns(IReadOnlyList<RecognizedPage> pages, int run)
    {
        int blanks = 0;
        for (int number = 1; number <= pages.Count + 1; number++)
        {
            if (number <= pages.Count && pages[number - 1].Dropped)
            {
                blanks++;
                continue;
            }

            if (blanks >= run)
            {
                for (int page = number - blanks; page < number; page++) yield return page;
            }
            blanks = 0;
        }
    }

    /// <summary>
    /// The as cast yields null both when the column is NULL and when no row exists.
    /// </summary>
    private async Task<long?> OriginalLengthAsync(long id)
    {
        await using SqliteConnection connection = await connections.OpenAsync(CancellationToken.None).ConfigureAwait(false);
        await using SqliteCommand command = new SqliteSearchSession(connection, null).Command("""
            SELECT "OriginalLength" FROM "Jobs" WHERE "Id" = $id;
            """).WithParameter("$id", id);
        return await command.ExecuteScalarAsync(CancellationToken.None).ConfigureAwait(false) as long?;
    }

    /// <summary>
    /// Records the text file's path with its length and write time, which the same kind of
    /// as-written comparison can later use.
    /// </summary>
    private Task<Job?> RecordTextAsync(long id, string text)
    {
        FileInfo info = new(text);
        return SingleAsync($"""
            UPDATE "Jobs" SET "TextPath" = $text, "TextLength" = $length, "TextLastWriteUtc" = $modified
            WHERE "Id" = $id
            RETURNING {Columns};
            """, ("$id", id), ("$text", text), ("$length", info.Length), ("$modified", info.LastWriteTimeUtc));
    }

    /// <summary>
    /// Only records intent and writes no files. Each format gets the path stem plus extension and
    /// is marked Pending if it can be exported or Locked if not. INSERT OR REPLACE overwrites the
    /// earlier row for the same job and format.
    /// </summary>
    private async Task<IReadOnlyList<JobExport>> ChooseExportsAsync(long id, IReadOnlyList<ExportFormat> formats, string stem)
    {
        List<JobExport> exports = [];
        foreach (ExportFormat format in formats)
        {
            ExportState state = await CanExportAsync(format, CancellationToken.None).ConfigureAwait(false)
                ? ExportState.Pending
                : ExportState.Locked;
            await ExecuteAsync("""
                INSERT OR REPLACE INTO "JobExports"("JobId", "Format", "State", "Path") VALUES ($id, $format, $state, $path);
                """, CancellationToken.None,
                ("$id", id), ("$format", format.Id), ("$state", state.ToString()), ("$path", stem + "." + format.Extension)).ConfigureAwait(false);
            exports.Add(new JobExport(format.Id, state, null));
        }
        return exports;
    }

    /// <summary>
    /// Writes each export immediately, and the resulting state records how it went: Locked when the
    /// format cannot be exported, Empty when ReadExportAsync returns null, Written on success, and
    /// Failed with the exception message. Length and write time are stored only for Written files.
    /// </summary>
    private async Task<IReadOnlyList<JobExport>> WriteExportsAsync(Job job, IReadOnlyList<ExportFormat> formats, string stem, bool overwrite)
    {
        List<JobExport> exports = [];
        foreach (ExportFormat format in formats)
        {
            string path = stem + "." + format.Extension;
            ExportState state = ExportState.Locked;
            string? message = null;
            if (await CanExportAsync(format, CancellationToken.None).ConfigureAwait(false))
            {
                try
                {
                    state = ExportState.Empty;
                    byte[]? bytes = await ReadExportAsync(job, format, CancellationToken.None).ConfigureAwait(false);
                    if (bytes != null)
                    {
                        await JobOutput.WriteExportToAsync(path, bytes, overwrite, CancellationToken.None).ConfigureAwait(false);
                        state = ExportState.Written;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Warn(ex, "Writing the {Format} Export of {Path} failed", format.Id, job.Path);
                    message = ex.Message;
                    state = ExportState.Failed;
                }
            }

            FileInfo? written = state == ExportState.Written ? new FileInfo(path) : null;
            await ExecuteAsync("""
                INSERT OR REPLACE INTO "JobExports"("JobId", "Format", "State", "Path", "Length", "LastWriteUtc", "Message")
                VALUES ($id, $format, $state, $path, $length, $modified, $message);
                """, CancellationToken.None,
                ("$id", job.Id), ("$format", format.Id), ("$state", state.ToString()), ("$path", path),
                ("$length", written?.Length), ("$modified", written?.LastWriteTimeUtc), ("$message", message)).ConfigureAwait(false);
            exports.Add(new JobExport(format.Id, state, message));
        }
        return exports;
    }

    /// <summary>
    /// Releases once no matter how many exports are pending; the loop drains them through
    /// DequeueExportAsync until none remain.
    /// </summary>
    private void WakeExports(IReadOnlyList<JobExport> exports)
    {
        if (exports.Any(export => export.State == ExportState.Pending)) _exportsWake.Release();
    }

    /// <summary>
    /// Keeps dequeuing until nothing is left and then sleeps until woken. After a failure it logs
    /// and waits for the next wake rather than retrying at once. Cancellation ends the loop quietly
    /// only when stopping was requested.
    /// </summary>
    private async Task ExportAsync()
    {
        CancellationToken stopping = _stopping.Token;
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    if (!await DequeueExportAsync(stopping).ConfigureAwait(false))
                        await _exportsWake.WaitAsync(stopping).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Error(ex, "The Export loop failed; it waits for the next Job");
                    await _exportsWake.WaitAsync(stopping).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// First deletes Document rows that no job's content hash references, then reads the hashes
    /// still in use. Thumbnails are named by hash, so any .jpg whose name is not one of these
    /// hashes is deleted; delete failures are logged and skipped.
    /// </summary>
    private async Task ForgetUnreferencedDocumentsAsync()
    {
        HashSet<string> carried = [];
        await using (SqliteConnection connection = await connections.OpenAsync(CancellationToken.None).ConfigureAwait(false))
        await using (SqliteCommand command = new SqliteSearchSession(connection, null).Command("""
            DELETE FROM "Documents" WHERE "Hash" NOT IN (SELECT "ContentHash" FROM "Jobs" WHERE "ContentHash" IS NOT NULL);
            SELECT DISTINCT "ContentHash" FROM "Jobs" WHERE "ContentHash" IS NOT NULL;
            """))
        await using (SqliteDataReader reader = await command.ExecuteReaderAsync(CancellationToken.None).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(CancellationToken.None).ConfigureAwait(false)) carried.Add(reader.GetString(0));
        }

        if (!Directory.Exists(_thumbnails)) return;
        foreach (string thumbnail in Directory.EnumerateFiles(_thumbnails, "*.jpg"))
        {
            if (carried.Contains(Path.GetFileNameWithoutExtension(thumbnail))) continue;
            try
            {
                File.Delete(thumbnail);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Info(ex, "Deleting the thumbnail {Path} failed", thumbnail);
            }
        }
    }

    /// <summary>
    /// Loads the recognized pages and words stored for the content hash and builds the check sets
    /// from them.
    /// </summary>
    private async Task<Dictionary<string, IReadOnlyList<CheckWord>?>> CheckSetsAsync(string? hash, CancellationToken ct = default)
    {
        (List<OcrPage> pages, HashSet<DocumentWord> words) = await RecognizedAsync(hash, ct).ConfigureAwait(false);
        return CheckSets(pages, words);
    }
}
