namespace Core.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using Core.Localization;
using Core.Queue;
using Core.Services;
using Core.Services.Export;
using Core.Services.Licensing;
using Core.Services.Recognition;
using ReactiveUI;

/// <summary>
/// A job in the queue as it is shown to the user.
/// </summary>
public sealed class JobViewModel : ViewModelBase
{
    /// <summary>Where a job's page thumbnails are stored.</summary>
    private readonly Func<string, string> thumbnailPath;

    /// <summary>The preferences holding the filing size limit.</summary>
    private readonly IUserPreferencesService? preferences;
    private Job? job;
    private double? download;
    private bool isSelected;

    public JobViewModel(Job job, Func<string, string> thumbnailPath, IUserPreferencesService? preferences = null)
    {
        this.thumbnailPath = thumbnailPath;
        this.preferences = preferences;
        this.job = job;
    }

    /// <summary>What is known of the job itself.</summary>
    public Job? Job
    {
        get => job;
        private set
        {
            // Every derived property is raised again even when the same job reference is set,
            // since RefreshTexts runs unconditionally.
            this.RaiseAndSetIfChanged(ref job, value);
            this.RaisePropertyChanged(nameof(IsProcessing));
            this.RaisePropertyChanged(nameof(CanCancel));
            this.RaisePropertyChanged(nameof(CanRemove));
            this.RaisePropertyChanged(nameof(CanReveal));
            this.RaisePropertyChanged(nameof(CanRetry));
            this.RaisePropertyChanged(nameof(ThumbnailPath));
            this.RaisePropertyChanged(nameof(IsWatermarked));
            this.RaisePropertyChanged(nameof(FileName));
            RefreshTexts();
        }
    }

    /// <summary>How much of the engine has been downloaded before this job could start, while there is a download.</summary>
    public double? Download
    {
        get => download;
        private set
        {
            this.RaiseAndSetIfChanged(ref download, value);
            RaiseProgress();
        }
    }

    /// <summary>Whether the job is part of the current selection.</summary>
    public bool IsSelected
    {
        get => isSelected;
        internal set
        {
            this.RaiseAndSetIfChanged(ref isSelected, value);
            // Selection is part of the item status, so that text has to be raised along with it.
            this.RaisePropertyChanged(nameof(ItemStatus));
        }
    }

    /// <summary>The per-item status that does not belong with the page/size line, when any applies.</summary>
    public string? ItemStatus
    {
        get
        {
            var localizer = LocalizationService.Current;
            var parts = new List<string>();

            if (IsSelected)
                parts.Add(localizer.GetString("Queue.Job.Selected"));
            if (Job.FromHotFolder)
                parts.Add(localizer.GetString("Queue.Job.HotFolder"));
            if (IsWatermarked)
                parts.Add(localizer.GetString("Queue.Job.Watermarked"));
            if (Job.ShowsSigned)
                parts.Add(localizer.GetString("Queue.Job.Signed"));
            if (Job.ShowsNotPdfA)
                parts.Add(localizer.GetString("Queue.Job.NotPdfA"));
            if (NotFilingSafeText is { } risks)
                parts.Add(risks);
            if (OversizeText is { } oversize)
                parts.Add(oversize);
            if (ExportsText is { } exports)
                parts.Add(exports);

            // With nothing to say the status is null rather than empty, so the view can hide it.
            return parts.Count == 0 ? null : string.Join(", ", parts);
        }
    }

    /// <summary>Whether the finished file had a watermark drawn over it.</summary>
    public bool IsWatermarked =>
        Job is { State: JobState.Done, OutputWatermarked: true };

    /// <summary>
    /// That the finished file is not safe to file, naming the risks it carries, when it is not.
    /// </summary>
    public string? NotFilingSafeText
    {
        get
        {
            if (!Job.ShowsNotFilingSafe)
                return null;

            return LocalizationService.Current.Format(
                "Queue.Job.NotFilingSafe",
                string.Join(
                    ", ",
                    Enum.GetValues<FilingRisks>()
                        .Where(flag => flag != FilingRisks.None && Job.OutputFilingRisks.HasFlag(flag))
                        .Select(flag => LocalizationService.Current.GetString($"Queue.Job.Filing.{flag}"))));
        }
    }

    /// <summary>
    /// That the finished file is bigger than the filing size limit, with the sizes it went through when it was
    /// shrunk.
    /// </summary>
    public string? OversizeText
    {
        get
        {
            // Without preferences there is no limit to compare against, so no oversize text is
            // produced and CanShrinkToFit stays false.
            if (preferences is not { } settings || !Job.ExceedsSize(settings.FilingSizeLimitMb))
                return null;

            // With shrink sizes recorded, the text lists each size in order, joined by arrows and
            // formatted by SizeText.
            return Job.ShrinkSizes is not { } sizes
                ? LocalizationService.Current.Format("Queue.Job.Oversize", settings.FilingSizeLimitMb)
                : LocalizationService.Current.Format(
                    "Queue.Job.Oversize.Shrunk",
                    settings.FilingSizeLimitMb,
                    string.Join(" → ", sizes.Select(SizeText)));
        }
    }

