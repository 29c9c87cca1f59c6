using System.Runtime.InteropServices;

using Core.Services.Recognition;

namespace Core.Services.Export;

/// <summary>
/// Writes several source documents into one combined PDF. PDFium is not thread-safe: every PDFium call
/// here runs under the shared gate, and the document being created, the source currently open, and the
/// save are strictly sequential.
/// </summary>
internal static class CombinedPdf
{
    /// <summary>
    /// Appends every source, in order, to one new PDF written to <paramref name="destination"/>.
    /// Returns, in order, each source's page count.
    /// </summary>
    public static Task<IReadOnlyList<int>> WriteAsync(IReadOnlyList<string> sources, Stream destination, CancellationToken ct) =>
        Task.Run(() => Write(sources, destination, ct), ct);

    private static IReadOnlyList<int> Write(IReadOnlyList<string> sources, Stream destination, CancellationToken ct)
    {
        nint combined;
        lock (Pdfium.Gate)
        {
            Pdfium.EnsureInitialized();
            combined = Pdfium.FPDF_CreateNewDocument();
        }

        try
        {
            var counts = new List<int>(sources.Count);
            foreach (var source in sources)
            {
                ct.ThrowIfCancellationRequested();
                counts.Add(Import(combined, source, Pdf(source, ct)));
            }

            lock (Pdfium.Gate)
            {
                SearchablePdfCopy.Save(combined, destination, SearchablePdfCopy.NoIncremental);
            }

            return counts;
        }
        finally
        {
            lock (Pdfium.Gate)
            {
                Pdfium.FPDF_CloseDocument(combined);
            }
        }
    }

    /// <summary>
    /// An empty recognized page, used for every page of an image source so it is written without text.
    /// </summary>
    private static readonly RecognizedPage NoText = new(1, 1, []);

    /// <summary>
    /// <paramref name="source"/> as PDF bytes — the file itself for a PDF, otherwise a PDF built from
    /// the image with one page per image page.
    /// </summary>
    private static byte[] Pdf(string source, CancellationToken ct)
    {
        if (Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return File.ReadAllBytes(source);
        }

        int pages;
        using (var document = DocumentPages.Open(source))
        {
            pages = document.Count;
        }

        using var bytes = new MemoryStream();
        SearchablePdf.Export(
            new RecognizedDocument(source, [.. Enumerable.Repeat(NoText, pages)], null),
            watermark: null, archival: false, PageEncoding.Original, bytes, ct);
        return bytes.ToArray();
    }

    /// <summary>
    /// Appends <paramref name="source"/>'s pages to the combined document, returning how many. An
    /// encrypted source throws <see cref="EncryptedDocumentException"/>; an unreadable one is reported
    /// as invalid.
    /// </summary>
    private static int Import(nint combined, string source, byte[] data)
    {
        var pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            lock (Pdfium.Gate)
            {
                var document = Pdfium.FPDF_LoadMemDocument64(pinned.AddrOfPinnedObject(), (nuint)data.Length, 0);
                if (document == 0)
                {
                    var error = Pdfium.FPDF_GetLastError();
                    throw error is Pdfium.FPDF_ERR_PASSWORD or Pdfium.FPDF_ERR_SECURITY
                        ? new EncryptedDocumentException(source)
                        : DocumentPages.Invalid(source, "is not a readable PDF");
                }

                try
                {
                    if (Pdfium.FPDF_GetSecurityHandlerRevision(document) != -1)
                    {
                        throw new EncryptedDocumentException(source);
                    }

                    if (!Pdfium.FPDF_ImportPages(combined, document, 0, Pdfium.FPDF_GetPageCount(combined)))
                    {
                        throw DocumentPages.Invalid(source, "has pages PDFium cannot copy");
                    }

                    return Pdfium.FPDF_GetPageCount(document);
                }
                finally
                {
                    Pdfium.FPDF_CloseDocument(document);
                }
            }
        }
        finally
        {
            pinned.Free();
        }
    }
}
