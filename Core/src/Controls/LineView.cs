using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Core.Queue;
using System;
using PointF = System.Drawing.PointF;
using RectangleF = System.Drawing.RectangleF;

namespace Core.Controls;

public sealed class LineView : Control
{
    public static readonly StyledProperty<Bitmap?> SourceProperty =
        AvaloniaProperty.Register<LineView, Bitmap?>(nameof(Source));

    public static readonly StyledProperty<CheckWord?> WordProperty =
        AvaloniaProperty.Register<LineView, CheckWord?>(nameof(Word));

    static LineView()
    {
        // Both properties change the crop and its magnification, so each must redo measure as well
        // as render.
        AffectsMeasure<LineView>(SourceProperty, WordProperty);
        AffectsRender<LineView>(SourceProperty, WordProperty);
    }

    /// <summary>The page's scan the line is cut from.</summary>
    public Bitmap? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>The word being checked, with its line.</summary>
    public CheckWord? Word
    {
        get => GetValue(WordProperty);
        set => SetValue(WordProperty, value);
    }

    /// <summary>The largest magnification the crop is shown at, unless <see cref="MinLineHeight"/> needs more.</summary>
    const double MaxScale = 2;

    /// <summary>The height a line's box is magnified to at least, as far as the available height allows.</summary>
    const double MinLineHeight = 28;

    protected override Size MeasureOverride(Size availableSize)
        => Shown(availableSize) is (var crop, var scale) ? crop.Size * scale : default;

    public override void Render(DrawingContext context)
    {
        if (Source is not { } scan || Word is not { } word
            || Shown(Bounds.Size) is not (var crop, var scale))
        {
            return;
        }

        Size size = crop.Size * scale;
        var at = new Rect(new Point((Bounds.Width - size.Width) / 2, (Bounds.Height - size.Height) / 2), size);
        // Maps a point in page units into the control: offset from the crop's corner, magnified,
        // then moved to where the crop is centred.
        Point Place(PointF point) => new(at.X + (point.X - crop.X) * scale, at.Y + (point.Y - crop.Y) * scale);

        // The crop of the scan on white, with the word's quad outlined in the page's check outline.
        double fit = (double)scan.PixelSize.Width / word.PageSize.Width;
        context.FillRectangle(Brushes.White, at);
        context.DrawImage(scan, new Rect(crop.X * fit, crop.Y * fit, crop.Width * fit, crop.Height * fit), at);
        var quad = word.Word.Quad;
        // Clipped so a quad reaching past a narrowed crop isn't drawn outside the shown image.
        using (context.PushClip(at))
        {
            context.DrawGeometry(null, PageView.CheckOutline,
                new PolylineGeometry(
                    new[] { Place(quad.TopLeft), Place(quad.TopRight), Place(quad.BottomRight), Place(quad.BottomLeft) },
                    true));
        }
    }

    /// <summary>
    /// The part of the page shown, the line's box widened by its height on each side and by half its height
    /// above and below, cut to the page; and the uniform magnification it's shown at. <see langword="null"/>
    /// without a word or when the crop is empty.
    /// </summary>
    System.ValueTuple<Rect, double>? Shown(Size available)
    {
        if (Word is not { } word)
        {
            return null;
        }

        RectangleF inkBox = word.Line.Bounds;
        var page = new Rect(0, 0, word.PageSize.Width, word.PageSize.Height);
        Rect grow = new Rect(inkBox.X, inkBox.Y, inkBox.Width, inkBox.Height)
            .Inflate(new Thickness(inkBox.Height, inkBox.Height / 2));
        Rect crop = grow.Intersect(page);
        if (crop.Width <= 0 || crop.Height <= 0)
        {
            return null;
        }

        // An unbounded height puts no cap on magnification, so the cap falls back to MaxScale.
        double heightCap = double.IsFinite(available.Height) ? available.Height / crop.Height : MaxScale;
        double scale = Math.Min(MaxScale,
            Math.Min(double.IsFinite(available.Width) ? available.Width / crop.Width : MaxScale, heightCap));
        // A box 14 high needs 2; a box 40 high needs 0.7, below what the fit allows, so the fit
        // stands.
        double neededScale = Math.Min(MinLineHeight / inkBox.Height, heightCap);
        // With an unbounded width there is nothing to narrow, so the fitted crop is kept even
        // below the needed scale.
        if (scale >= neededScale || !double.IsFinite(available.Width))
        {
            return (crop, scale);
        }

        // Magnify to what MinLineHeight needs and show as much of the crop as the width holds, centred on
        // the word and kept inside the crop.
        double width = available.Width / neededScale;
        double centre = word.Word.Bounds.X + word.Word.Bounds.Width / 2f;
        // Clamped to the crop's right edge first and then its left, so a crop narrower than width
        // starts at its left edge.
        return (new Rect(Math.Max(crop.X, Math.Min(centre - width / 2, crop.Right - width)), crop.Y, width,
            crop.Height), neededScale);
    }
}
