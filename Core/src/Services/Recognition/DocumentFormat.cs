/*
 * Describes a document format by name, file extensions, Apple type and MIME type.
 */
namespace Core.Services.Recognition;

public sealed record DocumentFormat(
    string Name,
    string[] Extensions,
    string AppleType,
    string MimeType,
    PlatformImageFormat? PlatformFormat = null);
