/*
 * Lists scanners across the configured drivers through NAPS2 and scans pages from a chosen one,
 * turning each page into a packed top-first pixel buffer. The public ListAsync runs one listing
 * per driver in parallel over a shared throwaway context. It records every device found in
 * _devices under a "Driver:ID" key and merges the results with whether SANE was missing and the
 * first TWAIN failure reason. ScanAsync only works after a listing has recorded its device: it
 * builds ScanOptions from the settings and yields each image converted by Page. TWAIN calls go
 * through one lazily created, lock-guarded context that lives until Dispose.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Core.Platform;
using NAPS2.Images;
using NAPS2.Images.ImageSharp;
using NAPS2.Scan;
using NLog;

namespace Platform.Desktop.Services.Scan;

/// <summary>
/// WIA, TWAIN, SANE and eSCL scanning through NAPS2.Sdk.
/// </summary>
/// <remarks>
/// TWAIN shares one context with its Win32 worker until this scanner is disposed, so each other driver gets a throwaway context.
/// A scan looks its device up in <see cref="_devices"/>, filled while listing, rather than re-listing.
/// Where SANE's library is missing, listing skips SANE and reports that instead of trying.
/// </remarks>
internal sealed class Naps2Scanner(params Driver[] drivers) : IScanner, IDisposable
{
    /// <summary>
    /// The soname SaneInstalled tries to load; when loading fails, ListAsync leaves the SANE driver
    /// out.
    /// </summary>
    private const string SaneLibrary = "libsane.so.1";

    /// <summary>
    /// Concurrent because the per-driver listings run in parallel and write here at the same time;
    /// a relisting overwrites an Id's entry, and nothing removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, ScanDevice> _devices = new();
    private readonly Lock _twainLock = new();
    /// <summary>
    /// Null until TwainContext first succeeds and again after Dispose; only read or written under
    /// _twainLock.
    /// </summary>
    private ScanningContext? _twain;

    /// <inheritdoc />
    public async Task<ScannerList> ListAsync(CancellationToken ct)
    {
        // Only probed when SANE is among the drivers; with drivers {Sane, Escl} and the library
        // absent, only eSCL is listed and saneMissing is reported true.
        bool saneMissing = drivers.Contains(Driver.Sane) && !SaneInstalled();
        if (saneMissing)
        {
            Log.Warn("SANE ({Library}) is not installed: USB scanners cannot be found, only network (eSCL) ones", SaneLibrary);
        }
        using ScanningContext context = NewContext();
        (List<Scanner> scanners, TwainUnavailable? reason)[] listed = await Task.WhenAll(drivers
            .Where(driver => driver != Driver.Sane || !saneMissing)
            .Select(driver => ListAsync(context, driver, ct))).ConfigureAwait(false);
        // Scanners are concatenated in driver order; the reason is the first non-null one, and
        // only the TWAIN path ever returns one.
        return new ScannerList([.. listed.SelectMany(listed => listed.scanners)], saneMissing, listed.Select(listed => listed.reason).FirstOrDefault(reason => reason is not null));
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ScanPage> ScanAsync(
        Scanner scanner,
        ScanSettings settings,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Ids are added only by listing, so an Id that no listing in this instance produced throws
        // here.
        if (!_devices.TryGetValue(scanner.Id, out ScanDevice? device))
        {
            throw new InvalidOperationException($"{scanner.Id} was not listed.");
        }
        using ScanningContext? own = device.Driver == Driver.Twain ? null : NewContext();
        var controller = new ScanController(own ?? TwainContext());
        // For a custom paper the size is the device's scan area for the chosen source; if that
        // can't be read, it falls back to Letter when the culture's default is Letter, otherwise
        // A4.
        var options = new ScanOptions
        {
            Device = device,
            PaperSource = settings.Source switch
            {
                ScanSource.Flatbed => PaperSource.Flatbed,
                ScanSource.Feeder => PaperSource.Feeder,
                _ => PaperSource.Duplex,
            },
            BitDepth = settings.Colour switch
            {
                ScanColour.Colour => BitDepth.Color,
                ScanColour.Grey => BitDepth.Grayscale,
                _ => BitDepth.BlackAndWhite,
            },
            Dpi = settings.Dpi,
            PageSize = settings.Paper switch
            {
                ScanPaper.A4 => PageSize.A4,
                ScanPaper.Letter => PageSize.Letter,
                ScanPaper.Legal => PageSize.Legal,
                _ => await ScanAreaAsync(controller, device, settings.Source, ct).ConfigureAwait(false)
                    ?? (ScanSettings.DefaultPaper(CultureInfo.CurrentCulture) == ScanPaper.Letter ? PageSize.Letter : PageSize.A4),
            },
            ExcludeBlankPages = settings.DriverSkipsBlankPages,
            AutoDeskew = settings.Straighten,
        };
        await foreach (ProcessedImage image in controller.Scan(options, ct).ConfigureAwait(false))
        {
            // The yield sits inside using, so each image is disposed only when the consumer asks
            // for the next page or stops enumerating.
            using (image)
            {
                yield return Page(image, settings);
            }
        }
    }

    /// <summary>
    /// Takes a <see cref="Driver"/>'s device list apart and probes its capabilities, picking up which paper sources it has.
    /// </summary>
    private async Task<(List<Scanner> scanners, TwainUnavailable? reason)> ListAsync(ScanningContext context, Driver driver, CancellationToken ct)
    {
        // TWAIN ignores the shared listing context and uses the long-lived worker context; if the
        // worker can't be set up, TWAIN contributes no scanners and WorkerMissing.
        if (driver == Driver.Twain)
        {
            try
            {
                context = TwainContext();
            }
            catch (InvalidOperationException error)
            {
                Log.Warn(error, "TWAIN's worker is missing");
                return ([], TwainUnavailable.WorkerMissing);
            }
        }
        List<Scanner> scanners = [];
        try
        {
            var controller = new ScanController(context);
            await foreach (ScanDevice device in controller.GetDevices(driver, ct).ConfigureAwait(false))
            {
                // A capability failure doesn't stop the listing; with no caps, the scanner is
                // assumed to be flatbed-only.
                PaperSourceCaps? sources = (await CapsAsync(controller, device, ct).ConfigureAwait(false))?.PaperSourceCaps;
                var scanner = new Scanner(
                    Id: $"{device.Driver}:{device.ID}",
                    Name: device.Name,
                    Driver: Hint(device.Driver),
                    Flatbed: sources?.SupportsFlatbed ?? true,
                    Feeder: sources?.SupportsFeeder ?? false,
                    Duplex: sources?.SupportsDuplex ?? false);
                // Recorded here so ScanAsync can find the device later without listing again.
                _devices[scanner.Id] = device;
                scanners.Add(scanner);
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Scanners found before the failure are still returned; cancellation is not caught and
            // propagates.
            Log.Warn(error, "Listing {Driver} scanners failed", driver);
            return (scanners, driver == Driver.Twain ? TwainUnavailable.WorkerFailed : null);
        }
        return (scanners, null);
    }

    /// <summary>
    /// The context TWAIN and its Win32 worker share, creating both on first use.
    /// </summary>
    private ScanningContext TwainContext()
    {
        using Lock.Scope _ = _twainLock.EnterScope();
        // Creation happens inside the lock, so concurrent callers end up sharing a single worker
        // context.
        if (_twain is null)
        {
            ScanningContext context = NewContext();
            try
            {
                context.SetUpWin32Worker();
            }
            catch
            {
                // On a failed setup the context is disposed and _twain stays null, so the next
                // call tries again.
                context.Dispose();
                throw;
            }
            _twain = context;
        }
        return _twain;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        using Lock.Scope _ = _twainLock.EnterScope();
        // Clearing the field means a later TWAIN call builds a fresh context instead of using a
        // disposed one.
        _twain?.Dispose();
        _twain = null;
    }

    /// <summary>
    /// Every context renders through ImageSharp and logs through Naps2Logger.
    /// </summary>
    private static ScanningContext NewContext() => new(new ImageSharpImageContext()) { Logger = Naps2Logger.Instance };

    /// <remarks>
    /// Answers null where the device's capabilities can't be read.
    /// </remarks>
    private static async Task<ScanCaps?> CapsAsync(ScanController controller, ScanDevice device, CancellationToken ct)
    {
        try
        {
            return await controller.GetCaps(device, ct).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Cancellation is not caught, so a cancelled listing or scan still stops.
            Log.Warn(error, "Reading the capabilities of {Driver} scanner {Name} failed", device.Driver, device.Name);
            return null;
        }
    }

    /// <summary>
    /// The scannable area of the paper source a scan is fed from.
    /// </summary>
    private static async Task<PageSize?> ScanAreaAsync(ScanController controller, ScanDevice device, ScanSource source, CancellationToken ct)
    {
        ScanCaps? caps = await CapsAsync(controller, device, ct).ConfigureAwait(false);
        // Duplex, and any source other than flatbed or feeder, reads DuplexCaps; a null anywhere
        // in the chain yields null.
        return (source switch
        {
            ScanSource.Flatbed => caps?.FlatbedCaps,
            ScanSource.Feeder => caps?.FeederCaps,
            _ => caps?.DuplexCaps,
        })?.PageSizeCaps?.ScanArea;
    }

    /// <summary>
    /// Gives NAPS2's driver its usual name.
    /// </summary>
    private static string Hint(Driver driver) => driver switch
    {
        Driver.Wia => "WIA",
        Driver.Twain => "TWAIN",
        Driver.Sane => "SANE",
        Driver.Escl => "eSCL",
        _ => driver.ToString(),
    };

    /// <summary>
    /// Whether SANE's shared library is installed, so USB scanners can be found at all.
    /// </summary>
    private static bool SaneInstalled()
    {
        // The library is loaded and freed straight away, which only proves it can be found.
        if (!NativeLibrary.TryLoad(SaneLibrary, out nint handle))
        {
            return false;
        }
        NativeLibrary.Free(handle);
        return true;
    }

    /// <summary>
    /// Copies a scanned page into rows of the settings' pixel format, top row first.
    /// </summary>
    /// <remarks>
    /// Black-and-white rows are inverted unless the image already stores them that way.
    /// </remarks>
    private static ScanPage Page(ProcessedImage image, ScanSettings settings)
    {
        using IMemoryImage rendered = image.Render();
        using IMemoryImage prepared = rendered.CopyWithPixelFormat(settings.Colour switch
        {
            ScanColour.Colour => ImagePixelFormat.RGB24,
            ScanColour.Grey => ImagePixelFormat.Gray8,
            _ => ImagePixelFormat.BW1,
        });
        // Falls back to the requested dpi when the image reports no positive resolution; a
        // reported 299.6 rounds to 300.
        int dpi = prepared.HorizontalResolution > 0 ? (int)Math.Round(prepared.HorizontalResolution) : settings.Dpi;
        // The output rows are packed at this width, which need not match bitmap.stride, so rows
        // are placed by rowBytes and read by stride.
        int rowBytes = ScanPage.StrideOf(settings.Colour, prepared.Width);
        byte[] pixels = new byte[rowBytes * prepared.Height];
        using (prepared.Lock(LockMode.ReadOnly, out BitwiseImageData bitmap))
        {
            // Colour rows are staged through a whole-stride buffer so channels can be reordered;
            // grey and black-and-white copy straight into pixels.
            byte[] bgr = settings.Colour == ScanColour.Colour ? new byte[bitmap.stride] : [];
            for (int y = 0; y < bitmap.h; y++)
            {
                // When invertY is set, the rows are read bottom-up so output stays top-first; with
                // h = 3, y = 0 reads source row 2.
                nint row = bitmap.safePtr + (bitmap.invertY ? bitmap.h - 1 - y : y) * bitmap.stride;
                Span<byte> pixelRow = pixels.AsSpan(y * rowBytes, rowBytes);
                switch (settings.Colour)
                {
                    case ScanColour.Colour:
                        Marshal.Copy(row, bgr, 0, bitmap.stride);
                        for (int x = 0; x < bitmap.w; x++)
                        {
                            // The channel offsets come from the bitmap, so output is always R, G,
                            // B whatever the memory order; with 4 bytes per pixel, x = 2 reads
                            // from byte 8.
                            int pixel = x * bitmap.bytesPerPixel;
                            pixelRow[x * 3] = bgr[pixel + bitmap.rOff];
                            pixelRow[x * 3 + 1] = bgr[pixel + bitmap.gOff];
                            pixelRow[x * 3 + 2] = bgr[pixel + bitmap.bOff];
                        }
                        break;
                    case ScanColour.Grey:
                        // Grey rows are copied unchanged, taking the first rowBytes bytes of the
                        // source row.
                        Marshal.Copy(row, pixels, y * rowBytes, rowBytes);
                        break;
                    default:
                        Marshal.Copy(row, pixels, y * rowBytes, rowBytes);
                        // Every byte of the row is flipped, padding bits included; 0b10110000
                        // becomes 0b01001111.
                        if (!bitmap.invertColorSpace)
                        {
                            for (int x = 0; x < rowBytes; x++)
                            {
                                pixelRow[x] = (byte)~pixelRow[x];
                            }
                        }
                        break;
                }
            }
        }
        return new ScanPage(settings.Colour, prepared.Width, prepared.Height, dpi, pixels);
    }

    /// <summary>
    /// One NLog logger shared by every instance for the warnings above.
    /// </summary>
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
}
