using System.Text.Json.Serialization;

namespace Core.Platform;

public sealed record Scanner(string Id, string Name, string Driver, bool Flatbed, bool Feeder, bool Duplex);

public sealed record ScanSettings(
    ScanSource Source,
    ScanColour Colour,
    int Dpi,
    ScanPaper Paper,
    bool SkipBlankPages,
    bool Straighten,
    bool BlankSeparators = false)
{
    /// <summary>
    /// A scanner with a feeder defaults to the feeder; otherwise the flatbed is used.
    /// </summary>
    public static ScanSettings Default(Scanner scanner, System.Globalization.CultureInfo culture) =>
        new(
            Source: scanner.Feeder ? ScanSource.Feeder : ScanSource.Flatbed,
            Colour: ScanColour.Colour,
            Dpi: 300,
            Paper: DefaultPaper(culture),
            SkipBlankPages: true,
            Straighten: true,
            BlankSeparators: false);

    /// <summary>The paper size the app defaults to for a user in the given language and region:
    /// Letter in the regions that use it as their standard, A4 everywhere else. When the given
    /// culture shares its language with the installed UI culture, the installed culture's region
    /// is used; a culture without a region falls back to A4.</summary>
    public static ScanPaper DefaultPaper(System.Globalization.CultureInfo culture)
    {
        // The installed UI culture is consulted so a user whose language matches the OS keeps the
        // OS region, e.g. en-GB installed with en passed gives en-GB and A4 rather than en-US and
        // Letter.
        var installed = System.Globalization.CultureInfo.InstalledUICulture;
        // CreateSpecificCulture turns a neutral name such as "fr" into a regional one, so
        // RegionInfo below gets a name with a region.
        var specific = System.Globalization.CultureInfo.CreateSpecificCulture(
            installed.TwoLetterISOLanguageName == culture.TwoLetterISOLanguageName ? installed.Name : culture.Name);
        // An empty name is the invariant culture, which RegionInfo cannot take, so it yields A4
        // before the lookup runs.
        if (specific.Name.Length <= 0 || specific.IsNeutralCulture ||
            !LetterRegions.Contains(new System.Globalization.RegionInfo(specific.Name).TwoLetterISORegionName))
            return ScanPaper.A4;
        return ScanPaper.Letter;
    }

    /// <summary>Regions that use Letter rather than A4 as their standard paper size.</summary>
    private static readonly string[] LetterRegions =
    {
        "US", // United States
        "CA", // Canada
        "MX", // Mexico
        // Plus the other countries whose de-facto paper standard is Letter rather than A4:
        "BZ", // Belize
        "CL", // Chile
        "CO", // Colombia
        "CR", // Costa Rica
        "GT", // Guatemala
        "NI", // Nicaragua
        "PA", // Panama
        "PH", // Philippines
        "PR", // Puerto Rico
        "SV", // El Salvador
        "VE", // Venezuela
    };

    /// <summary>True when the driver itself is asked to drop blank pages: skipping is on and
    /// blank separators are off, since separators need their blank pages back. Derived rather
    /// than stored.</summary>
    [JsonIgnore]
    public bool DriverSkipsBlankPages => SkipBlankPages && !BlankSeparators;

    /// <summary>The run length of the emitted blank separator pages — two in <c>Duplex</c>
    /// mode, one otherwise — or <c>null</c> when separators are off.</summary>
    [JsonIgnore]
    public int? BlankSeparatorRun => BlankSeparators ? Source == ScanSource.Duplex ? 2 : 1 : null;
}

/// <summary>One scanned image in the driver's native orientation. <see cref="Stride"/> equals
/// row width in bytes: (w+7)/8 for Lineart, w for Grey, 3w for Colour.</summary>
public sealed record ScanPage(ScanColour Colour, int Width, int Height, int Dpi, byte[] Pixels)
{
    /// <summary>
    /// Derived from Colour and Width, so Pixels is expected to hold Stride * Height bytes, e.g. a
    /// 10-pixel-wide Lineart page has rows of (10+7)/8 = 2 bytes.
    /// </summary>
    public int Stride => StrideOf(Colour, Width);

    /// <summary>The row width in bytes for the given colour mode and pixel width.</summary>
    public static int StrideOf(ScanColour colour, int width) => colour switch
    {
        ScanColour.Colour => width * 3,
        ScanColour.Grey => width,
        _ => (width + 7) / 8,
    };
}
