using System.Diagnostics;
using Core.Services.Export;
using Core.Services.Licensing;
using Core.Services.Recognition;

namespace Core.Queue;

// Running one Job: reading its pages, recognizing those without text, and writing what it is
// filed as; and writing a finished Job's output again.
public sealed partial class ProcessingQueue
{
    /// <summary>
    /// Runs a claimed Job to its end under the Job's own cancel source, the one
    /// <see cref="CancelAsync"/> signals. A cancelled Job ends Cancelled; a stop of the queue leaves
    /// it Processing, for the next start to requeue.
    /// </summary>
    /// <returns>The Jobs a stack was split into; otherwise empty, and the row tells how it ended.</returns>
    private async Task<IReadOnlyList<Job>> ProcessAsync(Job job, CancellationToken stopping, ConversionTarget? target = null)
    {
        CancellationTokenSource cancel;
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            cancel = _running is { } running && running.Id == job.Id
                ? running.Cancel
                : CancellationTokenSource.CreateLinkedTokenSource(stopping);
            _running = (job.Id, cancel);
        }
        finally
        {
            _gate.Release();
        }

        try
        {
            return await RunJobAsync(job, target, cancel.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested && !stopping.IsCancellationRequested)
        {
            // Cancelled as a queued Job is: its hash is cleared so its Document can be forgotten.
            await SaveAsync(job with
            {
                State = JobState.Cancelled, FinishedUtc = DateTime.UtcNow, ContentHash = null, PagesDone = 0,
                OutputPath = null, OutputWrittenUtc = null,
            }).ConfigureAwait(false);
            await ForgetUnreferencedDocumentsAsync().ConfigureAwait(false);
            return [];
        }
        finally
        {
            // Cleared under _gate, so CancelAsync never signals a source that is disposed.
            await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                if (_running?.Id == job.Id)
                {
                    _running = null;
                }
            }
            finally
            {
                _gate.Release();
            }

            cancel.Dispose();
        }
    }

    private async Task<IReadOnlyList<Job>> RunJobAsync(Job job, ConversionTarget? target, CancellationToken ct)
    {
        // The licence may have changed since the Job was queued: the command line and hot folders need Business.
        if (target is not null && !licenses.CanUse(GatedFeature.Cli) || job.FromHotFolder && !licenses.CanUse(GatedFeature.HotFolders))
        {
            await FailAsync(job, JobFailure.NeedsBusiness).ConfigureAwait(false);
            return [];
        }

        if (!File.Exists(job.Path))
        {
            await FailAsync(job, JobFailure.FileNotFound).ConfigureAwait(false);
            return [];
        }

        // What an IOException means depends on the stage it comes from.
        JobFailure failure = JobFailure.CannotRead;
        RecognitionPipeline? pipeline = null;
        try
        {
            string hash = await HashAsync(job.Path, ct).ConfigureAwait(false);
            using DocumentPages document = DocumentPages.Open(job.Path, new FileInfo(job.Path).Length);
            TryWriteThumbnail(document, hash);
            job = await SaveAsync(job with
            {
                ContentHash = hash, PageCount = document.Count, PagesDone = 0, OriginalSigned = document.IsSigned,
            }).ConfigureAwait(false);
            await ExecuteAsync("""
                INSERT INTO "Documents"("Hash", "PageCount") VALUES ($hash, $count) ON CONFLICT DO NOTHING;
                """, CancellationToken.None, ("$hash", hash), ("$count", document.Count)).ConfigureAwait(false);

            int? blankRun = await BlankSeparatorRunAsync(job).ConfigureAwait(false);
            bool dropBlank = preferences.DropBlankPages || blankRun is not null;
            List<int> separators = [];
            for (int index = 0; index < document.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                int number = index + 1;
                long started = Stopwatch.GetTimestamp();
                RecognizedPage page = document.ReadTextLayer(index);
                PageSource source = PageSource.TextLayer;
                // A page with too little text of its own is read from its image.
                if (JobText.Page(page).Length < TextLayerMinimum)
                {
                    source = PageSource.Recognized;
                    PageImage image = document.Render(index);
                    if (SeparatorSheet.IsOn(image))
                    {
                        // A separator sheet ends a document and is no page of any.
                        separators.Add(number);
                        page = new RecognizedPage(image.Width, image.Height, []) { Dropped = true };
                    }
                    else
                    {
                        if (pipeline is null)
                        {
                            failure = JobFailure.RecognitionUnavailable;
                            long id = job.Id;
                            pipeline = await startRecognition(progress => ModelDownload?.Invoke(id, progress), ct).ConfigureAwait(false);
                            failure = JobFailure.CannotRead;
                        }

                        page = await pipeline.RecognizeAsync(image, dropBlank, ct).ConfigureAwait(false);
                        TimePage(Stopwatch.GetElapsedTime(started));
                    }
                }

                // A page stored before, by an earlier run over the same content, is kept as it is.
                await StorePageAsync(hash, number, page, source).ConfigureAwait(false);
                job = await SaveAsync(job with { PagesDone = number }).ConfigureAwait(false);
            }

            pipeline?.Dispose();
            pipeline = null;

            IReadOnlyList<RecognizedPage> pages = await GetPagesAsync(hash, CancellationToken.None).ConfigureAwait(false);
            Dictionary<int, PageSource> sources = await PageSourcesAsync(hash).ConfigureAwait(false);
            failure = JobFailure.CannotWriteOutput;
            if (!sources.ContainsValue(PageSource.Recognized))
            {
                // Every page carries its own text: there is nothing to add, only what was asked to be exported.
                job = job with { State = JobState.AlreadySearchable, FinishedUtc = DateTime.UtcNow };
                if (target is not null)
                {
                    job = job with { Exports = await WriteExportsAsync(job, target.Formats, Path.ChangeExtension(target.Output, null), target.Overwrite).ConfigureAwait(false) };
                }

                await SaveAsync(job).ConfigureAwait(false);
                return [];
            }

            string? watermark = await WatermarkAsync(ct).ConfigureAwait(false);
            HotFolderOutput placement = await OutputPlacementAsync(job.Id).ConfigureAwait(false);
            (string pattern, string? folder) = placement.Resolve(preferences.OutputNamePattern, preferences.OutputFolder);
            // A command-line output is written where it is asked for, under the name asked for.
            folder = target is not null ? Path.GetDirectoryName(target.Output) : string.IsNullOrEmpty(folder) ? null : folder;
            bool text = target?.Text ?? preferences.AlsoWrite.Contains(ExportFormats.Text.Id);
            IReadOnlyList<ExportFormat> formats = target is not null
                ? [.. target.Formats.Where(format => format.Id != ExportFormats.Text.Id)]
                : [.. _formats.Where(format => format.Id != ExportFormats.Text.Id && preferences.AlsoWrite.Contains(format.Id))];
            IReadOnlyList<OutputPage> every = OutputPage.Every(pages.Count);

            string output;
            string? textPath;
            bool notPdfA;
            long? originalLength = null;
            string name = target is not null ? Path.GetFileNameWithoutExtension(target.Output) : Name(job.Path, pattern, pages);
            if (target is null && ReplacesOriginal(job, watermark))
            {
                // The text is added to the original itself; its own bytes stay first in the file.
                originalLength = new FileInfo(job.Path).Length;
                notPdfA = await JobOutput.ReplaceAsync(job.Path, job.Path, pages, sources, every, watermark,
                    preferences.ArchivalPdf, PageEncodingOf(job), true, ct).ConfigureAwait(false);
                output = job.Path;
                textPath = text ? await JobOutput.WriteTextAsync(job.Path, name, folder, pages, ct).ConfigureAwait(false) : null;
            }
            else
            {
                (output, textPath, notPdfA) = await JobOutput.WriteAsync(job.Path, name, folder, pages, sources, every, watermark,
                    preferences.ArchivalPdf, PageEncodingOf(job), text, ct).ConfigureAwait(false);
                if (target is not null)
                {
                    (output, textPath) = JobOutput.MoveTo(output, textPath, target.Output, target.Overwrite);
                }
            }

            job = await RecordOutputAsync(job.Id, output, DateTime.UtcNow, watermark != null, notPdfA, originalLength).ConfigureAwait(false) ?? job;
            if (textPath is not null)
            {
                job = await RecordTextAsync(job.Id, textPath).ConfigureAwait(false) ?? job;
            }

            if (watermark != null)
            {
                WatermarkedOutputWritten?.Invoke();
            }

            await CountTrialPagesAsync(hash, sources.Values.Count(source => source == PageSource.Recognized)).ConfigureAwait(false);

            if (target is null)
            {
                job = job with { Exports = await ChooseExportsAsync(job.Id, formats, Path.ChangeExtension(output, null)).ConfigureAwait(false) };
            }

            if (blankRun is { } run)
            {
                separators.AddRange(BlankRuns(pages, run));
            }

            if (separators.Count > 0)
            {
                return await JobsAsync(job, [.. separators.Distinct().Order()], pattern, placement.AfterSuccess, target, formats, ct)
                    .ConfigureAwait(false);
            }

            if (target is not null)
            {
                job = job with { Exports = await WriteExportsAsync(job, formats, Path.ChangeExtension(output, null), target.Overwrite).ConfigureAwait(false) };
            }

            var checks = await CheckSetsAsync(hash, CancellationToken.None).ConfigureAwait(false);
            Job done = await SaveAsync(WithCheckCount(job with
            {
                Path = AfterSuccess(job.Path, placement.AfterSuccess), State = JobState.Done, FinishedUtc = DateTime.UtcNow,
            }, checks)).ConfigureAwait(false);
            WakeExports(done.Exports);
            return [];
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ModelDownloadDeclinedException)
        {
            await FailAsync(job, JobFailure.ModelsDeclined).ConfigureAwait(false);
        }
        catch (EncryptedDocumentException)
        {
            await FailAsync(job, JobFailure.Encrypted).ConfigureAwait(false);
        }
        catch (Exception exception) when (failure == JobFailure.CannotRead
            && exception is FileNotFoundException or DirectoryNotFoundException)
        {
            await FailAsync(job, JobFailure.FileNotFound).ConfigureAwait(false);
        }
        catch (InvalidDataException exception) when (failure == JobFailure.CannotRead)
        {
            Log.Info(exception, "{Path} cannot be read as a document", job.Path);
            await FailAsync(job, JobFailure.Unreadable).ConfigureAwait(false);
        }
        catch (Exception exception) when (failure != JobFailure.CannotRead
            || exception is IOException or UnauthorizedAccessException)
        {
            Log.Warn(exception, "{Path} failed: {Failure}", job.Path, failure);
            await FailAsync(job, failure).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "{Path} failed", job.Path);
            await FailAsync(job, JobFailure.Unexpected).ConfigureAwait(false);
        }
        finally
        {
            pipeline?.Dispose();
        }

        return [];
    }

    /// <summary>
    /// Writes a Job's output again from its stored pages, in <paramref name="order"/>, with the
    /// watermark that applies now and the reviewed texts, and its .txt with it.
    /// </summary>
    /// <param name="purchase">A watermarked output rewritten clean after a purchase; one that is still
    /// watermarked, or no longer as written, is kept as it is from then on.</param>
    /// <param name="shrink">The page encoding to write with, or null for the Job's own.</param>
    /// <returns>The Job as recorded, or null when its output is not rewritten.</returns>
    private async Task<Job?> RewriteAsync(Job job, IReadOnlyList<OutputPage>? order, bool purchase, PageEncoding? shrink, CancellationToken ct)
    {
        if (job.OutputPath is not { } output || job.ContentHash is not { } hash)
        {
            return null;
        }

        string? watermark = await WatermarkAsync(ct).ConfigureAwait(false);
        long? originalLength = await OriginalLengthAsync(job.Id).ConfigureAwait(false);
        bool asWritten = await IsAsWrittenAsync(job.Id, output, WrittenFile.Output).ConfigureAwait(false);
        IReadOnlyList<RecognizedPage> pages = await GetPagesAsync(hash, ct).ConfigureAwait(false);
        if (purchase && (watermark != null || !asWritten))
        {
            lock (_refreshSkipsGate) _keptWatermarked.Add(job.Id);
            return null;
        }

        // An output changed since it was written is the reader's, and a replaced original that
        // changed can no longer be told apart from its text; a Document not wholly stored has
        // nothing to write from.
        if (!asWritten && (originalLength is not null || job.State == JobState.Done && !File.Exists(output)) || pages.Count == 0)
        {
            lock (_refreshSkipsGate) _unrefreshable.Add(job.Id);
            return null;
        }

        Dictionary<int, PageSource> sources = await PageSourcesAsync(hash).ConfigureAwait(false);
        PageEncoding encoding = shrink ?? PageEncodingOf(job);
        IReadOnlyList<OutputPage> pageOrder = order ?? OutputPage.Every(pages.Count);
        bool notPdfA = originalLength is { } length
            ? await JobOutput.FromReplacedAsync(output, length, original => JobOutput.ReplaceAsync(original, output, pages, sources,
                pageOrder, watermark, preferences.ArchivalPdf, encoding, true, ct), ct).ConfigureAwait(false)
            : await JobOutput.ReplaceAsync(job.Path, output, pages, sources, pageOrder, watermark, preferences.ArchivalPdf,
                encoding, false, ct).ConfigureAwait(false);

        if (job.TextPath is { } text && await IsAsWrittenAsync(job.Id, text, WrittenFile.Text).ConfigureAwait(false))
        {
            await JobOutput.ReplaceTextAsync(job.Path, text, new RecognizedDocument(job.Path, pages, order).OutputPages, ct).ConfigureAwait(false);
            await RecordTextAsync(job.Id, text).ConfigureAwait(false);
        }

        // The exports written from the old output are written again from the new one.
        await ExecuteAsync("""
            UPDATE "JobExports" SET "State" = 'Pending' WHERE "JobId" = $id AND "State" <> 'Locked';
            """, CancellationToken.None, ("$id", job.Id)).ConfigureAwait(false);
        Job? recorded = await RecordOutputAsync(job.Id, output, DateTime.UtcNow, watermark != null, notPdfA, originalLength, order, shrink)
            .ConfigureAwait(false);
        if (watermark != null)
        {
            WatermarkedOutputWritten?.Invoke();
        }

        if (recorded is not null)
        {
            WakeExports(recorded.Exports);
        }

        return recorded;
    }

    /// <summary>
    /// Files a Job's output as several: a cut before each of <paramref name="cuts"/> (one-based
    /// positions in the output) starts a new document, and the pages at <paramref name="dropped"/>
    /// are left out. A <paramref name="stack"/> is a Job still processing, split at its separators.
    /// </summary>
    /// <returns>The Jobs written, the original first, or null when there is nothing to split.</returns>
    private async Task<IReadOnlyList<Job>?> SplitAsync(long id, IReadOnlyList<int> cuts, IReadOnlyCollection<int> dropped,
        string? pattern, bool stack, CancellationToken ct)
    {
        if (await FindOutputAsync(id, stack, "").ConfigureAwait(false) is not ({ } job, { } pages))
        {
            return null;
        }

        int count = stack ? job.PageCount!.Value : pages.Count;
        Dictionary<int, int> positions = Enumerable.Range(1, count)
            .ToDictionary(position => position, position => cuts.Count(cut => cut <= position));
        return await BuildAsync(id, stack, dropped.ToHashSet(), positions, pattern ?? preferences.OutputNamePattern, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the Job's searchable PDF from <paramref name="original"/> to <paramref name="output"/>:
    /// an original it replaced gets the text added again. Returns whether an archival output is not PDF/A.
    /// </summary>
    private Task<bool> WriteOutputAsync(Job job, string original, long? originalLength, Stream output,
        IReadOnlyList<RecognizedPage> pages, IReadOnlyDictionary<int, PageSource> sources, string? watermark,
        IReadOnlyList<OutputPage>? order, CancellationToken ct) =>
        JobOutput.WriteToAsync(original, pages, sources, order ?? OutputPage.Every(pages.Count), watermark,
            preferences.ArchivalPdf, PageEncodingOf(job), originalLength is not null, output, ct);
}
