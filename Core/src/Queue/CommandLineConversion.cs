using Core.Localization;
using Core.Queue;
using Core.Services.Export;
using Core.Services.Licensing;
using static System.StringComparison;

namespace Core.Queue;

/// <summary>
///     Converts one file and exits, for pipelines that produce documents unattended. <c>in out [--force]</c> writes the
///     default formats; <c>in out --formats txt,docx</c> writes the listed ones, each beside <c>out</c> with its
///     extension swapped per format. Extra jobs from multi-page split files are reported, not discarded.
/// </summary>
/// <remarks>
///     Returns the process exit code, never throws: bad input is 5, a licence refusal is 4, every job that could not
///     convert is 3, a converted file whose export could not be written is 6, and conversion+export success is 0. The
///     per-format detail goes to <c>error</c>,
///     so the single path on stdout stays parseable.
/// </remarks>
public static class CommandLineConversion
{
    /// <summary>Conversion and every requested export succeeded.</summary>
    public const int Converted = 0;

    /// <summary>
    ///     The input already carries recognised text. An exit code rather than a failure, because a pipeline globbing
    ///     input resends converted files - their own outputs included - and must be able to tell that apart.
    /// </summary>
    public const int AlreadySearchable = 2;

    /// <summary>Conversion failed; the queue recorded why.</summary>
    public const int Failed = 3;

    /// <summary>The licence does not allow this mode, or the trial is used up.</summary>
    public const int NeedsBusiness = 4;

    /// <summary>Arguments were not usable; nothing was queued.</summary>
    public const int BadArguments = 5;

    /// <summary>Conversion succeeded and recognised text exists, but a requested export could not be written.</summary>
    public const int ExportFailed = 6;

    private const string FormatsFlag = "--formats";
    private const string ForceFlag = "--force";

    /// <summary>Whether the arguments are a request to convert. No arguments, or a first argument that is some other switch, is a normal launch.</summary>
    public static bool IsRequested(IReadOnlyList<string> args){
        var mode = args is { Count: >= 1 } ? args[0] : null;
        return mode is not null && (!mode.StartsWith("--", Ordinal) || mode is FormatsFlag or ForceFlag);
    }

