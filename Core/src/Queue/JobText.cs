using System.Text;
using Core.Services.Export;
using Core.Services.Recognition;

namespace Core.Queue;

/// <summary>A job's plain-text output: its pages normalized and joined by form feeds, UTF-8 with a byte order mark.</summary>
internal static class JobText {
    public static string Page(RecognizedPage page) =>
        new PageSearch(page.TextLines().Select(line => line.Words.Select(word => word.Text))).Text;

    /// <summary>
    /// Pages are separated by form feeds, so an empty page still keeps its place in the page count.
    /// </summary>
    public static string Document(IEnumerable<RecognizedPage> pages) =>
        string.Join('\x0c', pages.Select(Page));

    /// <summary>The .txt file's bytes: a .pdf keeps every page, any other document leaves out dropped pages unless all are dropped.</summary>
    public static byte[] Encode(string original, IReadOnlyList<RecognizedPage> pages) {
        // Pages are dropped only when some would remain, so a document whose pages were all
        // dropped still writes every page instead of an empty file.
        RecognizedPage[] kept = JobOutput.IsPdf(original) || pages.All(page => page.Dropped)
            ? [.. pages]
            : [.. pages.Where(page => !page.Dropped)];
        // Line breaks become CRLF before encoding; Preamble puts the UTF-8 byte order mark at the
        // start.
        string document = Document(kept).Replace("\n", "\r\n", StringComparison.Ordinal);
        var preamble = Encoding.UTF8.Preamble;
        var bytes = new byte[preamble.Length + Encoding.UTF8.GetByteCount(document)];
        preamble.CopyTo(bytes);
        Encoding.UTF8.GetBytes(document.AsSpan(), bytes.AsSpan(preamble.Length));
        return bytes;
    }
}
