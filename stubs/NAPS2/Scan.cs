// Stand-in of the scanner SDK's scanning types (NAPS2.Scan). The device is not rebuilt: the only
// scanner is one eSCL device whose pages are the image files of the folder named by the
// environment variable SCAN_PAGES_FOLDER (see README.md). Not the SDK itself.
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NAPS2.Images;

namespace NAPS2.Scan;

public enum Driver
{
    Default,
    Wia,
    Twain,
    Sane,
    Escl,
    Apple,
}

public enum PaperSource
{
    Auto,
    Flatbed,
    Feeder,
    Duplex,
}

public enum BitDepth
{
    Color,
    Grayscale,
    BlackAndWhite,
}

public enum PageSizeUnit
{
    Inch,
    Centimetre,
    Millimetre,
}

public sealed record PageSize(decimal Width, decimal Height, PageSizeUnit Unit)
{
    public static PageSize Letter { get; } = new(8.5m, 11m, PageSizeUnit.Inch);
    public static PageSize Legal { get; } = new(8.5m, 14m, PageSizeUnit.Inch);
    public static PageSize A4 { get; } = new(210m, 297m, PageSizeUnit.Millimetre);
}

public sealed record ScanDevice(Driver Driver, string ID, string Name);

public sealed class ScanOptions
{
    public ScanDevice? Device { get; set; }
    public PaperSource PaperSource { get; set; }
    public BitDepth BitDepth { get; set; }
    public int Dpi { get; set; } = 300;
    public PageSize? PageSize { get; set; }
    public bool ExcludeBlankPages { get; set; }
    public bool AutoDeskew { get; set; }
}

public sealed record PaperSourceCaps(bool SupportsFlatbed, bool SupportsFeeder, bool SupportsDuplex);

public sealed record PageSizeCaps(PageSize? ScanArea);

public sealed record PerSourceCaps(PageSizeCaps? PageSizeCaps);

public sealed record ScanCaps(
    PaperSourceCaps? PaperSourceCaps,
    PerSourceCaps? FlatbedCaps,
    PerSourceCaps? FeederCaps,
    PerSourceCaps? DuplexCaps);

public sealed class ScanningContext(ImageContext imageContext) : IDisposable
{
    public ImageContext ImageContext { get; } = imageContext;

    public ILogger Logger { get; set; } = NullLogger.Instance;

    /// <summary>
    /// TWAIN runs in a 32-bit Windows worker process, which does not exist here.
    /// </summary>
    public void SetUpWin32Worker()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException("The Win32 worker is only available on Windows.");
        }
        throw new InvalidOperationException("The Win32 worker executable is not installed.");
    }

    public void Dispose()
    {
    }
}

public sealed class ScanController(ScanningContext context)
{
    /// <summary>The environment variable naming the folder whose images are the pages.</summary>
    public const string FolderVariable = "SCAN_PAGES_FOLDER";

    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif"];

    /// <summary>
    /// The share of darker pixels below which a page counts as blank.
    /// </summary>
    private const double BlankCoverage = 0.001;

    public async IAsyncEnumerable<ScanDevice> GetDevices(
        Driver driver,
        [EnumeratorCancellation] CancellationToken cancelToken = default)
    {
        await Task.Yield();
        cancelToken.ThrowIfCancellationRequested();
        if (driver != Driver.Escl || Folder() is not { } folder)
        {
            yield break;
        }
        yield return new ScanDevice(Driver.Escl, folder, $"Folder scanner ({Path.GetFileName(folder)})");
    }

    public async Task<ScanCaps> GetCaps(ScanDevice device, CancellationToken cancelToken = default)
    {
        await Task.Yield();
        cancelToken.ThrowIfCancellationRequested();
        Pages(device);
        // A folder can be read one page at a time (flatbed) or all at once (feeder); it has no
        // second side.
        return new ScanCaps(new PaperSourceCaps(true, true, false), null, null, null);
    }

    public async IAsyncEnumerable<ProcessedImage> Scan(
        ScanOptions options,
        [EnumeratorCancellation] CancellationToken cancelToken = default)
    {
        ScanDevice device = options.Device ?? throw new ArgumentException("No device was given.", nameof(options));
        string[] pages = Pages(device);
        // The flatbed holds one sheet; the feeder takes the whole folder.
        IEnumerable<string> fed = options.PaperSource == PaperSource.Flatbed ? pages.Take(1) : pages;
        foreach (string page in fed)
        {
            cancelToken.ThrowIfCancellationRequested();
            context.Logger.LogDebug("Scanning {Page}", page);
            IMemoryImage scanned = await Task.Run(() => Acquire(context.ImageContext, page, options), cancelToken).ConfigureAwait(false);
            if (options.ExcludeBlankPages && IsBlank((MemoryImage)scanned))
            {
                context.Logger.LogDebug("Skipping blank page {Page}", page);
                scanned.Dispose();
                continue;
            }
            yield return new ProcessedImage(scanned);
        }
    }

    private static IMemoryImage Acquire(ImageContext images, string page, ScanOptions options)
    {
        using IMemoryImage decoded = images.Load(page, options.Dpi);
        return decoded.CopyWithPixelFormat(options.BitDepth switch
        {
            BitDepth.Color => ImagePixelFormat.RGB24,
            BitDepth.Grayscale => ImagePixelFormat.Gray8,
            _ => ImagePixelFormat.BW1,
        });
    }

    private static bool IsBlank(MemoryImage image)
    {
        long dark = 0;
        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                var (r, g, b) = image.GetPixel(x, y);
                if (MemoryImage.Luminance(r, g, b) < 180)
                    dark++;
            }
        }
        return dark < BlankCoverage * image.Width * image.Height;
    }

    private static string? Folder() =>
        Environment.GetEnvironmentVariable(FolderVariable) is { Length: > 0 } folder && Directory.Exists(folder)
            ? Path.GetFullPath(folder)
            : null;

    /// <summary>
    /// The device's page files in name order; fails like an unplugged scanner when the folder is
    /// gone or no longer the one named.
    /// </summary>
    private static string[] Pages(ScanDevice device)
    {
        if (device.Driver != Driver.Escl || Folder() != device.ID)
        {
            throw new IOException($"The scanner {device.Name} is not available.");
        }
        return Directory.EnumerateFiles(device.ID)
            .Where(file => ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
            .Order(StringComparer.Ordinal)
            .ToArray();
    }
}