    /// <summary>Whether the finished file is bigger than the limit and can still be shrunk to fit it.</summary>
    public bool CanShrinkToFit =>
        preferences is { } settings && Job.CanShrinkToFit(settings.FilingSizeLimitMb);

    /// <summary>Which extra outputs could not be made, and why.</summary>
    public string? ExportsText
    {
        get
        {
            var localizer = LocalizationService.Current;

            // Exports that went through have nothing to say.
            var described = Job.Exports.Select(export =>
            {
                // An export whose format id matches no known format is skipped, since every case
                // in the switch needs a format.
                var format = ExportFormats.All.FirstOrDefault(candidate => candidate.Id == export.Format);

                // Only locked exports with a gate, empty exports with an empty key and failed
                // exports produce text; every other state gives null and is filtered out below.
                return export.State switch
                {
                    ExportState.Locked when format?.Gate is { } gate =>
                        localizer.Format(
                            "Export.Locked",
                            localizer.GetString(format.DisplayNameKey),
                            localizer.GetString($"License.Tier.{EntitlementRegistry.RequiredTier(gate)}")),
                    ExportState.Empty when format?.EmptyKey is { } key => localizer.GetString(key),
                    ExportState.Failed when format is not null =>
                        localizer.Format("Export.Failed", localizer.GetString(format.DisplayNameKey), export.Message ?? ""),
                    _ => null,
                };
            });

            var parts = described.OfType<string>().ToArray();

            return parts.Length == 0 ? null : string.Join(", ", parts);
        }
    }

    /// <summary>Whether there is anything to show on the card's bottom line.</summary>
    public bool ShowsMarkers =>
        IsWatermarked || Job.ShowsFileMarkers || NotFilingSafeText is not null || OversizeText is not null || ExportsText is not null;

    /// <summary>The original file name.</summary>
    public string FileName => Job.FileName;

    /// <summary>The on-disk path of a thumbnail of the first page, once <see cref="Job"/> has one.</summary>
    public string? ThumbnailPath =>
        Job.ContentHash is { } hash
        ? thumbnailPath(hash)
        : null;

    /// <summary>What has happened to the job so far, and how much of its text there is to check.</summary>
    public string StateText =>
        CheckText is { } check
        ? StateOnlyText + " · " + check
        : StateOnlyText;

    /// <summary>
    /// What has happened to the job, without how much of its text there is to check.
    /// </summary>
    public string StateOnlyText =>
        Job is { State: JobState.Done, CheckCount: null }
        ? LocalizationService.Current.GetString("Queue.State.NotCheckable")
        : LocalizationService.Current.GetString("Queue.State." + Job.State);

    /// <summary>
    /// How many words of the finished job's text to check, when there is anything to check.
    /// </summary>
    public string? CheckText =>
        Job is { State: JobState.Done, CheckCount: > 0 and var words }
        ? LocalizationService.Current.Format("Queue.State.ToCheck", words)
        : null;

    /// <summary>Whether there is a <see cref="CheckText"/>.</summary>
    public bool HasCheckWords => CheckText is not null;

    /// <summary>Whether <see cref="StateText"/> means anything, so that a card which lacks it shows its pages instead.</summary>
    public bool ShowsState => Job.State is not (JobState.Done or JobState.AlreadySearchable);

    /// <summary>What the job produced: its page count and, once done, how big the result is.</summary>
    public string PagesText
    {
        get
        {
            // The output page count wins over the source page count once there is one. With
            // neither, the text is empty, and StateAndPagesText and CardPagesText then leave out
            // their separator.
            var pagesText = (Job.OutputPageCount ?? Job.PageCount) is { } pages
                ? pages == 1
                    ? LocalizationService.Current.GetString("Queue.OnePage")
                    : LocalizationService.Current.Format("Queue.Pages", pages)
                : "";

            // The size is appended only when the job is done and its output length is known,
            // joined with the same middle-dot separator the state line uses.
            return Job is { State: JobState.Done, OutputLength: { } bytes }
                ? pagesText + " · " + SizeText(bytes)
                : pagesText;
        }
    }

    /// <summary>A size in the way the card shows one.</summary>
    internal static string SizeText(long bytes) =>
        bytes >= 1_000_000
        ? LocalizationService.Current.Format("Queue.Size.MB", bytes / 1_000_000d)
        : LocalizationService.Current.Format("Queue.Size.KB", (bytes + 500) / 1_000);

