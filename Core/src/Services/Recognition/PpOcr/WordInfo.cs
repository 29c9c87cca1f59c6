namespace Core.Services.Recognition.PpOcr;

/// <summary>
/// Per-line word grouping from the CTC decoder.
/// </summary>
internal sealed class WordInfo
{
    /// <summary>Length of the decoded line text.</summary>
    public float LineTxtLen { get; internal set; }

    /// <summary>One inner list per word: each cell is a single character (UTF-16 substring).</summary>
    public List<List<string>> Words { get; } = [];

    /// <summary>One inner list per word: column indices into the model's time axis.</summary>
    public List<List<int>> WordCols { get; } = [];

    /// <summary>Start position of each word.</summary>
    public List<int> WordStarts { get; } = [];

    /// <summary>
    /// One entry per word, at the same index as its entry in Words.
    /// </summary>
    public List<WordType> WordTypes { get; } = [];

    /// <summary>Per-character confidences.</summary>
    public List<float> Confs { get; } = [];
}
