namespace Core.Services;

/// <summary>
/// Signal carrying the new per-filing upload size cap, in megabytes.
/// </summary>
public sealed record FilingSizeLimitChanged(int LimitMb);
