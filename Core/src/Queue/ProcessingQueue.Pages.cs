/*
 * Reads and edits what a recognized Document is filed as. ReadOutputAsync returns the stored
 * output file as it stands, or rebuilds it from the recognized pages, page sources, watermark and
 * recorded page order. ReadExportAsync writes other formats from the same pages and order. Page
 * edits (move, rotate, delete, set) all pass through ChangePagesAsync, and ShrinkToFitAsync runs
 * its rewrites under the same _outputs gate, so output rewrites for a Job happen one at a time.
 * The viewer and check readers join stored page layouts, reader-settled texts and check sets, all
 * keyed by content hash rather than by Job row.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.Json;
using Core.Data;
using Core.Services;
using Core.Services.Export;
using Core.Services.Licensing;
using Core.Services.Recognition;
using Microsoft.Data.Sqlite;

namespace Core.Queue;

// Reading what recognition made of Documents: the pages, the words their readers are checking, and
// what each Document was filed as.
public sealed partial class ProcessingQueue : IDisposable
{
    // The file the Job is filed under. A hot-folder Job's output is read as it stands.
    public async Task<byte[]> ReadOutputAsync(Job job, CancellationToken ct = default)
    {
        // Hot-folder output skips the original-length and due checks entirely and is never rebuilt
        // here.
        if (job.FromHotFolder)
        {
            return await File.ReadAllBytesAsync(job.OutputPath, ct).ConfigureAwait(false);
        }

        // writable is true when no original length is recorded, or when IsAsWrittenAsync reports
        // the output file unchanged; otherwise the file is returned as it stands.
        long? originalLength = await OriginalLengthAsync(job.Id).ConfigureAwait(false);
        bool writable = !originalLength.HasValue || await IsAsWrittenAsync(job.Id, job.OutputPath, WrittenFile.Output).ConfigureAwait(false);

        // An output still as written and not due for rewriting is returned as it is, as long as
        // it meets the archival preference.
        if (!writable || await SingleAsync($"SELECT {Columns} FROM \"Jobs\" j WHERE \"Id\" = $id AND {OutputDue};", ("$id", job.Id)).ConfigureAwait(false) is null)
        {
            // Reached when the output is not writable, or when no row matches the OutputDue
            // condition for this Id.
            byte[] stamped = await File.ReadAllBytesAsync(job.OutputPath, ct).ConfigureAwait(false);
            // A due-free output is still rebuilt when archival output is preferred and the stamped
            // bytes are not archival; the rebuild below then runs although nothing was due.
            if (!writable || !preferences.ArchivalPdf || JobOutput.IsArchival(job.Path, stamped))
            {
                return stamped;
            }
        }

        // Everything the rebuild needs is gathered before the stream opens; order stays null when
        // the Job records no page order.
        string hash = job.ContentHash;
        string? watermark = await WatermarkAsync(ct).ConfigureAwait(false);
        IReadOnlyList<RecognizedPage> pages = await GetPagesAsync(hash, ct).ConfigureAwait(false);
        Dictionary<int, PageSource> sources = await PageSourcesAsync(hash).ConfigureAwait(false);
        IReadOnlyList<OutputPage>? order = await GetOutputPagesAsync(job.Id).ConfigureAwait(false);

        MemoryStream output = new();
        try
        {
            // The writer closes over output, so whichever path is chosen below fills the same
            // stream.
            Func<string, Task<bool>> writeOutput = path =>
                WriteOutputAsync(job, path, originalLength, output, pages, sources, watermark, order, ct);
            // With an original length recorded, FromReplacedAsync is handed the source path, that
            // length and the writer; without one the writer is called on job.Path directly.
            await (originalLength is { } length
                    ? JobOutput.FromReplacedAsync(job.Path, length, writeOutput, ct)
                    : writeOutput(job.Path))
                .ConfigureAwait(false);
            // ToArray copies the bytes out before the finally block disposes the stream.
            return output.ToArray();
        }
        finally
        {
            output.Dispose();
        }
    }

    // Whether a Document can be filed in a format.
    public async Task<bool> CanExportAsync(ExportFormat format, CancellationToken ct = default)
        => format.Gate is not { } gate || await UnlockedAsync(gate, ct).ConfigureAwait(false);

    // The bytes a Document is filed as.
    public async Task<byte[]> ReadExportAsync(Job job, ExportFormat format, CancellationToken ct = default)
    {
        // The export uses the recorded order when there is one, and the Job's OriginalLength
        // travels with the document.
        IReadOnlyList<RecognizedPage> pages = await GetPagesAsync(job.ContentHash, ct).ConfigureAwait(false);
        IReadOnlyList<OutputPage>? order = await GetOutputPagesAsync(job.Id).ConfigureAwait(false);
        RecognizedDocument document = new(job.Path, pages, order) { OriginalLength = job.OriginalLength };
        // format.Write runs on the thread pool; the token only stops it from starting.
        return await Task.Run(() => format.Write(document), ct).ConfigureAwait(false);
    }

    // The Document's pages as the viewer shows them, with the words to check marked.
    public async Task<IReadOnlyList<DocumentPage>> GetDocumentPagesAsync(
        string contentHash, CancellationToken ct = default)
    {
        // A hash with no check set gives an empty list, so no word on any page is marked.
        IReadOnlyDictionary<string, IReadOnlyList<CheckWord>> sets = await CheckSetsAsync(contentHash, ct).ConfigureAwait(false);
        IReadOnlyList<CheckWord> checks = sets.GetValueOrDefault(contentHash) ?? [];

        // The texts readers settled, by page and word.
        Dictionary<(int Page, int Word), string> finals = await FinalTextsAsync(contentHash, ct).ConfigureAwait(false);

        await using SqliteConnection connection = await connections.OpenAsync(ct).ConfigureAwait(false);
        // The left join keeps pages that have no origin row; their file name is read as null.
        await using SqliteCommand command = new SqliteSearchSession(connection).Command("""
            SELECT p."Number", p."Layout", p."Source", o."FileName" FROM "Pages" p
            LEFT JOIN "PageOrigins" o ON o."ContentHash" = p."ContentHash" AND o."Number" = p."Number"
            WHERE p."ContentHash" = $hash ORDER BY p."Number";
            """).WithParameter("$hash", contentHash);
        List<DocumentPage> pages = [];
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Each page filters the whole check list by page number, and Reviewed lays the settled
            // texts over the stored layout.
            int number = reader.GetInt32(0);
            pages.Add(new DocumentPage(number,
                Reviewed(PageLayoutJson.Deserialize(reader.GetString(1)), number, finals),
                checks.Where(word => word.Page == number).Select(word => word.Ordinal).ToHashSet(),
                Enum.Parse<PageSource>(reader.GetString(2)),
                reader.IsDBNull(3) ? null : reader.GetString(3)));
        }

        return pages;
    }

    // The Document's pages in the order and turns it is filed with.
    public async Task<IReadOnlyList<DocumentPage>> GetDocumentPagesAsync(Job job, CancellationToken ct = default)
    {
        IReadOnlyList<DocumentPage> pages = await GetDocumentPagesAsync(job.ContentHash, ct).ConfigureAwait(false);
        IReadOnlyList<OutputPage>? order = await GetOutputPagesAsync(job.Id).ConfigureAwait(false);
        // With no recorded order the pages come back in stored number order, unrotated.
        if (order is null)
        {
            return pages;
        }

        Dictionary<int, DocumentPage> stored = pages.ToDictionary(page => page.Number);
        // Order entries naming a page that is not stored are dropped; a nonzero rotation turns the
        // layout and sets Rotation. For order [(3,1),(1,0)] the result is page 3 turned one
        // quarter, then page 1 as stored.
        return [.. order.Where(page => stored.ContainsKey(page.Number))
            .Select(page => page.Rotation is 0 ? stored[page.Number]
                : stored[page.Number] with { Layout = stored[page.Number].Layout.Rotate(page.Rotation), Rotation = page.Rotation })];
    }

    // Edits the pages a Document is filed with.
    public Task<PageChange?> MovePageAsync(long id, int page, int position, CancellationToken ct = default)
        => ChangePagesAsync(id, pages =>
        {
            // Position is the target index after the page is taken out. For pages [1,2,3], moving
            // page 1 to position 2 removes index 0 giving [2,3], then inserts at 2 giving [2,3,1].
            int index = pages.ToList().FindIndex(kept => kept.Number == page);
            // A missing page or out-of-range position yields null, and moving a page to its own
            // index yields an unchanged list; ChangePagesAsync returns null for both.
            if (index < 0 || position < 0 || position >= pages.Count)
            {
                return null;
            }

            List<OutputPage> reordered = pages.ToList();
            reordered.RemoveAt(index);
            reordered.Insert(position, pages[index]);
            return reordered;
        }, ct);

    public Task<PageChange?> RotatePageAsync(long id, int page, int quarterTurns, CancellationToken ct = default)
        => ChangePagesAsync(id, pages => pages
            .Select(kept => kept.Number == page ? kept with { Rotation = Turned(kept.Rotation, quarterTurns) } : kept)
            .ToArray(), ct);

    public Task<PageChange?> RotateAllAsync(long id, int quarterTurns, CancellationToken ct = default)
        => ChangePagesAsync(id, pages => pages
            .Select(kept => kept with { Rotation = Turned(kept.Rotation, quarterTurns) })
            .ToArray(), ct);

    /// <summary>
    /// Keeps any turn count in 0 to 3, including negatives: rotation 0 with -1 gives (-1 % 4 + 4) %
    /// 4 = 3, and -5 also gives 3.
    /// </summary>
    private static int Turned(int rotation, int quarterTurns) => ((rotation + quarterTurns) % 4 + 4) % 4;

    /// <summary>
    /// Deleting the only remaining page, or a page not in the list, is refused with null.
    /// </summary>
    public Task<PageChange?> DeletePageAsync(long id, int page, CancellationToken ct = default)
        => ChangePagesAsync(id, pages => pages.Count <= 1 || pages.All(kept => kept.Number != page)
            ? null
            : [.. pages.Where(kept => kept.Number != page)], ct);

    // Files one Document as two, cut at a position; the second part is returned.
    public async Task<Job?> SplitAsync(long id, int position, CancellationToken ct = default)
        => await SplitAsync(id, [position], [], preferences.OutputNamePattern, false, ct)
                .ConfigureAwait(false) is { Count: 2 } parts ? parts[1] : null;

    // Rewrites an output over the filing size limit with ever smaller page encodings, until it
    // fits or none is left.
    public async Task<Job?> ShrinkToFitAsync(long id, CancellationToken ct = default)
    {
        List<long> sizes = [];
        // The gate is held through every rewrite and the size record, and released before check
        // counting and the JobChanged event.
        await _outputs.WaitAsync(ct).ConfigureAwait(false);
        Job? job;
        try
        {
            int limit = preferences.FilingSizeLimitMb;
            (Job? shrinking, _) = await FindOutputAsync(id, false, "").ConfigureAwait(false) ?? default;
            // Null when the output is not found or CanShrinkToFit says it cannot be shrunk under
            // the limit.
            if (shrinking is null || !shrinking.CanShrinkToFit(limit))
            {
                return null;
            }

            IReadOnlyList<OutputPage>? order = await GetOutputPagesAsync(id).ConfigureAwait(false);
            // Only rungs ordered after the stored encoding are tried, so a Job already stored as
            // Bilevel tries none.
            PageEncoding stored = PageEncodingOf(job = shrinking);
            foreach (PageEncoding rung in new[]
                { PageEncoding.Smaller, PageEncoding.Reduced, PageEncoding.Bilevel }.Where(rung => rung > stored))
            {
                // The recorded page order is kept on each rewrite; a failed rewrite returns null
                // without recording any sizes.
                Job? shrunk = await RewriteAsync(job, order, false, rung, ct).ConfigureAwait(false);
                if (shrunk is null)
                {
                    return null;
                }

                job = shrunk;
                // Each attempt's output length is kept, so a Job that never fits ends on the last
                // rung with every size recorded.
                sizes.Add(shrunk.OutputLength!.Value);
                if (!shrunk.ExceedsSize(limit))
                {
                    break;
                }
            }

            // Sizes are stored as a JSON array, empty when no rung was tried.
            const string record = $"UPDATE \"Jobs\" SET \"ShrinkSizes\" = $sizes WHERE \"Id\" = $id RETURNING {Columns};";
            job = await SingleAsync(record, ("$id", id), ("$sizes", JsonSerializer.Serialize(sizes))).ConfigureAwait(false);
            if (job is null)
            {
                return null;
            }
        }
        finally
        {
            _outputs.Release();
        }

        // The check count is attached to the returned Job before listeners see it.
        IReadOnlyDictionary<string, IReadOnlyList<CheckWord>> sets = await CheckSetsAsync(job.ContentHash).ConfigureAwait(false);
        job = WithCheckCount(job, sets);
        JobChanged?.Invoke(job);
        return job;
    }

    public Task<PageChange?> SetOutputPagesAsync(long id, IReadOnlyList<OutputPage> pages, CancellationToken ct = default)
        => ChangePagesAsync(id, _ => pages, ct);

    // Serialized behind the output gate.
    private async Task<PageChange?> ChangePagesAsync(
        long id, Func<IReadOnlyList<OutputPage>, IReadOnlyList<OutputPage>?> change, CancellationToken ct)
    {
        // Every page edit waits here, so two edits to outputs never read the same before list and
        // rewrite concurrently.
        await _outputs.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            (Job? job, IReadOnlyList<OutputPage>? before)? found = await FindOutputAsync(id, false, "").ConfigureAwait(false);
            // Null when the Job is not found or no page list is returned for it.
            if (found is not ({ } job, { } before))
            {
                return null;
            }

            // PageCount must be set for a found Job; Value throws otherwise.
            int count = job.PageCount!.Value;
            IReadOnlyList<OutputPage>? after = change(before);
            // An edit that declines, or leaves the list unchanged, ends here without rewriting.
            if (after is null || after.SequenceEqual(before))
            {
                return null;
            }

            // The new list must be non-empty, name each page once, stay within 1..count and use
            // rotations 0 to 3. With count 3, [2,2] or [4] throws.
            if (after.Count is 0 || after.DistinctBy(page => page.Number).Count() != after.Count
                || after.Any(page => page.Number < 1 || page.Number > count || page.Rotation is < 0 or > 3))
            {
                throw new ArgumentException("The pages are not distinct pages of the Document turned 0-3 times.", nameof(change));
            }

            string? watermark = await WatermarkAsync(ct).ConfigureAwait(false);
            // When KeepsReplacedAsync holds for this Job and watermark, the edit is dropped and
            // null returned.
            if (await KeepsReplacedAsync(job, watermark).ConfigureAwait(false))
            {
                return null;
            }

            // A list equal to OutputPage.Every(count) is rewritten with a null order rather than
            // the list itself.
            Job? rewritten = await RewriteAsync(job, after.SequenceEqual(OutputPage.Every(count)) ? null : after, false, null, ct)
                .ConfigureAwait(false);
            if (rewritten is null)
            {
                return null;
            }

            IReadOnlyDictionary<string, IReadOnlyList<CheckWord>> sets = await CheckSetsAsync(rewritten.ContentHash).ConfigureAwait(false);
            rewritten = WithCheckCount(rewritten, sets);
            JobChanged?.Invoke(rewritten);
            // The result carries the list from before the edit alongside the rewritten Job.
            return new PageChange(rewritten, before);
        }
        finally
        {
            _outputs.Release();
        }
    }

    // The pages the Job is filed with, or null where none are recorded.
    public async Task<IReadOnlyList<OutputPage>?> GetOutputPagesAsync(long id)
    {
        await using SqliteConnection connection = await connections.OpenAsync().ConfigureAwait(false);
        await using SqliteCommand command = new SqliteSearchSession(connection).Command("""
            SELECT "OutputPages" FROM "Jobs" WHERE "Id" = $id;
            """).WithParameter("$id", id);
        // Null when the row is missing or the column does not hold a string.
        return await command.ExecuteScalarAsync().ConfigureAwait(false) is string json
            ? JsonSerializer.Deserialize<OutputPage[]>(json) : null;
    }

    // Document words the reader has checked, grouped worst first. The Document is the content,
    // not the row.
    public async Task<IReadOnlyList<CheckGroup>> GetCheckGroupsAsync(string? contentHash, CancellationToken ct = default)
    {
        // A null hash reads check sets for every Document.
        IReadOnlyDictionary<string, IReadOnlyList<CheckWord>> checks = await CheckSetsAsync(contentHash, ct).ConfigureAwait(false);

        await using SqliteConnection connection = await connections.OpenAsync(ct).ConfigureAwait(false);
        // With $hash null the filter matches every done user Job.
        await using SqliteCommand command = new SqliteSearchSession(connection).Command($"""
            SELECT {Columns} FROM "Jobs" WHERE "State" = 'Done' AND {UserJob} AND ("ContentHash" = $hash OR $hash IS NULL) ORDER BY "Id";
            """).WithParameter("$hash", (object?)contentHash ?? DBNull.Value);
        // Ordered by Id, DistinctBy keeps the earliest Job for each content hash.
        IEnumerable<Job> jobs = (await ReadJobsAsync(command, ct).ConfigureAwait(false))
            .DistinctBy(job => job.ContentHash); // two Jobs of one Document restate the same checks

        return [.. CheckSet.WorstFirst(jobs.SelectMany(job =>
            (checks.GetValueOrDefault(job.ContentHash) ?? [])
                .Select(word => new CheckMember(job, word))))];
    }

    public Task ReviewAsync(IReadOnlyCollection<DocumentWord> words, string finalText, CancellationToken ct = default)
    {
        // Null, empty or whitespace-only text throws before any word is touched; each word is then
        // paired with the same text.
        ArgumentException.ThrowIfNullOrWhiteSpace(finalText);
        return ReviewAsync([.. words.Select(word => (word, finalText))], ct);
    }
}
