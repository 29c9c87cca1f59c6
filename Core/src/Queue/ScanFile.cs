using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BitMiracle.LibTiff.Classic;
using Core.Platform;

namespace Core.Queue;

/// <summary>
/// A scan job's page stream, written to a multi-page TIFF in a folder. Pages arrive one at a
/// time, as a page feeder's output does, and the file is finished before this returns.
/// </summary>
internal static class ScanFile
{
    /// <summary>
    /// JPEG's quality in a grey or colour scan's pages.
    /// </summary>
    private const int JpegQuality = 85;

    /// <summary>
    /// The prefix of a scan's TIFF ImageDescription naming how many blank pages ran before one
    /// that carries no separator code.
    /// </summary>
    private const string BlankSeparatorsDescription = "Inklight blank separators: ";

    /// <param name="folder">Where the file goes: not there yet, it is created first.</param>
    /// <param name="pages">The pages, in the order the scanner delivered them.</param>
    /// <param name="blankSeparatorRun">
    /// The run of blank pages recorded in each page's ImageDescription, for
    /// <see cref="BlankSeparatorRun"/> to read back; none when null.
    /// </param>
    /// <param name="now">Part of the name, keeping one device's scans apart.</param>
    /// <param name="progress">A page count as each finishes, for a reporting surface to follow.</param>
    /// <returns>
    /// The file's full name, its page count, and - when the stream ended on an error after at
    /// least one page - what stopped it. If the run was cancelled or nothing was read at all,
    /// the file is deleted and no name is returned.
    /// </returns>
    public static async Task<(string Path, int Pages, Exception? Error)> WriteAsync(
        string folder,
        IAsyncEnumerable<ScanPage> pages,
        int? blankSeparatorRun,
        DateTime now,
        IProgress<int> progress,
        CancellationToken ct)
    {
        // The folder must exist before JobOutput.Claim picks a free name in it.
        Directory.CreateDirectory(folder);
        string path;
        // Only the claimed name is kept; the claim is disposed before Tiff.Open reopens the path
        // for writing.
        using (var output = JobOutput.Claim(
            folder, $"Scan {now.ToString("yyyy-MM-dd HH.mm", CultureInfo.InvariantCulture)}", [".tiff"])[0])
        {
            path = output.Name;
        }
        // Counts pages fully written; it decides whether a failed or empty run keeps its file.
        var count = 0;
        Exception? error = null;
        try
        {
            using (var tiff = Tiff.Open(path, "w")
                ?? throw new IOException($"{path} cannot be written."))
            {
                // The token goes to the enumerator, so cancelling ends MoveNextAsync in the
                // producer as well.
                await using var enumerator = pages.GetAsyncEnumerator(ct);
                while (true)
                {
                    // Once a page has been read, an error from the producer ends the run and
                    // the pages already read are kept. A caller's own cancel stays an error.
                    try
                    {
                        if (!await enumerator.MoveNextAsync().ConfigureAwait(false))
                        {
                            break;
                        }
                    }
                    catch (Exception thrown) when (count > 0 && !ct.IsCancellationRequested)
                    {
                        error = thrown;
                        break;
                    }

                    // Every page gets the same description, though BlankSeparatorRun reads only
                    // the first.
                    Write(tiff, enumerator.Current, blankSeparatorRun is int run
                        ? BlankSeparatorsDescription + run.ToString(CultureInfo.InvariantCulture)
                        : null);
                    // Reported only after the page's directory is written, so the count never
                    // includes a half-written page.
                    progress.Report(++count);
                }
            }
        }
        catch
        {
            File.Delete(path);
            throw;
        }

        // A run with nothing in it, or one that was cancelled, leaves no file behind.
        if (count > 0 && !ct.IsCancellationRequested)
        {
            return (path, count, error);
        }

        File.Delete(path);
        // A null path tells the caller nothing was kept; the count still says how many pages were
        // read before a cancel.
        return (null, count, null);
    }

