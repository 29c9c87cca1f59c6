/*
 * Runs the queue's background side against the SQLite job store. RunAsync loops: it claims the
 * next queued job, processes it, tries one refresh and sleeps on _wake when neither found work.
 * ConvertAsync and RunBetweenJobsAsync hold the same _recognizing semaphore as the loop, so at
 * most one of them works at a time. Claims and command-line inserts also take _gate and set
 * _running while holding it. ReviewAsync writes reviews in one transaction and then re-announces
 * the affected done jobs and wakes the loop. Dispose cancels _stopping and waits briefly for the
 * loop and export tasks.
 */
using Core.Data;
using Core.Services.Export;
using Microsoft.Data.Sqlite;
using ReactiveUI.Primitives;

namespace Core.Queue;

public sealed partial class ProcessingQueue : IDisposable
{
    /// <summary>
    /// Stores the final texts of reviewed words into <c>Reviews</c> and marks their documents reviewed;
    /// a null final text deletes the word's review, and a blank one is rejected.
    /// </summary>
    public async Task ReviewAsync(
        IReadOnlyCollection<(DocumentWord Word, string? Final)> reviews, CancellationToken ct = default)
    {
        // Null means delete, so only non-null texts are checked; an empty string counts as blank
        // because All is true on an empty sequence. Checking first means nothing is written when
        // any entry is bad.
        if (reviews.Any(review => review.Final is not null && review.Final.All(char.IsWhiteSpace)))
        {
            throw new ArgumentException("A final text is blank.", nameof(reviews));
        }

        // One transaction keeps every page all-or-nothing.
        var decided = DateTime.UtcNow;
        await using (var connection = await connections.OpenAsync(ct).ConfigureAwait(false))
        {
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
            var session = new SqliteSearchSession(connection, transaction);
            // Grouping by document and page lets the page layout be read at most once per page,
            // however many words of it are reviewed.
            foreach (var page in reviews.GroupBy(review => (review.Word.ContentHash, review.Word.Page)))
            {
                // Stays null until the page's first non-null review, so a page with only deletions
                // never reads its layout and needs no stored recognized page.
                int? wordCount = null;
                foreach (var (word, untrimmed) in page)
                {
                    if (untrimmed is null)
                    {
                        // changes() counts the rows changed by the DELETE just before it, so the
                        // document is stamped only when a review row really existed; deleting a
                        // missing review changes nothing.
                        await using var delete = session.Command("""
                            DELETE FROM "Reviews" WHERE "ContentHash" = $hash AND "Page" = $page AND "Ordinal" = $ordinal;
                            UPDATE "Documents" SET "ReviewedUtc" = $decided WHERE "Hash" = $hash AND changes() > 0;
                            """)
                            .WithParameter("$hash", word.ContentHash)
                            .WithParameter("$page", word.Page)
                            .WithParameter("$ordinal", word.Ordinal)
                            .WithParameter("$decided", decided);
                        await delete.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                        // Deletions skip the ordinal range check below.
                        continue;
                    }

                    if (wordCount is null)
                    {
                        await using var layout = session
                            .Command("""SELECT "Layout" FROM "Pages" WHERE "ContentHash" = $hash AND "Number" = $page AND "Source" = 'Recognized';""")
                            .WithParameter("$hash", page.Key.ContentHash)
                            .WithParameter("$page", page.Key.Page);
                        // The word count is the sum over text lines; lines of 3 and 4 words give
                        // 7, so ordinals 0 to 6 are valid. A missing recognized page throws inside
                        // the transaction, which is then disposed uncommitted, so the earlier
                        // writes of this call are rolled back.
                        wordCount = PageLayoutJson
                            .Deserialize(await layout.ExecuteScalarAsync(ct).ConfigureAwait(false) as string ?? throw new ArgumentException(
                                $"Page {page.Key.Page} of {page.Key.ContentHash} is no stored recognized page.", nameof(reviews)))
                            .TextLines().Sum(line => line.Words.Count);
                    }

                    // Checked against the page layout because the Reviews row itself would accept
                    // any ordinal.
                    if (word.Ordinal < 0 || word.Ordinal >= wordCount.Value)
                    {
                        throw new ArgumentOutOfRangeException(nameof(reviews), $"Page {word.Page} has no word {word.Ordinal}.");
                    }

                    // The upsert replaces an existing review's text; the stored value is trimmed,
                    // and cannot be empty because blank texts were rejected above.
                    await using var insert = session.Command("""
                        INSERT INTO "Reviews"("ContentHash", "Page", "Ordinal", "FinalText") VALUES ($hash, $page, $ordinal, $final)
                        ON CONFLICT ("ContentHash", "Page", "Ordinal") DO UPDATE SET "FinalText" = excluded."FinalText";
                        UPDATE "Documents" SET "ReviewedUtc" = $decided WHERE "Hash" = $hash;
                        """)
                        .WithParameter("$hash", word.ContentHash)
                        .WithParameter("$page", word.Page)
                        .WithParameter("$ordinal", word.Ordinal)
                        .WithParameter("$final", untrimmed.Trim())
                        .WithParameter("$decided", decided);
                    await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }

            // Nothing is visible to other connections until here; an exception or cancellation
            // before it discards every page's changes.
            await transaction.CommitAsync(ct).ConfigureAwait(false);
        }

        // Runs only after the commit and after the connection is closed, so listeners read the
        // committed reviews.
        await ReviewsChangedAsync([.. reviews.Select(review => review.Word)]).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the reviews of the named words and marks their documents reviewed.
    /// </summary>
    /// <param name="words">The words whose reviews are deleted; rows that do not exist are no-ops.</param>
    /// <param name="ct">Cancels the operation.</param>
    /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
    public Task DeleteReviewsAsync(IReadOnlyCollection<DocumentWord> words, CancellationToken ct = default) =>
        ReviewAsync([.. words.Select(word => (word, (string?)null))], ct);

    /// <summary>
    /// Clears the refresh skips, announces the done jobs of the reviewed <paramref name="words"/>' documents
    /// again with their check counts, and wakes the loop.
    /// </summary>
    private async Task ReviewsChangedAsync(IReadOnlyCollection<DocumentWord> words)
    {
        // Clearing every skip, not just the reviewed documents' ones, lets the next refresh pass
        // retry all documents.
        lock (_refreshSkipsGate)
        {
            _unrefreshable.Clear();
        }

        // Distinct makes each document re-announced once even when many of its words were
        // reviewed.
        foreach (var hash in words.Select(word => word.ContentHash).Distinct())
        {
            // CancellationToken.None is used because the reviews are already committed and the
            // announcements should not stop halfway.
            var checks = await CheckSetsAsync(hash, CancellationToken.None).ConfigureAwait(false);
            await using var connection = await connections.OpenAsync(CancellationToken.None).ConfigureAwait(false);
            var session = new SqliteSearchSession(connection, null);
            await using var command = session.Command("""
                SELECT "Id", "Path", "FileName", "Priority", "State", "EnqueuedUtc", "StartedUtc", "FinishedUtc", "ContentHash",
                "PageCount", "PagesDone", "OutputPath", "FailureReason", "OutputWrittenUtc", "OutputWatermarked", "TextPath",
                "OriginalSigned", "OutputNotPdfA", "OutputLength", "OutputFilingRisks", "Origin", "OriginalLength",
                (SELECT json_group_array(json_array("Format", "State", "Message") ORDER BY rowid) FROM "JobExports" WHERE "JobId" = "Id"),
                json_array_length("OutputPages"), "OutputEncoding", "ShrinkSizes" FROM "Jobs" WHERE "State" = 'Done' AND "ContentHash" = $hash;
                """).WithParameter("$hash", hash);
            // Only Done jobs are announced, each carrying the check sets of its document.
            foreach (var job in await ReadJobsAsync(command, CancellationToken.None).ConfigureAwait(false))
            {
                JobChanged?.Invoke(WithCheckCount(job, checks));
            }
        }

        // Releasing _wake lets a loop sleeping in RunAsync start another pass that can refresh the
        // reviewed documents.
        _wake.Release();
    }

    /// <summary>
    /// Runs <paramref name="work"/> under the same lease as the job processing, so it never overlaps a job.
    /// </summary>
    public async Task RunBetweenJobsAsync(Func<CancellationToken, Task> work)
    {
        // Waiting on the stopping token makes this throw OperationCanceledException once Dispose
        // has run, instead of waiting forever.
        await _recognizing.WaitAsync(_stopping.Token).ConfigureAwait(false);
        try
        {
            await work(_stopping.Token).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failing work item does not block the loop.
            _recognizing.Release();
        }
    }

    /// <summary>
    /// Converts one file into the <paramref name="formats"/> in <paramref name="output"/> as a command-line job
    /// that is processed at once, ahead of the queue.
    /// </summary>
    /// <returns>Null when the file is already queued or processing; otherwise the run's jobs, or the job as stored, or an empty list.</returns>
    public async Task<IReadOnlyList<Job>?> ConvertAsync(string path, string output,
        IReadOnlyList<ExportFormat> formats, bool overwrite, CancellationToken ct = default)
    {
        // The lease is taken before _gate, the same order RunAsync uses before ClaimNextAsync,
        // which keeps the two locks in one order.
        await _recognizing.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Job? job;
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var now = DateTime.UtcNow;
                // The row is inserted only when no queued or processing job has the same full
                // path; otherwise RETURNING yields no row and SingleAsync gives null. It starts as
                // Processing with CommandLine set, so ClaimNextAsync, which picks only Queued
                // rows, never takes it.
                job = await SingleAsync("""
                    INSERT INTO "Jobs"("Path", "FileName", "Priority", "State", "EnqueuedUtc", "StartedUtc", "CommandLine")
                    SELECT $path, $name, $priority, 'Processing', $now, $now, 1
                    WHERE NOT EXISTS (SELECT 1 FROM "Jobs" WHERE "Path" = $path AND "State" IN ('Queued', 'Processing'))
                    RETURNING "Id", "Path", "FileName", "Priority", "State", "EnqueuedUtc", "StartedUtc", "FinishedUtc", "ContentHash",
                    "PageCount", "PagesDone", "OutputPath", "FailureReason", "OutputWrittenUtc", "OutputWatermarked", "TextPath",
                    "OriginalSigned", "OutputNotPdfA", "OutputLength", "OutputFilingRisks", "Origin", "OriginalLength",
                    (SELECT json_group_array(json_array("Format", "State", "Message") ORDER BY rowid) FROM "JobExports" WHERE "JobId" = "Id"),
                    json_array_length("OutputPages"), "OutputEncoding", "ShrinkSizes";
                    """,
                        ("$path", Path.GetFullPath(path)), ("$name", Path.GetFileName(path)),
                        ("$priority", (int)JobPriority.User), ("$now", now))
                    .ConfigureAwait(false);
                if (job is null)
                {
                    return null;
                }

                // Set under _gate, as in ClaimNextAsync, and linked to the caller's token so
                // either side can cancel the run.
                _running = (job.Id, CancellationTokenSource.CreateLinkedTokenSource(ct));
            }
            finally
            {
                _gate.Release();
            }

            JobChanged?.Invoke(job);
            try
            {
                // The output folder is made absolute like the input path before processing.
                var split = await ProcessAsync(job, ct, new ConversionTarget(Path.GetFullPath(output), formats, overwrite))
                    .ConfigureAwait(false);
                // A non-empty result is returned as is; an empty one falls through to re-read the
                // stored row.
                if (split.Count > 0)
                {
                    return split;
                }
            }
            finally
            {
                // Only a row still Processing is failed as interrupted.
                await ExecuteAsync("""
                    UPDATE "Jobs" SET "State" = 'Failed', "FailureReason" = 'Interrupted', "FinishedUtc" = $now
                    WHERE "Id" = $id AND "State" = 'Processing';
                    """, CancellationToken.None, ("$id", job.Id), ("$now", DateTime.UtcNow)).ConfigureAwait(false);
            }

            // Re-read after the finally, which may have just marked the row Failed, so the caller
            // gets the row as stored.
            job = await SingleAsync("""
                SELECT "Id", "Path", "FileName", "Priority", "State", "EnqueuedUtc", "StartedUtc", "FinishedUtc", "ContentHash",
                "PageCount", "PagesDone", "OutputPath", "FailureReason", "OutputWrittenUtc", "OutputWatermarked", "TextPath",
                "OriginalSigned", "OutputNotPdfA", "OutputLength", "OutputFilingRisks", "Origin", "OriginalLength",
                (SELECT json_group_array(json_array("Format", "State", "Message") ORDER BY rowid) FROM "JobExports" WHERE "JobId" = "Id"),
                json_array_length("OutputPages"), "OutputEncoding", "ShrinkSizes" FROM "Jobs" WHERE "Id" = $id;
                """, ("$id", job.Id))
                .ConfigureAwait(false);
            // An empty list means the row no longer exists.
            return job is null ? [] : [job];
        }
        finally
        {
            _recognizing.Release();
        }
    }

