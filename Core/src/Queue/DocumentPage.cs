using Core.Services.Recognition;

namespace Core.Queue;

/// <summary>
///     One page going into a finished document.
/// </summary>
/// <param name="Layout">What the OCR found on the page.</param>
/// <param name="CheckWords">Indexes of words in <see cref="Layout"/> for the spell checker.</param>
/// <param name="Source">Whether recognition read the PDF's own text or rendered the page first.</param>
/// <param name="Origin">
///     The document this page came from, set only on pages appended from a second source - null on the document's own
///     pages.
/// </param>
/// <param name="Rotation">Degrees of clockwise turn applied to the page so it leaves upright; 0 when none is needed.</param>
public sealed record DocumentPage(int Number, RecognizedPage Layout, IReadOnlySet<int> CheckWords, PageSource Source,
                                  string? Origin = null, int Rotation = 0);
