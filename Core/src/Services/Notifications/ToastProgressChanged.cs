namespace Core.Services.Notifications;

/// <summary>
/// Progress update for a running toast. Use when one operation can take longer than a
/// single toast auto-dismiss window — update the existing toast via
/// <see cref="IToastService.ReportProgress"/> instead of stacking new ones.
/// </summary>
public sealed record ToastProgressChanged(Guid ProgressId, double Percentage);