    public void Dispose()
    {
        // Cancelling first lets the loop and the export task leave their waits before WaitAll
        // starts.
        _stopping.Cancel();
        var stopped = true;
        try
        {
            // OfType drops tasks that were never started. WaitAll returns false on timeout;
            // stopped starts true so an AggregateException still leads to disposal.
            stopped = Task.WaitAll([.. new Task?[] { _loop, _exporting }.OfType<Task>()], TimeSpan.FromSeconds(5));
        }
        catch (AggregateException ex)
        {
            Log.Warn(ex, "The processing queue stopped with an error");
        }

        // A task that outlived the wait may still use the token, so the source is disposed only once every task stopped.
        if (stopped)
        {
            _stopping.Dispose();
        }
    }

    private async Task RunAsync()
    {
        // The token is read once so later code does not touch the source after Dispose has
        // disposed it.
        var stopping = _stopping.Token;
        try
        {
            // Reconcile a crash's rows first: the interrupted command-line job fails, the rest requeue.
            await ExecuteAsync("""
                UPDATE "Jobs" SET "State" = 'Failed', "FailureReason" = 'Interrupted', "FinishedUtc" = $now
                WHERE "State" = 'Processing' AND "CommandLine" = 1;
                UPDATE "Jobs" SET "State" = 'Queued' WHERE "State" = 'Processing';
                """, stopping, ("$now", DateTime.UtcNow)).ConfigureAwait(false);

            // Best effort.
            try
            {
                // Only non-cancellation errors are swallowed below; cancellation reaches the outer
                // handler and ends the loop.
                await ForgetUnreferencedDocumentsAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Error(ex, "The processing queue could not forget unreferenced documents at startup");
            }

            // While the loop runs, each license state change wakes it and starts
            // PublishTrialPagesAsync without awaiting it; the subscription ends when RunAsync
            // returns.
            using var subscription = licenses.StateChanged.Subscribe(state =>
            {
                _wake.Release();
                _ = PublishTrialPagesAsync();
            });
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    // The lease covers only the claim and the processing, and is released before
                    // refreshing, so RunBetweenJobsAsync and ConvertAsync can run between jobs.
                    await _recognizing.WaitAsync(stopping).ConfigureAwait(false);
                    Job? job;
                    try
                    {
                        job = await ClaimNextAsync(stopping).ConfigureAwait(false);
                        if (job is not null)
                        {
                            await ProcessAsync(job, stopping).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        _recognizing.Release();
                    }

                    // A pass that neither processed a job nor refreshed anything waits for a wake-up.
                    if (!await RefreshNextAsync(stopping).ConfigureAwait(false) && job is null)
                    {
                        // RefreshNextAsync is called on every pass before job is checked, so a
                        // refresh runs even after a processed job.
                        await _wake.WaitAsync(stopping).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Waiting for a wake-up after an error keeps a repeating failure from spinning
                    // the loop.
                    Log.Error(ex, "The processing queue failed; it waits for the next Job");
                    await _wake.WaitAsync(stopping).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // Cancellation is the shutdown signal.
        }
    }

    /// <summary>
    /// Picks the lowest Priority, then the oldest EnqueuedUtc, then the lowest Id. Background jobs
    /// are skipped while the hot folder pause is anything but None. The single UPDATE with a
    /// subquery, run under _gate, claims and marks the row in one step.
    /// </summary>
    private async Task<Job?> ClaimNextAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Job? job = await SingleAsync("""
                UPDATE "Jobs" SET "State" = 'Processing', "StartedUtc" = $now
                WHERE "Id" = (SELECT "Id" FROM "Jobs" WHERE "State" = 'Queued' AND ("Priority" <> $background OR NOT $paused)
                    ORDER BY "Priority", "EnqueuedUtc", "Id" LIMIT 1)
                RETURNING "Id", "Path", "FileName", "Priority", "State", "EnqueuedUtc", "StartedUtc", "FinishedUtc", "ContentHash",
                "PageCount", "PagesDone", "OutputPath", "FailureReason", "OutputWrittenUtc", "OutputWatermarked", "TextPath",
                "OriginalSigned", "OutputNotPdfA", "OutputLength", "OutputFilingRisks", "Origin", "OriginalLength",
                (SELECT json_group_array(json_array("Format", "State", "Message") ORDER BY rowid) FROM "JobExports" WHERE "JobId" = "Id"),
                json_array_length("OutputPages"), "OutputEncoding", "ShrinkSizes";
                """, ("$now", DateTime.UtcNow), ("$background", (int)JobPriority.Background),
                ("$paused", await HotFolderPauseAsync(ct).ConfigureAwait(false) != HotFolderPause.None)).ConfigureAwait(false);
            if (job is not null)
            {
                // Records the claimed job and a cancellation source linked to the loop's token, as
                // ConvertAsync does.
                _running = (job.Id, CancellationTokenSource.CreateLinkedTokenSource(ct));
            }

            return job;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Deletes the output and the text file of <paramref name="stack"/>; a failure is logged.</summary>
    private static void Forget(Job stack)
    {
        try
        {
            // If deleting the output throws, the text file is left in place because the catch ends
            // the method.
            File.Delete(stack.OutputPath);
            if (stack.TextPath is { } textPath)
            {
                File.Delete(textPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn(ex, "Deleting the first document's Output of {Path} failed", stack.Path);
        }
    }

    /// <summary>
    /// Stamps the finish time and saves through SaveAsync, which also announces the job.
    /// </summary>
    private Task<Job> FailAsync(Job job, JobFailure reason) =>
        SaveAsync(job with { State = JobState.Failed, FailureReason = reason, FinishedUtc = DateTime.UtcNow });

    /// <summary>
    /// Deletes the source or moves it into the <see cref="ProcessedFolder"/> beside it, as <paramref name="action"/> says.
    /// </summary>
    /// <returns>The moved file's path, or <paramref name="path"/> when it was not moved or the action failed.</returns>
    private static string AfterSuccess(string path, HotFolderAfterSuccess action)
    {
        try
        {
            // After a delete the method returns the original path, since only Move goes on.
            if (action == HotFolderAfterSuccess.Delete)
            {
                File.Delete(path);
            }

            if (action != HotFolderAfterSuccess.Move)
            {
                return path;
            }

            // The processed folder is created beside the source if needed, and the moved file's
            // path comes from JobOutput.MoveInto.
            return JobOutput.MoveInto(path,
                Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(path)!, ProcessedFolder)).FullName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn(ex, "{Action} of {Path} after its Output failed", action, path);
            return path;
        }
    }

    /// <summary>Records one page's conversion time, keeping the most recent <see cref="TimedPages"/>.</summary>
    private void TimePage(TimeSpan elapsed)
    {
        // The queue is its own lock, so every reader of _pageSeconds must lock on it too.
        lock (_pageSeconds)
        {
            // When full, the oldest time is dropped before the new one is added, so this method
            // never grows the queue past TimedPages.
            if (_pageSeconds.Count == TimedPages)
            {
                _pageSeconds.Dequeue();
            }

            _pageSeconds.Enqueue(elapsed.TotalSeconds);
        }
    }

    /// <summary>
    /// Returns every queued row in no particular order.
    /// </summary>
    private async Task<IReadOnlyList<Job>> QueuedAsync()
    {
        await using var connection = await connections.OpenAsync(CancellationToken.None).ConfigureAwait(false);
        await using var command = new SqliteSearchSession(connection, null).Command("""
            SELECT "Id", "Path", "FileName", "Priority", "State", "EnqueuedUtc", "StartedUtc", "FinishedUtc", "ContentHash",
            "PageCount", "PagesDone", "OutputPath", "FailureReason", "OutputWrittenUtc", "OutputWatermarked", "TextPath",
            "OriginalSigned", "OutputNotPdfA", "OutputLength", "OutputFilingRisks", "Origin", "OriginalLength",
            (SELECT json_group_array(json_array("Format", "State", "Message") ORDER BY rowid) FROM "JobExports" WHERE "JobId" = "Id"),
            json_array_length("OutputPages"), "OutputEncoding", "ShrinkSizes" FROM "Jobs" WHERE "State" = 'Queued';
            """);
        return await ReadJobsAsync(command, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Writes <paramref name="job"/>'s row and announces it.</summary>
    private async Task<Job> SaveAsync(Job job)
    {
        // Only the listed columns are written; Priority, EnqueuedUtc, exports and the other output
        // fields keep their stored values. Enum values are stored by name, matching the 'Done' and
        // 'Failed' texts used in the queries.
        await ExecuteAsync("""
            UPDATE "Jobs" SET "Path" = $path, "State" = $state, "StartedUtc" = $started, "FinishedUtc" = $finished,
                "ContentHash" = $hash, "PageCount" = $pages, "PagesDone" = $done, "OutputPath" = $output,
                "FailureReason" = $reason, "OutputWrittenUtc" = $written, "OriginalSigned" = $signed
            WHERE "Id" = $id;
            """, CancellationToken.None,
            ("$id", job.Id),
            ("$path", job.Path),
            ("$state", job.State.ToString()),
            ("$started", job.StartedUtc),
            ("$finished", job.FinishedUtc),
            ("$hash", job.ContentHash),
            ("$pages", job.PageCount),
            ("$done", job.PagesDone),
            ("$output", job.OutputPath),
            ("$reason", job.FailureReason?.ToString()),
            ("$written", job.OutputWrittenUtc),
            ("$signed", job.OriginalSigned)).ConfigureAwait(false);
        // Announced after the write, so listeners that re-read the row see the new values.
        JobChanged?.Invoke(job);
        return job;
    }
}
