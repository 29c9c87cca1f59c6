/*
 * Merges several queued user jobs into one new job. The selected rows are read in enqueue order
 * and their files are combined into one document. One transaction then deletes the old rows and
 * inserts the document, its per-page source file names and the new Queued job. After commit,
 * listeners are notified, unreferenced documents are pruned, a preview is attempted and the worker
 * is woken.
 */
using System.Text.Json;
using Core.Data;
using Core.Services.Recognition;
using Microsoft.Data.Sqlite;

namespace Core.Queue;
public sealed partial class ProcessingQueue : IDisposable {
	/// <summary>Merges the jobs' documents into a new job which then replaces them</summary>
	/// <returns>null if not all of the jobs could be merged</returns>
	public async Task<Job?> MergeAsync(IReadOnlyCollection<long> ids, CancellationToken ct = default) {
		// The SELECT and the DELETE share this filter, so both act on the same rows; rows in
		// Processing are left out, and the ids arrive as one JSON array expanded by json_each.
		var conds = $"""
"Id" IN (SELECT "value" FROM json_each($ids)) AND {UserJob} AND "State" <> 'Processing'
""";
		// For example, ids 4 and 9 become the text [4,9].
		var sids = '[' + string.Join(',', ids) + ']';
		List<Job> jobs;
		await
			using (var connection = await connections.OpenAsync(ct).ConfigureAwait(false)) {
			var session = new SqliteSearchSession(connection, null);
			await
				using (var cmd = session.Command($"""
SELECT {Columns} FROM "Jobs" WHERE {conds} ORDER BY "EnqueuedUtc", "Id";
""").WithParameter("$ids", sids))
				jobs = (await ReadJobsAsync(cmd, ct).ConfigureAwait(false)).ToList();
		}
		// A mismatch means some id was missing, excluded or not a user job; duplicate ids also end
		// here, because each matching row is read once.
		if (jobs.Count < 2 || jobs.Count != ids.Count) return null;
		var (dst, pages) = await JobOutput.WriteCombinedAsync([.. jobs.Select(job => job.Path)], ct).ConfigureAwait(false);
		Job? combined = null;
		try {
			var hash = await HashAsync(dst, ct).ConfigureAwait(false);
			// The new job comes with its hash, so its card looks for the thumbnail at once.
			using (DocumentPages document = DocumentPages.Open(dst)) TryWriteThumbnail(document, hash);
			// Each source name is repeated once per page it contributed, so a.pdf with 2 pages and
			// b.pdf with 1 give ["a.pdf","a.pdf","b.pdf"], which the insert numbers 1 to 3 from
			// json_each's zero-based key.
			var origins = JsonSerializer.Serialize(jobs.Zip(pages).SelectMany(
				(source) => Enumerable.Repeat(source.First.FileName, source.Second)));
			await
				using (var connection = await connections.OpenAsync(ct).ConfigureAwait(false))
				await
				using (var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false)) {
				var session = new SqliteSearchSession(connection, transaction);
				await
					using (var cmd = session.Command($"""
DELETE FROM "Jobs" WHERE {conds};
""").WithParameter("$ids", sids)) {
					// A different count means the rows changed after the read; returning before
					// commit discards the delete, and the finally block removes the combined file.
					if (await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != jobs.Count) {
						return null;
					}
				}
				await
					using (var cmd = session.Command("""
INSERT INTO "Documents"("Hash", "PageCount") VALUES ($hash, $count) ON CONFLICT DO NOTHING;
INSERT INTO "PageOrigins"("ContentHash", "Number", "FileName")
SELECT $hash, "key" + 1, "value" FROM json_each($origins) WHERE true ON CONFLICT DO NOTHING;
INSERT INTO "Jobs"("Path", "FileName", "Priority", "State", "EnqueuedUtc", "ContentHash", "PageCount")
VALUES ($path, $name, $priority, 'Queued', $now, $hash, $count)
RETURNING "Id", "Path", "FileName", "Priority", "State", "EnqueuedUtc", "StartedUtc", "FinishedUtc", "ContentHash",
"PageCount", "PagesDone", "OutputPath", "FailureReason", "OutputWrittenUtc", "OutputWatermarked", "TextPath",
"OriginalSigned", "OutputNotPdfA", "OutputLength", "OutputFilingRisks", "Origin", "OriginalLength",
(SELECT json_group_array(json_array("Format", "State", "Message") ORDER BY rowid) FROM "JobExports" WHERE "JobId" = "Id"),
json_array_length("OutputPages"), "OutputEncoding", "ShrinkSizes";
""")
					.WithParameter("$hash", hash)
					.WithParameter("$count", pages.Sum())
					.WithParameter("$origins", origins)
					.WithParameter("$path", dst)
					.WithParameter("$name", Path.GetFileName(dst))
					.WithParameter("$priority", (int)JobPriority.User)
					.WithParameter("$now", DateTime.UtcNow)) {
					var merged = (await ReadJobsAsync(cmd, ct).ConfigureAwait(false)).Single();
					await transaction.CommitAsync(ct).ConfigureAwait(false);
					combined = merged;
				}
			}
		} finally {
			// Only a committed merge keeps the combined file.
			if (combined is null) File.Delete(dst);
		}
		JobChanged?.Invoke(combined);
		// The deleted jobs may have held the last references to their documents.
		await ForgetUnreferencedDocumentsAsync().ConfigureAwait(false);
		if (await PreviewAsync(combined, ct).ConfigureAwait(false) is { } previewed) {
			combined = previewed;
			JobChanged?.Invoke(previewed);
		}
		_wake.Release();
		return combined;
	}
}
