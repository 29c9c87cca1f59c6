using System.Globalization;
using Core.Services.Recognition.PpOcr;

namespace Core.Services.Recognition;

/// <summary>
/// The preprocessing and postprocessing steps the recognition pipelines share, looked up by name.
/// </summary>
public static class PageSteps
{
    /// <summary>A step named as its pipeline names it, or <c>null</c> when there is no such step.</summary>
    public static IPagePreprocessor? Pre(string name) => name.Split('-') switch
    {
        ["deskew"] => new Deskew(),
        ["blank", var percent] when int.TryParse(percent, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is > 0 and <= 100
            => new BlankPage(n),
        _ => null
    };

    /// <summary>A step named as its pipeline names it, or <c>null</c> when there is no such step.</summary>
    public static IPagePostprocessor? Post(string name) => name.Split('-') switch
    {
        ["xy", "cut"] => new XyCutReadingOrder(),
        ["margins", var percent] when int.TryParse(percent, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is > 0 and < 50
            => new MarginFurniture(n / 100f),
        _ => null
    };
}
