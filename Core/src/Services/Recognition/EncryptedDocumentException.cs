/*
 * Reports an encrypted or permission-restricted document, naming only the file rather than its
 * full path.
 */
namespace Core.Services.Recognition;

public sealed class EncryptedDocumentException(string path)
    : IOException($"{Path.GetFileName(path)} is encrypted or permission-restricted.")
;
