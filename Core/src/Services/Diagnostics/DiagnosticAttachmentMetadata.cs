namespace Core.Services.Diagnostics;

/// <summary>
/// Describes a diagnostics file attachment.
/// </summary>
/// <param name="FileName">Attachment file name.</param>
/// <param name="MediaType">MIME type of the attachment content.</param>
/// <param name="SizeBytes">Attachment size in bytes.</param>
public sealed record DiagnosticAttachmentMetadata(
    string FileName,
    string MediaType,
    long SizeBytes);
