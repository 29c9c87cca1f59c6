namespace Core.Queue;

/// <summary>
/// A snapshot of recognition queue progress for the UI: how many jobs are
/// processing or waiting, how many finished since the last completion, and
/// the page-count based ETA for the remainder.
/// </summary>
public sealed record QueueStatus(
    int Processing,
    int Queued,
    int Finished,
    int RemainingPages,
    TimeSpan? Remaining,
    int CheckWords = 0,
    int JobsToCheck = 0);
