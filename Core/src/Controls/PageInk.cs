using Avalonia.Media;
using SkiaSharp;
using Core.Queue;
using Core.Services.Recognition;
using System;
using System.Collections.Generic;
using System.Linq;
using RectangleF = System.Drawing.RectangleF;

namespace Core.Controls;

/// <summary>A hue the inks keep clear of, and the background tone behind each word.</summary>
public sealed record PageTones(double? AvoidHue, IReadOnlyList<Color> Backgrounds);

static class PageInk
{
    /// <summary>The opacity of the veil over the scan.</summary>
    public const double VeilOpacity = 0.55;

    /// <summary>The saturation of the inks.</summary>
    const double InkSaturation = 0.85;
    const double MinimumLc = 60;
    const double MidLuminance = 0.18;
    const double WarningHue = 45;
    const double WarningBand = 25;
    const double Separation = 60;

    /// <summary>
    /// The tones read from the scan under every word's quad: the background behind each word, and the hue
    /// of the page's mean background (or, where that's grey, of the words' mean ink) when it's chromatic.
    /// <see langword="null"/> hue when neither is chromatic enough.
    /// </summary>
    public static PageTones Of(SKBitmap page, RecognizedPage layout)
    {
        List<RecognizedWord> words = layout.TextLines().SelectMany(line => line.Words).ToList();
        if (words.Count == 0 || layout.Width <= 0 || layout.Height <= 0)
        {
            return new PageTones(null, Array.Empty<Color>());
        }

        // Page units to scan pixels; the axes scale apart, so a scan need not keep the page's
        // aspect.
        double sx = (double)page.Width / layout.Width, sy = (double)page.Height / layout.Height;
        Span<byte> pixels = page.GetPixelSpan();
        var read = new Color[words.Count];
        double brightR = 0, brightG = 0, brightB = 0, barR = 0, barG = 0, barB = 0;
        var lows = new List<Color>();
        foreach ((RecognizedWord word, int index) in words.Select((word, index) => (word, index)))
        {
            RectangleF box = word.Quad.GetBounds();
            // Clamped to the scan so a quad reaching past the page never reads outside the pixel
            // span.
            int left = (int)Math.Max(0, box.Left * sx), top = (int)Math.Max(0, box.Top * sy);
            int right = (int)Math.Min(page.Width, Math.Ceiling(box.Right * sx));
            int bottom = (int)Math.Min(page.Height, Math.Ceiling(box.Bottom * sy));

            // a coarse sample of the word rather than its every pixel: about 12 rows, and the same stride
            // across
            int step = Math.Max(1, (bottom - top) / 12);
            lows.Clear();
            for (int y = top; y < bottom; y += step)
            {
                for (int x = left; x < right; x += step)
                {
                    // Assumes four bytes per pixel with blue first, as the channel order below
                    // reads them.
                    int i = y * page.RowBytes + x * 4;

                    // four bytes a pixel, blue first
                    lows.Add(Color.FromRgb(pixels[i + 2], pixels[i + 1], pixels[i + 0]));
                }
            }

            (Color high, Color low) = lows.Count == 0
                ? (Colors.White, Colors.Black)
                : Tones(lows);
            read[index] = high;

            // The low tone of every word is summed into the page mean.
            brightR += low.R; brightG += low.G; brightB += low.B;
            barR += high.R; barG += high.G; barB += high.B;
        }

        int count = words.Count;
        var background = Color.FromRgb((byte)(brightR / count), (byte)(brightG / count), (byte)(brightB / count));
        var bar = Color.FromRgb((byte)(barR / count), (byte)(barG / count), (byte)(barB / count));
        // A near-grey page mean defers to the mean of the high tones, which alone carries a hue
        // then.
        Color basis = Chroma(background) > 0.15 ? background : bar;
        // Below 0.06 chroma the hue is too unsteady to avoid, so no hue is returned.
        return new PageTones(Chroma(basis) > 0.06 ? basis.ToHsl().H : null, read);
    }

