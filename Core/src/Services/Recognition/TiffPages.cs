using BitMiracle.LibTiff.Classic;

namespace Core.Services.Recognition;

/// <summary>
/// The pages of a TIFF, one per directory, each decoded to BGRA whatever its storage: bilevel,
/// grey, palette, RGB, CMYK or YCbCr, with any compression and orientation LibTiff reads.
/// </summary>
internal sealed class TiffPages : IDisposable
{
    private readonly string path;
    private readonly Tiff tiff;

    public TiffPages(string path)
    {
        this.path = path;
        tiff = Tiff.Open(path, "r") ?? throw DocumentPages.Invalid(path, "is not a readable TIFF");
        Count = tiff.NumberOfDirectories();
    }

    public int Count { get; }

    /// <summary>Page <paramref name="index"/>, upright, in <paramref name="buffer"/> until the next render.</summary>
    public PageImage Render(int index, ref byte[] buffer)
    {
        if (!tiff.SetDirectory((short)index)) throw DocumentPages.Invalid(path, $"has no page {index + 1}");
        var width = tiff.GetField(TiffTag.IMAGEWIDTH)?[0].ToInt() ?? 0;
        var height = tiff.GetField(TiffTag.IMAGELENGTH)?[0].ToInt() ?? 0;
        DocumentPages.CheckPixels(path, width, height);

        var raster = new int[width * height];
        if (!tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
            throw DocumentPages.Invalid(path, $"cannot be decoded (page {index + 1})");
        DocumentPages.Rent(ref buffer, width * height * 4);
        var pixels = buffer.AsSpan(0, width * height * 4);
        for (var i = 0; i < raster.Length; i++)
        {
            // LibTiff packs each pixel as A,B,G,R from the high byte down.
            var rgba = raster[i];
            pixels[4 * i] = (byte)Tiff.GetB(rgba);
            pixels[4 * i + 1] = (byte)Tiff.GetG(rgba);
            pixels[4 * i + 2] = (byte)Tiff.GetR(rgba);
            pixels[4 * i + 3] = (byte)Tiff.GetA(rgba);
        }
        return new PageImage(width, height, width * 4, PagePixelFormat.Bgra8888, buffer.AsMemory(0, width * height * 4), Dpi());
    }

    /// <summary>The page's declared horizontal resolution, in dots per inch.</summary>
    private float Dpi()
    {
        var resolution = tiff.GetField(TiffTag.XRESOLUTION)?[0].ToFloat() ?? 0;
        var unit = (ResUnit)(tiff.GetFieldDefaulted(TiffTag.RESOLUTIONUNIT)?[0].ToInt() ?? (int)ResUnit.INCH);
        return ImageHeader.DeclaredDpi(resolution, unit switch
        {
            ResUnit.INCH => 1,
            ResUnit.CENTIMETER => 2.54f,
            _ => 0,
        });
    }

    public void Dispose() => tiff.Dispose();
}