    /// <summary>
    /// The run of blank pages a scan written by <see cref="WriteAsync"/> recorded in its first
    /// page's ImageDescription, or null when the file cannot be read or records none.
    /// </summary>
    public static int? BlankSeparatorRun(string path)
    {
        using var tiff = Tiff.Open(path, "r");
        // A file that fails to open gives a null Tiff, so the method returns null and does not
        // throw.
        var description = tiff?.GetField(TiffTag.IMAGEDESCRIPTION)?[0].ToString();
        return description is not null
            && description.StartsWith(BlankSeparatorsDescription, StringComparison.Ordinal)
            && int.TryParse(description.AsSpan(BlankSeparatorsDescription.Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out var run)
            ? run
            : null;
    }

    /// <summary>
    /// One page as a TIFF directory: CCITT Group 4 for black-and-white pages, JPEG for grey and
    /// colour ones, with <paramref name="description"/>, if any, as its ImageDescription.
    /// </summary>
    private static void Write(Tiff tiff, ScanPage page, string? description)
    {
        // Set before the page's other tags, on the directory being built for this page.
        if (description is not null)
        {
            tiff.SetField(TiffTag.IMAGEDESCRIPTION, description);
        }
        tiff.SetField(TiffTag.SUBFILETYPE, (int)FileType.PAGE);
        tiff.SetField(TiffTag.IMAGEWIDTH, page.Width);
        tiff.SetField(TiffTag.IMAGELENGTH, page.Height);
        tiff.SetField(TiffTag.PLANARCONFIG, (int)PlanarConfig.CONTIG);
        tiff.SetField(TiffTag.XRESOLUTION, (float)page.Dpi);
        tiff.SetField(TiffTag.YRESOLUTION, (float)page.Dpi);
        tiff.SetField(TiffTag.RESOLUTIONUNIT, (int)ResUnit.INCH);

        if (page.Colour == ScanColour.BlackAndWhite)
        {
            tiff.SetField(TiffTag.BITSPERSAMPLE, new object[] { 1 });
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, new object[] { 1 });
            // A set bit renders black.
            tiff.SetField(TiffTag.PHOTOMETRIC, (int)Photometric.MINISWHITE);
            tiff.SetField(TiffTag.COMPRESSION, (int)Compression.CCITTFAX4);
            // The whole image is the page's one strip.
            tiff.SetField(TiffTag.ROWSPERSTRIP, page.Height);
        }
        else
        {
            var colour = page.Colour == ScanColour.Colour;
            tiff.SetField(TiffTag.BITSPERSAMPLE, new object[] { 8 });
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, new object[] { colour ? 3 : 1 });
            tiff.SetField(TiffTag.COMPRESSION, (int)Compression.JPEG);
            tiff.SetField(TiffTag.PHOTOMETRIC, (int)(colour ? Photometric.YCBCR : Photometric.MINISBLACK));
            if (colour)
            {
                // The rows are handed over as RGB and converted to YCbCr by the codec.
                tiff.SetField(TiffTag.JPEGCOLORMODE, (int)JpegColorMode.RGB);
            }
            tiff.SetField(TiffTag.JPEGQUALITY, JpegQuality);
            // With 16 rows per strip, JPEG's 16-row colour blocks fall on strip edges.
            tiff.SetField(TiffTag.ROWSPERSTRIP, 16);
        }

        var stride = page.Stride;
        for (var row = 0; row < page.Height; row++)
        {
            // Each row starts at row * Stride in Pixels, so padding at a row's end is skipped.
            if (!tiff.WriteScanline(page.Pixels, row * stride, row, 0))
            {
                throw new IOException($"Writing row {row} of a {page.Colour} scan page failed.");
            }
        }
        // Closes this page's directory; the next SetField calls start a new page.
        if (!tiff.WriteDirectory())
        {
            throw new IOException($"Writing a {page.Colour} scan page failed.");
        }
    }

    /// <summary>The default save-to folder, under the user's own Documents.</summary>
    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Inklight Scans");
}
