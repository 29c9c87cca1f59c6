using System;
using System.Collections.Generic;
using Core.Services.Export;

namespace Core.Queue;

public sealed record JobExport(string Format, ExportState State, string? Message = null);

public sealed record Job(
  long           Id,
  string         Path,
  string         FileName,
  JobPriority    Priority,
  JobState       State,
  DateTime       EnqueuedUtc,
  DateTime?      StartedUtc        = null,
  DateTime?      FinishedUtc       = null,
  string?        ContentHash       = null,
  int?           PageCount         = null,
  int            PagesDone         = 0,
  string?        OutputPath        = null,
  JobFailure?    FailureReason     = null,
  int?           CheckCount        = null,
  DateTime?      OutputWrittenUtc  = null,
  bool?          OutputWatermarked = null,
  string?        TextPath          = null,
  bool           OriginalSigned    = false,
  bool           OutputNotPdfA     = false,
  long?          OutputLength      = null,
  FilingRisks    OutputFilingRisks = FilingRisks.None,
  JobOrigin?     Origin            = null,
  long?          OriginalLength    = null,
  int?           OutputPageCount   = null,
  PageEncoding?  OutputEncoding    = null)
{ // Each export the job has.
  /// <summary>
  /// Starts empty rather than null, so callers can enumerate it without a check.
  /// </summary>
  public IReadOnlyList<JobExport> Exports { get; init; } = System.Array.Empty<JobExport>();

  // The shrink ladder a shrink-to-fit job is to try.
  public IReadOnlyList<long>? ShrinkSizes { get; init; }

  /// <summary>
  /// Hot-folder origin is inferred from Background priority alone.
  /// </summary>
  public bool FromHotFolder => Priority == JobPriority.Background;
  public bool FromScan => Origin == JobOrigin.Scan;

  /// <summary>
  /// Every state other than Queued or Processing counts as finished, failures included.
  /// </summary>
  public bool IsFinished => State is not (JobState.Queued or JobState.Processing);
  /// <summary>
  /// A null or empty search matches every job. Otherwise the match ignores case.
  /// </summary>
  public bool FileNameContains(string? search) =>
    string.IsNullOrEmpty(search) || FileName.Contains(search, System.StringComparison.OrdinalIgnoreCase);

  // A finished job the safety check flagged, so the row can say "Done, needs check".
  public bool NeedsReview => State == JobState.Done && (CheckCount ?? 0) > 0;

  /// <summary>Whether the row marks the file as signed: the original was signed and the job
  /// ended Done or already searchable.</summary>
  public bool ShowsSigned => OriginalSigned && (State is JobState.Done or JobState.AlreadySearchable);

  // Only when it ended Done, the same line the other markers hold.
  public bool ShowsNotPdfA => OutputNotPdfA && State == JobState.Done;

  // The filing check found risks in the output; Done only.
  public bool ShowsNotFilingSafe => OutputFilingRisks != FilingRisks.None && State == JobState.Done;

  // A finished job's output is over the size limit.
  public bool ExceedsSize(int limitMb) => State == JobState.Done && OutputLength > limitMb * 1_000_000L;

  /// <summary>
  /// This holds only when a Done output is over the limit, the job did not come from the hot
  /// folder, no original length is recorded, the source is not a PDF, and the encoding is not
  /// bilevel. A null encoding passes. A null OutputLength fails ExceedsSize, which uses decimal
  /// megabytes: 25 means 25,000,000 bytes.
  /// </summary>
  public bool CanShrinkToFit(int limitMb) =>
    ExceedsSize(limitMb) && !FromHotFolder
    && OriginalLength is null && !JobOutput.IsPdf(Path)
    && OutputEncoding != PageEncoding.Bilevel;

  // Whether either of the row's two markers — "Signed" and "Not PDF/A" — shows.
  public bool ShowsFileMarkers => ShowsSigned || ShowsNotPdfA;

  /// <summary>
  /// A null PageCount makes the comparison false, so any progress then reads as Fully. For example,
  /// 3 of 10 pages gives Partly, while 3 pages with no count gives Fully. Zero pages done is always
  /// Not, even when PageCount is 0.
  /// </summary>
  public Searchable Searchable =>
    PagesDone == 0 ? Searchable.Not
  : PagesDone < PageCount  ? Searchable.Partly
                           : Searchable.Fully;
}

/// <summary>How far OCR got through the file, in language the user can act on — "there is
/// no text in this PDF" is a different fact from "part of it was read".</summary>
public enum Searchable { Not, Partly, Fully }