    /// <summary>What the card shows under the name, whichever of the state and page lines there are.</summary>
    public string StateAndPagesText =>
        PagesText.Length == 0
        ? StateText
        : StateText + " · " + PagesText;

    /// <summary>The page count for a card whose line above already says what has happened.</summary>
    public string CardPagesText =>
        PagesText.Length > 0 && (ShowsState || HasCheckWords)
        ? " · " + PagesText
        : PagesText;

    /// <summary>Whether the job's text is being read just now.</summary>
    public bool IsProcessing => Job.State == JobState.Processing;

    /// <summary>
    /// The progress line: how much of the engine has been downloaded while there is a download, otherwise the page
    /// reached out of the document's page count.
    /// </summary>
    public string ProgressText =>
        Download is { } downloaded
        ? LocalizationService.Current.Format("Queue.Downloading", (int)(downloaded * 100))
        : Job.PageCount is { } pages
        ? LocalizationService.Current.Format("Queue.Progress", Job.PagesDone, pages)
        : "";

    /// <summary>The progress as a percentage.</summary>
    public double ProgressPercent =>
        Download is { } downloaded
        ? downloaded * 100
        : Job.PageCount is { } pages and > 0 ? 100.0 * Job.PagesDone / pages : 0;

    /// <summary>Whether the job can still be cancelled.</summary>
    public bool CanCancel => !Job.IsFinished;

    /// <summary>Whether the job can be removed from the queue.</summary>
    public bool CanRemove => Job.IsFinished;

    /// <summary>Whether the job can be put back into the queue.</summary>
    public bool CanRetry => Job.State is JobState.Cancelled or JobState.Failed;

    /// <summary>Whether the job has an output to be shown.</summary>
    public bool CanReveal => Job.OutputPath is not null;

    /// <summary>How a failure is explained, when one is.</summary>
    public string? FailureText =>
        Job.FailureReason switch
        {
            null => null,
            JobFailure.Unreadable => LocalizationService.Current.Format("Queue.Failure.Unreadable", ReadableFormats()),
            var reason => LocalizationService.Current.GetString("Queue.Failure." + reason),
        };

    /// <summary>
    /// The formats that can be read, each once, for the message about a file that is none of them: all but the last
    /// joined by commas, and the last one given apart.
    /// </summary>
    private static string ReadableFormats()
    {
        // Several formats can share one display name, so names are made distinct before the last
        // is split off. names[..^1] and names[^1] need at least one name; with none, names[^1]
        // throws.
        var names = DocumentPages.Formats.Select(format => format.Name).Distinct().ToArray();

        return LocalizationService.Current.Format(
            "Queue.Failure.Unreadable.Or",
            string.Join(", ", names[..^1]),
            names[^1]);
    }

    /// <summary>Filled in from the description the queue gave for it.</summary>
    internal void Update(Job job)
    {
        // Setting Job raises every derived property and re-renders the localized texts, so the job
        // has to be swapped in before the download is dropped; Download's setter then raises only
        // the progress pair.
        Job = job;

        // The download is over once pages are being read or the job is no longer processing.
        if (job.PagesDone is > 0 || job.State != JobState.Processing)
            Download = null;
    }

    /// <summary>Shows how much of the engine has been downloaded, until the download is complete.</summary>
    internal void ShowDownload(double fraction) =>
        Download = fraction < 1 ? fraction : null;

    /// <summary>Refreshes the literals rendered from <see cref="Job"/> after a localization change.</summary>
    internal void RefreshTexts()
    {
        this.RaisePropertyChanged(nameof(StateText));
        this.RaisePropertyChanged(nameof(ShowsState));
        this.RaisePropertyChanged(nameof(StateOnlyText));
        this.RaisePropertyChanged(nameof(CheckText));
        this.RaisePropertyChanged(nameof(HasCheckWords));
        this.RaisePropertyChanged(nameof(PagesText));
        this.RaisePropertyChanged(nameof(StateAndPagesText));
        this.RaisePropertyChanged(nameof(CardPagesText));
        this.RaisePropertyChanged(nameof(FailureText));
        this.RaisePropertyChanged(nameof(NotFilingSafeText));
        this.RaisePropertyChanged(nameof(OversizeText));
        this.RaisePropertyChanged(nameof(CanShrinkToFit));
        this.RaisePropertyChanged(nameof(ExportsText));
        this.RaisePropertyChanged(nameof(ShowsMarkers));
        this.RaisePropertyChanged(nameof(ItemStatus));
        RaiseProgress();
    }

    private void RaiseProgress()
    {
        this.RaisePropertyChanged(nameof(ProgressText));
        this.RaisePropertyChanged(nameof(ProgressPercent));
    }
}
