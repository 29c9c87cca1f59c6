// Stand-in of the scanner SDK's image types (NAPS2.Images): in-memory pixel buffers in the
// formats the SDK hands out, with row locking as the SDK does it. Not the SDK itself.
using System.Runtime.InteropServices;

namespace NAPS2.Images;

public enum ImagePixelFormat
{
    Unsupported,
    BW1,
    Gray8,
    RGB24,
    ARGB32,
}

public enum LockMode
{
    ReadOnly,
    WriteOnly,
    ReadWrite,
}

/// <summary>
/// A locked image's rows: where they start, their stride and how pixels are laid out.
/// </summary>
public struct BitwiseImageData
{
    public nint safePtr;
    public int stride;
    public int w;
    public int h;
    public int bytesPerPixel;
    public int bitsPerPixel;
    public int rOff;
    public int gOff;
    public int bOff;
    public int aOff;
    public bool hasAlpha;
    public bool invertY;
    public bool invertColorSpace;
}

public interface IMemoryImage : IDisposable
{
    int Width { get; }
    int Height { get; }
    float HorizontalResolution { get; }
    float VerticalResolution { get; }
    ImagePixelFormat PixelFormat { get; }

    /// <summary>
    /// Pins the pixels for direct access until the returned lock is disposed. A write-only lock
    /// hands out a fresh buffer whose contents are undefined and stores it back on release.
    /// </summary>
    IDisposable Lock(LockMode lockMode, out BitwiseImageData imageData);

    IMemoryImage CopyWithPixelFormat(ImagePixelFormat pixelFormat);
}

/// <summary>
/// Decodes image files into memory images.
/// </summary>
public abstract class ImageContext
{
    public IMemoryImage Load(string path) => Load(path, 0);

    /// <summary>Decodes the file and stamps it with the resolution it was acquired at.</summary>
    internal abstract IMemoryImage Load(string path, float resolution);
}

/// <summary>
/// One scanned page as the SDK delivers it.
/// </summary>
public sealed class ProcessedImage : IDisposable
{
    private readonly IMemoryImage _image;

    internal ProcessedImage(IMemoryImage image) => _image = image;

    /// <summary>A copy of the page's pixels, owned by the caller.</summary>
    public IMemoryImage Render() => _image.CopyWithPixelFormat(_image.PixelFormat);

    public void Dispose() => _image.Dispose();
}

/// <summary>
/// Pixels in one buffer, rows top first, padded to four bytes. BW1 stores 1 as white, most
/// significant bit first; RGB24 and ARGB32 store blue, green, red (and alpha).
/// </summary>
internal sealed class MemoryImage : IMemoryImage
{
    private byte[] _pixels;
    private bool _disposed;

    public MemoryImage(int width, int height, ImagePixelFormat pixelFormat, float resolution)
    {
        Width = width;
        Height = height;
        PixelFormat = pixelFormat;
        HorizontalResolution = resolution;
        VerticalResolution = resolution;
        Stride = StrideOf(pixelFormat, width);
        _pixels = new byte[Stride * height];
    }

    public int Width { get; }
    public int Height { get; }
    public float HorizontalResolution { get; }
    public float VerticalResolution { get; }
    public ImagePixelFormat PixelFormat { get; }
    public int Stride { get; }
    internal byte[] Pixels => _pixels;

    public static int StrideOf(ImagePixelFormat format, int width) => format switch
    {
        ImagePixelFormat.BW1 => ((width + 7) / 8 + 3) & ~3,
        ImagePixelFormat.Gray8 => (width + 3) & ~3,
        ImagePixelFormat.RGB24 => (width * 3 + 3) & ~3,
        ImagePixelFormat.ARGB32 => width * 4,
        _ => throw new ArgumentException($"Unsupported pixel format {format}.", nameof(format)),
    };

    public IDisposable Lock(LockMode lockMode, out BitwiseImageData imageData)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        byte[] buffer = lockMode == LockMode.WriteOnly ? new byte[_pixels.Length] : _pixels;
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        int bytesPerPixel = PixelFormat switch
        {
            ImagePixelFormat.ARGB32 => 4,
            ImagePixelFormat.RGB24 => 3,
            _ => 1,
        };
        imageData = new BitwiseImageData
        {
            safePtr = handle.AddrOfPinnedObject(),
            stride = Stride,
            w = Width,
            h = Height,
            bytesPerPixel = bytesPerPixel,
            bitsPerPixel = PixelFormat == ImagePixelFormat.BW1 ? 1 : bytesPerPixel * 8,
            bOff = 0,
            gOff = bytesPerPixel > 1 ? 1 : 0,
            rOff = bytesPerPixel > 1 ? 2 : 0,
            aOff = 3,
            hasAlpha = PixelFormat == ImagePixelFormat.ARGB32,
        };
        return new Release(() =>
        {
            handle.Free();
            if (!ReferenceEquals(buffer, _pixels))
            {
                _pixels = buffer;
            }
        });
    }

    public IMemoryImage CopyWithPixelFormat(ImagePixelFormat pixelFormat)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var copy = new MemoryImage(Width, Height, pixelFormat, HorizontalResolution);
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                var (r, g, b) = GetPixel(x, y);
                copy.SetPixel(x, y, r, g, b);
            }
        }
        return copy;
    }

    public (byte R, byte G, byte B) GetPixel(int x, int y)
    {
        int row = y * Stride;
        switch (PixelFormat)
        {
            case ImagePixelFormat.BW1:
                byte level = (_pixels[row + x / 8] & (0x80 >> (x % 8))) != 0 ? (byte)255 : (byte)0;
                return (level, level, level);
            case ImagePixelFormat.Gray8:
                byte grey = _pixels[row + x];
                return (grey, grey, grey);
            default:
                int pixel = row + x * (PixelFormat == ImagePixelFormat.ARGB32 ? 4 : 3);
                return (_pixels[pixel + 2], _pixels[pixel + 1], _pixels[pixel]);
        }
    }

    public void SetPixel(int x, int y, byte r, byte g, byte b)
    {
        int row = y * Stride;
        switch (PixelFormat)
        {
            case ImagePixelFormat.BW1:
                int mask = 0x80 >> (x % 8);
                if (Luminance(r, g, b) >= 128)
                    _pixels[row + x / 8] |= (byte)mask;
                else
                    _pixels[row + x / 8] &= (byte)~mask;
                break;
            case ImagePixelFormat.Gray8:
                _pixels[row + x] = Luminance(r, g, b);
                break;
            default:
                bool alpha = PixelFormat == ImagePixelFormat.ARGB32;
                int pixel = row + x * (alpha ? 4 : 3);
                _pixels[pixel] = b;
                _pixels[pixel + 1] = g;
                _pixels[pixel + 2] = r;
                if (alpha)
                    _pixels[pixel + 3] = 255;
                break;
        }
    }

    public static byte Luminance(byte r, byte g, byte b) => (byte)((r * 299 + g * 587 + b * 114) / 1000);

    public void Dispose()
    {
        _disposed = true;
        _pixels = [];
    }

    private sealed class Release(Action release) : IDisposable
    {
        private Action? _release = release;

        public void Dispose()
        {
            _release?.Invoke();
            _release = null;
        }
    }
}
