/*
 * Turns a scanned stack into finished Jobs: it first tries to split the stack at its separator
 * pages, and if that fails it writes the whole stack as one document under the shared output slot.
 * Either way, the resulting Jobs then have their source path updated by the after-success rule and
 * get export files written when a target and formats are given.
 */
using Core.Services.Export;

namespace Core.Queue;

public sealed partial class ProcessingQueue : IDisposable
{
    /// <summary>
    /// Splits a stack at its separator pages into part Jobs. When it can't be split, the stack
    /// is written as one document and finished. The source then goes where the after-success
    /// setting sends it, and each resulting Job gets its exports written.
    /// </summary>
    private async Task<IReadOnlyList<Job>> JobsAsync(Job stack, IReadOnlyCollection<int> separators, string? namePattern,
        HotFolderAfterSuccess afterSuccess, ConversionTarget? target, IReadOnlyList<ExportFormat> formats, CancellationToken stopping)
    {
        IReadOnlyList<Job>? parts = null;
        try
        {
            var pages = separators.ToArray();
            parts = await SplitAsync(stack.Id, pages, pages, namePattern, true, stopping).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled split stops everything here, so the one-document fallback never runs.
            Forget(stack);
            throw;
        }
        catch (Exception exception)
        {
            // Any other split failure leaves parts null, which sends the stack down the
            // one-document path below.
            Log.Warn(exception, "Splitting {Path} at its separators failed", stack.Path);
        }

        if (parts is null)
        {
            // A stack that can't be split is written as one document instead.
            await _outputs.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            // The output slot is taken with CancellationToken.None and is released in the finally
            // below, so it is freed whether the write succeeds, fails or is cancelled.
            try
            {
                try
                {
                    var rewritten = await RewriteAsync(stack, null, false, null, stopping).ConfigureAwait(false);
                    // A null rewrite gives an empty list, so nothing is moved or exported.
                    if (rewritten is null)
                        return [];
                    var done = rewritten with
                    {
                        State = JobState.Done,
                        FinishedUtc = DateTime.UtcNow
                    };
                    // The check-set lookup and save ignore stopping, so a rewritten stack is still
                    // stored as Done.
                    var sets = await CheckSetsAsync(rewritten.ContentHash, CancellationToken.None).ConfigureAwait(false);
                    parts = [await SaveAsync(WithCheckCount(done, sets)).ConfigureAwait(false)];
                }
                catch (OperationCanceledException)
                {
                    Forget(stack);
                    throw;
                }
                catch (Exception exception)
                {
                    Log.Warn(exception, "Writing the Output of {Path} as one document failed", stack.Path);
                    Forget(stack);
                    // The stored export rows and the failed record's output fields are all
                    // cleared, so the failure keeps nothing from the partial write.
                    await ExecuteAsync("DELETE FROM \"JobExports\" WHERE \"JobId\" = $id;", CancellationToken.None, [("$id", stack.Id)]).ConfigureAwait(false);
                    await FailAsync(stack with
                    {
                        OutputPath = null,
                        OutputWrittenUtc = null,
                        Exports = []
                    }, JobFailure.CannotWriteOutput).ConfigureAwait(false);
                    return [];
                }
            }
            finally
            {
                _outputs.Release();
            }
        }

        // Parts are saved again only when the path actually changes.
        var path = AfterSuccess(stack.Path, afterSuccess);
        if (path != stack.Path)
        {
            var moved = new List<Job>();
            foreach (var part in parts)
                moved.Add(await SaveAsync(part with { Path = path }).ConfigureAwait(false));
            parts = moved;
        }

        if (target is null || formats.Count == 0)
            return parts;

        var exported = new List<Job>();
        foreach (var part in parts)
        {
            // The export base is the output path without its extension, so "out/a.pdf" gives
            // "out/a".
            var basePath = Path.ChangeExtension(part.OutputPath, null);
            exported.Add(part with { Exports = await WriteExportsAsync(part, formats, basePath, target.Overwrite).ConfigureAwait(false) });
        }
        return exported;
    }
}
