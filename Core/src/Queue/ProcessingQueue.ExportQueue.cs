/*
 * Takes the one pending export row with the lowest job id (earliest-inserted first within a job),
 * renders that job's recognized pages with the matching export format, and writes the result to
 * disk. The outcome is saved on the export row only if the job's output timestamp still equals the
 * one read at the start. Otherwise the row goes back to Pending for another pass. The job row is
 * then reloaded with all its exports and passed to JobChanged subscribers. The method returns
 * false only when no row is pending, so a caller can loop until it does.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Avalonia;
using BitMiracle.LibTiff.Classic;
using Clipper2Lib;
using Core.Data;
using Core.Services.Export;
using Core.Services.Recognition;
using Humanizer;
using Microsoft.Data.Sqlite;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using NLog;
using SkiaSharp;
using Point = Clipper2Lib.Point64;
namespace Core.Queue
{
    public sealed partial class ProcessingQueue : IDisposable
    {
        public async Task<bool> DequeueExportAsync(CancellationToken stopping)
        {
            await using var db = await connections.OpenAsync(stopping).ConfigureAwait(false);
            await using var cmd = new SqliteSearchSession(db, null).Command(
"""
SELECT e."JobId", e."Format", e."Path", j."Path", j."ContentHash", j."OutputPath", e."Length", e."LastWriteUtc", j."OutputWrittenUtc"
FROM "JobExports" e JOIN "Jobs" j ON j."Id" = e."JobId"
WHERE e."State" = 'Pending' ORDER BY e."JobId", e.rowid LIMIT 1;
""");
            await using var reader = await cmd.ExecuteReaderAsync(stopping).ConfigureAwait(false);
            if (!await reader.ReadAsync(stopping).ConfigureAwait(false))
            {
                return false;
            }
            var jobId = reader.GetInt64(0);
            var formatId = reader.GetString(1);
            var source = reader.GetString(2);
            var current = reader.GetString(3);
            var hash = reader.GetString(4);
            var existing = reader.IsDBNull(5) ? null : reader.GetString(5);
            (long Length, DateTime Modified)? memo = reader.IsDBNull(6) ? null : (reader.GetInt64(6), reader.GetDateTime(7));
            // Kept as the job's output stamp at read time. The final UPDATE compares against it to
            // detect a newer output.
            var seen = reader.IsDBNull(8) ? null : reader.GetString(8);
            var format = _formats.FirstOrDefault(f => f.Id == formatId);
            // A row whose format is no longer registered is dropped. Returning true lets the
            // caller keep draining the queue.
            if (format is null)
            {
                await ExecuteAsync("DELETE FROM \"JobExports\" WHERE \"JobId\" = $id AND \"Format\" = $format;",
                    CancellationToken.None,
                    ("$id", jobId), ("$format", formatId)).ConfigureAwait(false);
                return true;
            }
            // Empty stays when Write returns null. Path then stays null, so the UPDATE keeps the
            // previously recorded file.
            var state = ExportState.Empty;
            string? path = null;
            string? message = null;
            try
            {
                var pages = await GetPagesAsync(hash, stopping).ConfigureAwait(false);
                var document = new RecognizedDocument(current, pages, await GetOutputPagesAsync(jobId).ConfigureAwait(false))
                { OriginalLength = await OriginalLengthAsync(jobId).ConfigureAwait(false) };
                var content = format.Write(document);
                if (content is not null)
                {
                    var memoized = new FileInfo(source);
                    // The file is reused only if disk still matches the record. For example, 10240
                    // recorded bytes and the same UTC stamp means the file is overwritten in
                    // place. Any edit or deletion since then falls through to a fresh write.
                    if (memo is (var memoLength, var memoModified) && memoized.Exists &&
                        memoized.Length == memoLength && memoized.LastWriteTimeUtc == memoModified)
                    {
                        await JobOutput.ReplaceExportAsync(source, content, stopping).ConfigureAwait(false);
                        path = source;
                    }
                    else
                    {
                        path = await JobOutput.WriteExportAsync(
                            existing is null ? source : Path.ChangeExtension(existing, format.Extension),
                            content, stopping).ConfigureAwait(false);
                    }
                    state = ExportState.Written;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warn(ex, "Writing the {Format} Export of {Path} failed", formatId, current);
                message = ex.Message;
                state = ExportState.Failed;
            }
            var written = path is null ? null : new FileInfo(path);
            // Only while the job's output is still the one the Export has been started from;
            // otherwise the Export returns to Pending.
            await ExecuteAsync("UPDATE \"JobExports\" SET \"Path\" = coalesce($path, \"Path\"), \"Length\" = coalesce($length, \"Length\"),\n" +
                "    \"LastWriteUtc\" = coalesce($modified, \"LastWriteUtc\"), \"Message\" = $message,\n" +
                "    \"State\" = CASE WHEN (SELECT \"OutputWrittenUtc\" FROM \"Jobs\" WHERE \"Id\" = $id) IS $seen THEN $state ELSE 'Pending' END\n" +
                "WHERE \"JobId\" = $id AND \"Format\" = $format;",
                CancellationToken.None,
                ("$id", jobId), ("$format", formatId), ("$state", state.ToString()), ("$path", path),
                ("$length", written?.Length), ("$modified", written?.LastWriteTimeUtc),
                ("$message", message), ("$seen", seen)).ConfigureAwait(false);
            var refreshed = await SingleAsync("SELECT \"Id\", \"Path\", \"FileName\", \"Priority\", \"State\", \"EnqueuedUtc\", \"StartedUtc\", \"FinishedUtc\", \"ContentHash\",\n" +
                "\"PageCount\", \"PagesDone\", \"OutputPath\", \"FailureReason\", \"OutputWrittenUtc\", \"OutputWatermarked\", \"TextPath\",\n" +
                "\"OriginalSigned\", \"OutputNotPdfA\", \"OutputLength\", \"OutputFilingRisks\", \"Origin\", \"OriginalLength\",\n" +
                "(SELECT json_group_array(json_array(\"Format\", \"State\", \"Message\") ORDER BY rowid) FROM \"JobExports\" WHERE \"JobId\" = \"Id\"),\n" +
                "json_array_length(\"OutputPages\"), \"OutputEncoding\", \"ShrinkSizes\" FROM \"Jobs\" WHERE \"Id\" = $id;",
                ("$id", jobId)).ConfigureAwait(false);
            // Subscribers are only notified if the job row still exists.
            if (refreshed is not null && JobChanged is { } changed)
            {
                changed(WithCheckCount(refreshed, await CheckSetsAsync(hash, CancellationToken.None).ConfigureAwait(false)));
            }
            return true;
        }

        /// <summary>
        /// The explicit values keep each member's number fixed even if the members are reordered.
        /// </summary>
        private enum WrittenFile
        {
            Output = 0,
            Text = 1,
        }
    }
}
