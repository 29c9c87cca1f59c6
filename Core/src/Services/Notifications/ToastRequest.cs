namespace Core.Services.Notifications;

/// <summary>
/// A request to raise a toast.
/// </summary>
/// <param name="Title">Short title.</param>
/// <param name="Message">Body text.</param>
/// <param name="Severity">Visual + accessibility severity.</param>
/// <param name="Duration">Auto-dismiss window. <c>null</c> = sticky (explicit dismiss only).</param>
/// <param name="Actions">Optional inline action buttons rendered under the message.</param>
/// <param name="Urgency">Announcement urgency of the toast.</param>
/// <param name="ProgressId">
/// When non-null, identifies the operation whose progress updates are shown on the toast.
/// </param>
public sealed record ToastRequest
{
    public required string Title { get; init; }

    public required string Message { get; init; }

    public ToastSeverity Severity { get; init; } = ToastSeverity.Information;

    /// <summary>
    /// Defaults to the five-second window. Only an explicit null makes the toast sticky, so
    /// omitting Duration never yields a toast that stays until dismissed.
    /// </summary>
    public TimeSpan? Duration { get; init; } = DefaultDuration;

    /// <summary>
    /// Defaults to an empty list, so no action row is rendered unless the caller supplies actions.
    /// </summary>
    public IReadOnlyList<ToastAction> Actions { get; init; } = [];

    public ToastUrgency Urgency { get; init; } = ToastUrgency.Default;

    public Guid? ProgressId { get; init; }

    public static TimeSpan DefaultDuration { get; } = TimeSpan.FromSeconds(5);
}
