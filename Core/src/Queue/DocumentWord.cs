namespace Core.Queue;

/// <summary>
///     One occurrence of a word: the document by its content hash, the page, and the word's ordinal.
/// </summary>
public readonly record struct DocumentWord(string ContentHash, int Page, int Ordinal);