    /// <summary>A hue inked strokes don't reuse, around an <paramref name="avoidHue"/> when the scan has one.</summary>
    public static double Hue(double? avoidHue, double accentHue)
    {
        // Without a hue from the scan, the candidates turn around the accent itself and only the
        // warning band limits them.
        double avoid = avoidHue ?? accentHue;
        // Tried in order; the first clear of the warning band and at least Separation from the
        // avoided hue wins. First throws if none qualifies.
        return new[]
        {
            accentHue,
            (avoid + 180) % 360, (avoid + 90) % 360, (avoid + 270) % 360,
            (accentHue + 180) % 360,
        }
        .First(hue => Distance(hue, WarningHue) > WarningBand
            && (avoidHue is null || Distance(hue, avoid) >= Separation));
    }

    /// <summary>An ink of that <paramref name="hue"/> held to MinimumLc over <paramref name="background"/>.</summary>
    public static Color Ink(double hue, Color background)
    {
        // Light backgrounds darken the ink from 50% lightness and dark ones lighten it, in 5%
        // steps up to 0% or 100%.
        int sign = IsLight(background) ? -1 : 1;
        Color ink = Colors.Black;
        // If no step reaches MinimumLc, the last, most extreme lightness is returned.
        for (int step = 0; step <= 10; step++)
        {
            ink = new HslColor(1, hue, InkSaturation, 0.5 + (sign * step) * 0.05).ToRgb();
            if (Lc(ink, background) >= MinimumLc)
            {
                break;
            }
        }

        return ink;
    }

    // the two extremes of a word's samples, sorted by luma, picked by how bright their median is
    static (Color High, Color Low) Tones(List<Color> samples)
    {
        // Sorting in place reorders the caller's list, which is cleared before its next use.
        samples.Sort((a, b) => Luma(a).CompareTo(Luma(b)));
        // At least one sample each, so a single sample still gives a mean rather than a division
        // by zero.
        int fifth = Math.Max(1, samples.Count / 5), second = Math.Max(1, samples.Count * 2 / 5);
        // A bright median means a light page: its brightest two fifths are the background and
        // darkest fifth the ink; a dark page swaps them.
        return Luminance(samples[samples.Count / 2]) > MidLuminance
            ? (Mean(samples, samples.Count - second, second), Mean(samples, 0, fifth))
            : (Mean(samples, 0, second), Mean(samples, samples.Count - fifth, fifth));
    }

    static double Distance(double a, double b)
    {
        // Wraps hue difference onto the circle: 350 and 10 are 20 apart.
        double wrapped = Math.Abs(a - b) % 360;
        return Math.Min(wrapped, 360 - wrapped);
    }

    static Color Mean(List<Color> samples, int start, int count)
    {
        double r = 0, g = 0, b = 0;
        for (int i = start; i < start + count; i++)
        {
            r += samples[i].R;
            g += samples[i].G;
            b += samples[i].B;
        }

        return Color.FromRgb((byte)(r / count), (byte)(g / count), (byte)(b / count));
    }

    static double Chroma(Color color)
        => (Math.Max(color.R, Math.Max(color.G, color.B)) - Math.Min(color.R, Math.Min(color.G, color.B))) / 255.0;

    static int Luma(Color color) => 2126 * color.R + 7152 * color.G + 722 * color.B;

    /// <summary>Whether black reads at least as well as white over <paramref name="background"/>.</summary>
    public static bool IsLight(Color background) => Lc(Colors.Black, background) >= Lc(Colors.White, background);

    /// <summary>An APCA-style contrast between two colors, never below zero.</summary>
    static double Lc(Color text, Color background)
    {
        static double Y(Color color)
        {
            double luminance = Luminance(color);
            // Very dark colours get a soft clamp lifting them toward 0.022, so near-black pairs
            // don't show inflated contrast.
            return luminance < 0.022 ? luminance + Math.Pow(0.022 - luminance, 1.414) : luminance;
        }

        double t = Y(text), b = Y(background);
        // Different exponents for dark-on-light and light-on-dark make the measure depend on
        // polarity.
        double contrast = b > t ? Math.Pow(b, 0.56) - Math.Pow(t, 0.57) : Math.Pow(t, 0.62) - Math.Pow(b, 0.65);
        return Math.Max(0, contrast * 1.14 - 0.027) * 100;
    }

    static double Luminance(Color color)
    {
        static double Linear(byte channel)
        {
            double c = channel / 255.0;
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
    }
}
