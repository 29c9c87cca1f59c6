namespace Core.Services.Feedback;

/// <summary>
/// An attachment the caller read and hands to the feedback service.
/// </summary>
/// <param name="FileName">Display name of the attachment.</param>
/// <param name="MediaType">MIME type, such as <c>image/png</c> or <c>application/json</c>.</param>
/// <param name="Content">
/// The attachment's bytes.
/// </param>
public sealed record FeedbackAttachment(
    string FileName,
    string MediaType,
    byte[] Content);
