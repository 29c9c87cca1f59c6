/*
 * Wraps one native Tesseract instance as a recognition engine. The constructor creates and loads
 * it. RecognizeAsync turns a page into 8-bit gray, runs recognition on a pool thread and walks the
 * result iterator into blocks, lines and words. Dispose ends the instance. Every call shares the
 * api handle and its native state, so gate lets only one read or dispose run at a time, and each
 * read clears Tesseract before the gate is released.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Core.Services.Recognition;
using SkiaSharp;

namespace Core.Services.Tesseract;

/// <summary>
/// Tesseract, through the C interface of the system's libtesseract (Debian: libtesseract5, with
/// the language data of tesseract-ocr-eng and its kin under /usr/share/tesseract-ocr/5/tessdata).
/// One engine holds one Tesseract instance and reads one page at a time. Tesseract's blocks, lines
/// and words come back as they are, with its word confidences scaled to 0..1.
/// </summary>
public sealed partial class TesseractEngine : IRecognitionEngine
{
    readonly SemaphoreSlim gate = new(1, 1);
    nint api;

    /// <param name="tessdata">The directory holding the <c>.traineddata</c> files.</param>
    /// <param name="languages">The languages to load, <c>+</c>-joined (<c>eng</c>, <c>eng+deu</c>).</param>
    public TesseractEngine(string tessdata, string languages)
    {
        // OpenMP reads its thread bound from the process environment when Tesseract loads; a
        // bound set through Environment does not reach it on its own.
        if (Environment.GetEnvironmentVariable("OMP_THREAD_LIMIT") is { } limit && !OperatingSystem.IsWindows())
            Native.setenv("OMP_THREAD_LIMIT", limit, 1);
        api = Native.TessBaseAPICreate();
        // A non-zero result means the data path or a language could not be loaded. The half-made
        // instance is deleted and api zeroed before throwing.
        if (Native.TessBaseAPIInit3(api, tessdata, languages) != 0)
        {
            Native.TessBaseAPIDelete(api);
            api = 0;
            throw new FileNotFoundException(
                $"Tesseract could not load the languages '{languages}' from '{tessdata}'.", tessdata);
        }
    }

    public ComputeDevice Device => ComputeDevice.Cpu;

    public async Task<RecognizedPage> RecognizeAsync(PageImage image, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // This is checked after the gate is held, so a Dispose that got in first gives
            // ObjectDisposedException instead of a call on a deleted handle.
            ObjectDisposedException.ThrowIf(api == 0, this);
            // The blocking native read runs on a pool thread. The gate stays held across the
            // await, so the next read waits for this one to finish.
            return await Task.Run(() => Read(image, cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Reads one page. A cancelled token stops the read between pages, not inside one: Tesseract
    /// would ask its cancel callback from its OpenMP threads, and attaching those to the runtime
    /// costs more than a page takes to read.
    /// </summary>
    unsafe RecognizedPage Read(PageImage image, CancellationToken cancellationToken)
    {
        var (gray, stride) = Gray(image);
        try
        {
            fixed (byte* pixels = gray)
            {
                // bytesPerPixel 1 matches the gray buffer. stride is that buffer's row length,
                // which for a Gray8 page may be wider than its width.
                Native.TessBaseAPISetImage(api, pixels, image.Width, image.Height, 1, stride);
                // The page's DPI is rounded, with a floor of 1: a page with Dpi 0 is given 1, and
                // one at 299.6 gets 300.
                Native.TessBaseAPISetSourceResolution(api, Math.Max(1, (int)MathF.Round(image.Dpi)));
                var failed = Native.TessBaseAPIRecognize(api, 0) != 0;
                // Checked before the failure, so a cancelled read throws
                // OperationCanceledException even when Tesseract also failed.
                cancellationToken.ThrowIfCancellationRequested();
                if (failed) throw new InvalidOperationException("Tesseract could not read the page.");
                // Blocks reads Tesseract's results, so it must run here, before the Clear below
                // drops them.
                return new RecognizedPage(image.Width, image.Height, Blocks());
            }
        }
        finally
        {
            // Drops the image and results even on failure, so the next SetImage starts on a clean
            // instance.
            Native.TessBaseAPIClear(api);
        }
    }

    /// <summary>The page as one byte per pixel, and its row length.</summary>
    static (byte[] Pixels, int Stride) Gray(PageImage image)
    {
        // A Gray8 page backed by an array starting at offset 0 is used without a copy; any other
        // backing is copied out.
        if (image.Format == PagePixelFormat.Gray8)
            return (MemoryMarshal.TryGetArray(image.Pixels, out var segment) && segment.Offset == 0
                ? segment.Array! : image.Pixels.ToArray(), image.Stride);
        var info = new SKImageInfo(image.Width, image.Height, SKColorType.Gray8, SKAlphaType.Opaque);
        var gray = new byte[info.BytesSize];
        using var pinned = new PinnedPixels(image);
        using var source = new SKPixmap(pinned.Info, pinned.Address, pinned.RowBytes);
        // Pinned so ReadPixels can write through a raw address, and freed in the finally whether
        // or not the conversion succeeds.
        var handle = GCHandle.Alloc(gray, GCHandleType.Pinned);
        try
        {
            if (!source.ReadPixels(info, handle.AddrOfPinnedObject(), info.RowBytes))
                throw new InvalidDataException("The page could not be converted for Tesseract.");
        }
        finally
        {
            handle.Free();
        }
        return (gray, info.RowBytes);
    }

    /// <summary>The words of the last read, in Tesseract's blocks and lines.</summary>
    List<PageBlock> Blocks()
    {
        var blocks = new List<PageBlock>();
        // Zero when there is no result to walk, which gives a page with no blocks.
        var iterator = Native.TessBaseAPIGetIterator(api);
        if (iterator == 0) return blocks;
        try
        {
            var page = Native.TessResultIteratorGetPageIterator(iterator);
            List<TextLine>? lines = null;
            List<RecognizedWord>? words = null;
            RectangleF block = default, line = default;

            // A line is kept only if at least one word landed in it, and a block likewise only if
            // it kept a line.
            void EndLine()
            {
                if (words is { Count: > 0 }) lines!.Add(new TextLine(line, Quad.From(line), words));
                words = null;
            }

            void EndBlock()
            {
                EndLine();
                if (lines is { Count: > 0 }) blocks.Add(new TextBlock(block, BlockRole.Body, lines));
                lines = null;
            }

            do
            {
                // The null checks open the first block and line on the first word, whether or not
                // Tesseract reports a beginning there.
                if (Native.TessPageIteratorIsAtBeginningOf(page, Level.Block) != 0 || lines is null)
                {
                    EndBlock();
                    lines = [];
                    block = Bounds(page, Level.Block);
                }
                if (Native.TessPageIteratorIsAtBeginningOf(page, Level.Line) != 0 || words is null)
                {
                    EndLine();
                    words = [];
                    line = Bounds(page, Level.Line);
                }
                var text = Text(iterator);
                // continue in a do-while jumps to the while condition, so the iterator still moves
                // on to the next word.
                if (string.IsNullOrWhiteSpace(text)) continue;
                var bounds = Bounds(page, Level.Word);
                // A confidence of 0 to 100 becomes 0 to 1, so 87 gives 0.87; anything out of range
                // is pinned to the nearer end.
                words.Add(new RecognizedWord(text.Trim(), bounds, Quad.From(bounds),
                    Math.Clamp(Native.TessResultIteratorConfidence(iterator, Level.Word) / 100f, 0, 1)));
            }
            while (Native.TessResultIteratorNext(iterator, Level.Word) != 0);
            EndBlock();
        }
        finally
        {
            Native.TessResultIteratorDelete(iterator);
        }
        return blocks;
    }

    /// <summary>
    /// Pixel coordinates with the origin at the top left, or an empty rectangle when Tesseract has
    /// no box at that level.
    /// </summary>
    static RectangleF Bounds(nint page, int level) =>
        Native.TessPageIteratorBoundingBox(page, level, out var left, out var top, out var right, out var bottom) != 0
            ? RectangleF.FromLTRB(left, top, right, bottom)
            : RectangleF.Empty;

    static string? Text(nint iterator)
    {
        // Tesseract allocates the string. It is copied into a managed string, then freed with
        // TessDeleteText even if the copy throws.
        var text = Native.TessResultIteratorGetUTF8Text(iterator, Level.Word);
        if (text == 0) return null;
        try
        {
            return Marshal.PtrToStringUTF8(text);
        }
        finally
        {
            Native.TessDeleteText(text);
        }
    }

    public void Dispose()
    {
        // Waits without a token for any running read to finish, so the instance is never ended
        // while a read is using it.
        gate.Wait();
        try
        {
            if (api == 0) return;
            // End releases the instance's loaded data and Delete frees the handle. api is then
            // zeroed, so later reads throw ObjectDisposedException and a second Dispose returns at
            // once.
            Native.TessBaseAPIEnd(api);
            Native.TessBaseAPIDelete(api);
            api = 0;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Tesseract's page iterator levels.</summary>
    static class Level
    {
        /// <summary>
        /// These are values of Tesseract's PageIteratorLevel; level 1, paragraphs, is not used.
        /// </summary>
        public const int Block = 0;
        public const int Line = 2;
        public const int Word = 3;
    }

    static unsafe partial class Native
    {
        const string Library = "libtesseract.so.5";

        [LibraryImport(Library)] public static partial nint TessBaseAPICreate();
        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
        public static partial int TessBaseAPIInit3(nint api, string datapath, string language);
        [LibraryImport(Library)] public static partial void TessBaseAPISetImage(nint api, byte* data, int width, int height, int bytesPerPixel, int bytesPerLine);
        [LibraryImport(Library)] public static partial void TessBaseAPISetSourceResolution(nint api, int ppi);
        [LibraryImport(Library)] public static partial int TessBaseAPIRecognize(nint api, nint monitor);
        [LibraryImport(Library)] public static partial nint TessBaseAPIGetIterator(nint api);
        [LibraryImport(Library)] public static partial void TessBaseAPIClear(nint api);
        [LibraryImport(Library)] public static partial void TessBaseAPIEnd(nint api);
        [LibraryImport(Library)] public static partial void TessBaseAPIDelete(nint api);
        [LibraryImport(Library)] public static partial nint TessResultIteratorGetPageIterator(nint iterator);
        [LibraryImport(Library)] public static partial int TessResultIteratorNext(nint iterator, int level);
        [LibraryImport(Library)] public static partial nint TessResultIteratorGetUTF8Text(nint iterator, int level);
        [LibraryImport(Library)] public static partial float TessResultIteratorConfidence(nint iterator, int level);
        [LibraryImport(Library)] public static partial void TessResultIteratorDelete(nint iterator);
        [LibraryImport(Library)] public static partial int TessPageIteratorIsAtBeginningOf(nint page, int level);
        [LibraryImport(Library)] public static partial int TessPageIteratorBoundingBox(nint page, int level, out int left, out int top, out int right, out int bottom);
        [LibraryImport(Library)] public static partial void TessDeleteText(nint text);
        /// <summary>
        /// The C library's setenv changes the process environment that native code reads, and
        /// overwrite 1 replaces any existing value.
        /// </summary>
        [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8)]
        public static partial int setenv(string name, string value, int overwrite);
    }
}