    /// <summary>
    /// Converts one file as described on the class. The usage is checked before the licence, so bad
    /// arguments return 5 even on an unlicensed install, and no job is queued until every check
    /// passes.
    /// </summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> args, ProcessingQueue queue, ILicenseService licenses,
                                           IReadOnlyList<string> alsoWrite, TextWriter error, StringComparison pathComparison,
                                           CancellationToken ct = default){
        var localizer = LocalizationService.Current;
        var positional = new List<string>();
        string? formatList = null;
        var force = false;
        using var arg = args.GetEnumerator();
        // "--formats" takes the next argument as its list, even one that starts with "--". Any
        // other argument, unknown switches included, becomes positional and is then refused by the
        // positional check.
        while (arg.MoveNext())
            if (arg.Current == ForceFlag)
                force = true;
            else if (arg.Current != FormatsFlag)
                positional.Add(arg.Current);
            else if (arg.MoveNext())
                formatList = arg.Current;
            else
                return Exit(error, BadArguments, localizer.GetString("Cli.Usage"));

        // Without "--formats" the configured alsoWrite names are used as given and unknown ones
        // drop out silently; only an explicit list is checked against ExportFormats.All.
        string[] names = formatList?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? alsoWrite.ToArray();
        if (formatList is not null && names.FirstOrDefault(name => !ExportFormats.All.Any(format => Is(format, name))) is { } unknown)
            return Exit(error, BadArguments,
                        localizer.Format("Cli.UnknownFormat", unknown,
                                         string.Join(", ", ExportFormats.All.Select(format => format.Id))));
        // The order follows ExportFormats.All, not the order typed, and a name listed twice yields
        // one format.
        List<ExportFormat> formats = ExportFormats.All.Where(format => names.Any(name => Is(format, name))).ToList();

        // Exactly two positionals are needed, and the output must end in ".pdf", because the other
        // formats are derived from it by swapping the extension.
        if (positional is not [var input, var output] || positional.Any(file => string.IsNullOrWhiteSpace(file) || file.StartsWith("--", Ordinal)) ||
            !Path.GetExtension(output).Equals(".pdf", OrdinalIgnoreCase))
            return Exit(error, BadArguments, localizer.GetString("Cli.Usage"));

        input = Path.GetFullPath(input);
        output = Path.GetFullPath(output);
        if (!File.Exists(input))
            return Exit(error, BadArguments, localizer.Format("Cli.InputMissing", input));
        // Full paths are compared with the caller's comparison, so "a.pdf" and "./A.PDF" match
        // where the file system ignores case.
        if (string.Equals(input, output, pathComparison))
            return Exit(error, BadArguments, localizer.GetString("Cli.OutputIsInput"));
        if (!Directory.Exists(Path.GetDirectoryName(output)))
            return Exit(error, BadArguments, localizer.Format("Cli.OutputFolderMissing", Path.GetDirectoryName(output)!));
        // Without --force the PDF and every derived path must be free, for example out.pdf and
        // out.docx for "--formats docx". The first one that exists is named.
        if (!force && formats.Select(format => Path.ChangeExtension(output, format.Extension)).Prepend(output).FirstOrDefault(File.Exists) is { } existing)
            return Exit(error, BadArguments, localizer.Format("Cli.OutputExists", existing));

        // Wait for the first published licence state before checking it.
        await licenses.FirstStatePublished.WaitAsync(ct).ConfigureAwait(false);
        if (!licenses.CanUse(GatedFeature.Cli))
            return Exit(error, NeedsBusiness, localizer.GetString("Cli.NeedsBusiness"));
        // A trial stops at TrialPageCap pages already used. The check only looks at usage so far, so
        // one long file can still take the total past the cap.
        if (await queue.GetTrialPagesAsync(ct).ConfigureAwait(false) >= ProcessingQueue.TrialPageCap)
            return Exit(error, NeedsBusiness, localizer.GetString("Cli.TrialCap"));

        // Starts at -1 so the first progress event is written even when zero pages are done. After
        // that, a repeat of the same count is skipped.
        var reported = -1;

        void Progress(Job job){
            if (job?.State != JobState.Processing || job.PageCount is not { } pages || job.PagesDone == reported)
                return;
            reported = job.PagesDone;
            error.WriteLine(localizer.Format("Cli.Progress", reported, pages));
        }

        // Detached in finally so a throw or cancellation leaves no handler writing to error
        // afterwards.
        queue.JobChanged += Progress;
        IReadOnlyList<Job> jobs;
        try{
            jobs = await queue.ConvertAsync(input, output, formats, force, ct).ConfigureAwait(false);
        } finally{
            queue.JobChanged -= Progress;
        }

        var failed = false;
        foreach (var converted in jobs ?? Array.Empty<Job>())
        foreach (var export in converted.Exports){
            // First() assumes the queue only reports exports for formats that were requested. An
            // unknown id would throw here.
            var format = formats.First(format => format.Id == export.Format);
            // Split files have their own OutputPath, so each export is reported beside the file it
            // belongs to.
            var path = Path.ChangeExtension(converted.OutputPath ?? output, format.Extension);
            if (export.State == ExportState.Failed){
                failed = true;
                await error.WriteLineAsync(localizer.Format("Cli.ExportFailed", path, export.Message)).ConfigureAwait(false);
            } else if (export.State == ExportState.Empty && format.EmptyKey is { } key)
                await error.WriteLineAsync(localizer.Format("Cli.ExportEmpty", path, localizer.GetString(key))).ConfigureAwait(false);
        }

        // The input was split into several files: list each of them.
        if (jobs is { Count: >= 2 } && jobs[0] is { State: JobState.Done }){
            await error.WriteLineAsync(localizer.Format("Cli.Split", jobs.Count)).ConfigureAwait(false);
            foreach (var file in jobs)
                await error.WriteLineAsync(file.OutputPath).ConfigureAwait(false);
        }


        // Only the first job decides the code. An export failure outranks both a success and an
        // already-searchable input. No job at all means the input was already queued.
        return jobs?.FirstOrDefault() is { } job ? job.State switch{
            JobState.Done => Written(job, failed ? ExportFailed : Converted),
            JobState.AlreadySearchable => Exit(error, failed ? ExportFailed : AlreadySearchable, localizer.GetString("Cli.AlreadySearchable")),
            JobState.Cancelled => Failed,
            _ when job.FailureReason is { } reason => reason == JobFailure.NeedsBusiness
                                                     ? Exit(error, NeedsBusiness, localizer.GetString("Cli.NeedsBusiness"))
                                                     : Exit(error, Failed, localizer.GetString("Queue.Failure." + reason)),
            _ => Exit(error, Failed, localizer.GetString("Queue.Failure.Unexpected"))
        } : Exit(error, Failed, localizer.GetString("Cli.AlreadyQueued"));
    }

    /// <summary>The converted file's path goes to stdout, the one line a pipeline reads.</summary>
    private static int Written(Job job, int code){
        Console.Out.WriteLine(job.OutputPath);
        return code;
    }

    private static bool Is(ExportFormat format, string name){
        return format.Id.Equals(name, OrdinalIgnoreCase);
    }

    private static int Exit(TextWriter error, int code, string message){
        error.WriteLine(message);
        return code;
    }
}
