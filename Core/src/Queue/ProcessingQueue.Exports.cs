/*
 * Splits one finished job's output into several documents while holding the output lock. Its pages
 * are numbered from 1 and lose the dropped indexes. They are then grouped by their mapped
 * position. Each group after the first is written to disk and gets a copied Jobs row, with its
 * output, text and exports recorded. The first group either stays with the original job or is
 * rewritten onto it. Any early return or exception deletes the inserted rows and written files.
 * Only a completed split attaches check counts and raises change and export notifications after
 * the lock is released.
 */
using System.Text.Json;

using Core.Services.Export;

namespace Core.Queue;

public sealed partial class ProcessingQueue
{
	/// <summary>Splits a finished job's output into one document per group of pages: the first group stays with the job, every further one becomes a finished job of its own with its own exports.</summary>
	/// <returns>The jobs written, the original first, or <see langword="null"/> when there is nothing to split or a row has gone meanwhile.</returns>
	/// <remarks>Whatever was written is deleted again, rows and files, if the split does not complete.</remarks>
	private async Task<IReadOnlyList<Job>?> BuildAsync(long id, bool stack, IReadOnlySet<int> dropped,
	                                                    IReadOnlyDictionary<int, int> positions, string pattern,
	                                                    CancellationToken ct)
	{
		// Held until the outer finally, so cleanup also runs under the lock; a cancelled wait
		// enters neither try, leaving nothing to undo.
		await _outputs.WaitAsync(ct).ConfigureAwait(false);
		var jobs = new List<Job>();
		var files = new List<string>();
		// Set only at the very end, so every return null and every exception leaves it false and
		// triggers the cleanup below.
		var done = false;
		try
		{
			try
			{
				var found = await FindOutputAsync(id, stack, "AND \"OriginalLength\" IS NULL").ConfigureAwait(false);
				if (found is not ({} job, {} pages))
					return null;

				// Stack mode takes its pages from the job's page count instead of the recorded
				// output pages.
				var pagesOf = stack ? OutputPage.Every(job.PageCount!.Value) : pages;

				// Indexes are 1-based and every kept index must be in positions, or the lookup
				// throws. Example: pages a,b,c,d with dropped {2} and positions {1:0, 3:1, 4:0}
				// give groups [a,d] and [c], ordered by first appearance of each key.
				var groups = pagesOf.Select((page, index) => (Page: page, Index: index + 1))
				                    .Where(e => !dropped.Contains(e.Index))
				                    .GroupBy(e => positions[e.Index], e => e.Page)
				                    .Select(document => document.ToArray()).ToArray();
				// Nothing to split when every page is dropped or the one group equals the current
				// pages.
				if (groups is [] || groups is [var single] && single.SequenceEqual(pages))
					return null;

				var written = DateTime.UtcNow;
				var watermark = await WatermarkAsync(ct).ConfigureAwait(false);
				var hash = job.ContentHash;
				var recognized = await GetPagesAsync(hash, ct).ConfigureAwait(false);
				var sources = await PageSourcesAsync(hash).ConfigureAwait(false);
				var stem = Path.GetFileNameWithoutExtension(job.FileName);
				var results = new List<(string Name, string Path, string? Text, bool NotPdfA, OutputPage[] Pages)>();

				// Extra documents are numbered from 2, leaving 1 for the original.
				foreach (var (part, index) in groups.Skip(1).Select((document, index) => (document, index + 2)))
				{
					var name = (JobOutput.HasNameToken(pattern)
						           ? Name(job.Path, pattern, new RecognizedDocument(job.Path, recognized, part).OutputPages)
						           : Path.GetFileNameWithoutExtension(job.OutputPath))
					           + "_" + index;
					var (path, text, notPdfA) = await JobOutput.WriteAsync(job.Path, name, Path.GetDirectoryName(job.OutputPath)!,
					                                                       recognized, sources, part, watermark, preferences.ArchivalPdf,
					                                                       PageEncodingOf(job), job.TextPath != null, ct).ConfigureAwait(false);
					// Written files are tracked at once so a later failure deletes them.
					files.AddRange(text != null ? [path, text] : [path]);
					results.Add((name, path, text, notPdfA, part));
				}
				// One timestamp is shared by every copy and by the stack-mode rename.
				var finishedAt = DateTime.UtcNow;

				foreach (var (part, index) in results.Select((part, index) => (part, index + 2)))
				{
					var outputName = Path.GetFileNameWithoutExtension(part.Path);
					// The copy keeps the source row's hash and counts and is set to Done. Its
					// FileName keeps whatever the written file name has beyond the requested name.
					// Example: stem "scan", index 2, written and requested name both "out_2" give
					// "scan_2" plus the original extension.
					var copy = await SingleAsync(
						"INSERT INTO \"Jobs\"(\"Path\", \"FileName\", \"Priority\", \"State\", \"EnqueuedUtc\", \"StartedUtc\", \"FinishedUtc\", \"ContentHash\",\n" +
						"    \"PageCount\", \"PagesDone\", \"OriginalSigned\", \"Origin\", \"HotFolderId\", \"OutputEncoding\")\n" +
						"SELECT \"Path\", $name, \"Priority\", 'Done', \"EnqueuedUtc\", \"StartedUtc\", coalesce(\"FinishedUtc\", $now), \"ContentHash\",\n" +
						"    \"PageCount\", \"PagesDone\", \"OriginalSigned\", \"Origin\", \"HotFolderId\", \"OutputEncoding\"\n" +
						"FROM \"Jobs\" WHERE \"Id\" = $id\n" +
						"RETURNING \"Id\", \"Path\", \"FileName\", \"Priority\", \"State\", \"EnqueuedUtc\", \"StartedUtc\", \"FinishedUtc\", \"ContentHash\",\n" +
						"\"PageCount\", \"PagesDone\", \"OutputPath\", \"FailureReason\", \"OutputWrittenUtc\", \"OutputWatermarked\", \"TextPath\",\n" +
						"\"OriginalSigned\", \"OutputNotPdfA\", \"OutputLength\", \"OutputFilingRisks\", \"Origin\", \"OriginalLength\",\n" +
						"(SELECT json_group_array(json_array(\"Format\", \"State\", \"Message\") ORDER BY rowid) FROM \"JobExports\" WHERE \"JobId\" = \"Id\"),\n" +
						"json_array_length(\"OutputPages\"), \"OutputEncoding\", \"ShrinkSizes\";",
						("$id", id), ("$now", finishedAt),
						("$name", stem + "_" + index + outputName.Substring(part.Name.Length) + Path.GetExtension(job.FileName)))
						.ConfigureAwait(false);
					// A missing result means the source row has gone.
					if (copy == null)
						return null;
					// Added before recording so cleanup can delete the row if a later step fails.
					jobs.Add(copy);

					var recorded = await RecordOutputAsync(copy.Id, part.Path, written, watermark != null, part.NotPdfA,
					                                       null, part.Pages, null).ConfigureAwait(false);
					if (recorded == null)
						return null;
					// Text is recorded only when a text file was written; current is the latest
					// row.
					var current = part.Text == null
						? recorded
						: await RecordTextAsync(copy.Id, part.Text).ConfigureAwait(false);
					if (current == null)
						return null;

					// The copy gets the same export formats the original job had, based on the
					// output path without extension.
					var exports = await ChooseExportsAsync(copy.Id,
					                                       [.. _formats.Where(format => job.Exports.Any(export => export.Format == format.Id))],
					                                       Path.Combine(Path.GetDirectoryName(part.Path)!, Path.GetFileNameWithoutExtension(part.Path)))
						.ConfigureAwait(false);
					// Replaces the entry with the updated row; the Id stays the same for cleanup.
					jobs[^1] = current with {Exports = exports};
				}

				var first = groups[0].SequenceEqual(pages)
					? job
					: await RewriteAsync(job, groups[0], false, null, ct).ConfigureAwait(false);
				if (first == null)
					return null;
				// In stack mode the original becomes part 1 and is marked Done.
				var renamed = stack
					? await SingleAsync(
						"UPDATE \"Jobs\" SET \"FileName\" = $name, \"State\" = 'Done', \"FinishedUtc\" = $now WHERE \"Id\" = $id RETURNING \"Id\", \"Path\", \"FileName\", \"Priority\", \"State\", \"EnqueuedUtc\", \"StartedUtc\", \"FinishedUtc\", \"ContentHash\",\n" +
						"\"PageCount\", \"PagesDone\", \"OutputPath\", \"FailureReason\", \"OutputWrittenUtc\", \"OutputWatermarked\", \"TextPath\",\n" +
						"\"OriginalSigned\", \"OutputNotPdfA\", \"OutputLength\", \"OutputFilingRisks\", \"Origin\", \"OriginalLength\",\n" +
						"(SELECT json_group_array(json_array(\"Format\", \"State\", \"Message\") ORDER BY rowid) FROM \"JobExports\" WHERE \"JobId\" = \"Id\"),\n" +
						"json_array_length(\"OutputPages\"), \"OutputEncoding\", \"ShrinkSizes\";",
						("$id", id), ("$name", stem + "_1" + Path.GetExtension(job.FileName)), ("$now", finishedAt))
						.ConfigureAwait(false)
					: first;
				if (renamed == null)
					return null;

				// The original is only added here, so cleanup never deletes it.
				jobs.Insert(0, renamed);
				done = true;
			}
			finally
			{
				if (!done)
				{
					// CancellationToken.None keeps cancellation from stopping the rollback; the
					// ids travel as one JSON array read by json_each.
					await ExecuteAsync("DELETE FROM \"Jobs\" WHERE \"Id\" IN (SELECT \"value\" FROM json_each($ids));",
					                   CancellationToken.None,
					                   ("$ids", JsonSerializer.Serialize(jobs.Select(created => created.Id)))).ConfigureAwait(false);
					files.ForEach(File.Delete);
				}
			}
		}
		finally
		{
			_outputs.Release();
		}

		// Runs outside the lock; one lookup serves all jobs because each copy carries the
		// original's ContentHash.
		var checks = await CheckSetsAsync(jobs[0].ContentHash, CancellationToken.None).ConfigureAwait(false);
		jobs = jobs.Select(created => WithCheckCount(created, checks)).ToList();
		foreach (var created in jobs)
		{
			JobChanged?.Invoke(created);
			WakeExports(created.Exports);
		}
		return jobs;
	}
}
