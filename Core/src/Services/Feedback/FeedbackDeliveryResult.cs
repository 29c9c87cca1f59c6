namespace Core.Services.Feedback;

/// <summary>
/// The outcome of a feedback delivery.
/// </summary>
/// <param name="Status">Succeeded or failed.</param>
public sealed record FeedbackDeliveryResult(
    FeedbackDeliveryStatus Status);
