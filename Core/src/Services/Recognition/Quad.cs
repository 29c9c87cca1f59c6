using System.Drawing;

namespace Core.Services.Recognition;

/// <summary>
/// A four-cornered region of a page, corners in reading order (clockwise from the top left); a
/// rotated or skewed word or line keeps its true outline here, <see cref="GetBounds"/> gives the
/// axis-aligned box around it.
/// </summary>
public sealed record Quad(PointF TopLeft, PointF TopRight, PointF BottomRight, PointF BottomLeft)
{
    /// <summary>The quad of an axis-aligned rectangle.</summary>
    public static Quad From(RectangleF r) =>
        new(new(r.Left, r.Top), new(r.Right, r.Top), new(r.Right, r.Bottom), new(r.Left, r.Bottom));

    /// <summary>The smallest axis-aligned rectangle holding all four corners.</summary>
    public RectangleF GetBounds()
    {
        var left = MathF.Min(MathF.Min(TopLeft.X, TopRight.X), MathF.Min(BottomRight.X, BottomLeft.X));
        var top = MathF.Min(MathF.Min(TopLeft.Y, TopRight.Y), MathF.Min(BottomRight.Y, BottomLeft.Y));
        var right = MathF.Max(MathF.Max(TopLeft.X, TopRight.X), MathF.Max(BottomRight.X, BottomLeft.X));
        var bottom = MathF.Max(MathF.Max(TopLeft.Y, TopRight.Y), MathF.Max(BottomRight.Y, BottomLeft.Y));
        return RectangleF.FromLTRB(left, top, right, bottom);
    }
}
