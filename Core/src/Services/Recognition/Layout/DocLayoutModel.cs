using System.Drawing;
using Core.Services.Recognition.PpOcr;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace Core.Services.Recognition.Layout;

/// <summary>
/// Document layout detection: the page in, typed regions with reading order out, all on the host.
///
/// The page is resized to a fixed 800x800 with no letterbox (the model takes the scale
/// factors and returns boxes in page pixels, so there is no padding to undo), RGB /255,
/// boxes scoring above 0.3, then NMS at 0.6 within a class and 0.98 across classes.
/// </summary>
internal sealed class DocLayoutModel : IDisposable
{
    private const int Side = 800;

    private const float Threshold = 0.3f;
    private readonly InferenceSession _session;

    public DocLayoutModel(InferenceSession session)
    {
        _session = session;
    }

    public IReadOnlyList<LayoutRegion> Detect(SKBitmap page, CancellationToken cancellationToken)
    {
        // The model wants a real 800x800, so the page is scaled, cubic.
        float[] im_shape = [Side, Side];
        // Both factors are target over source, height first: a 1600x1000 page gives [0.5, 0.8],
        // which the model uses to map boxes back to page pixels.
        float[] scale_factor = [(float)Side / page.Height, (float)Side / page.Width];
        DenseTensor<float> image = new DenseTensor<float>([1, 3, Side, Side]);

        using SKBitmap scaled = new(new SKImageInfo(Side, Side, page.ColorType, page.AlphaType));
        page.ScalePixels(scaled, new SKSamplingOptions(SKCubicResampler.CatmullRom));
        FillRgb(scaled, image);

        NamedOnnxValue[] inputs =
        [
            NamedOnnxValue.CreateFromTensor("im_shape", new DenseTensor<float>(im_shape, [1, 2])),
            NamedOnnxValue.CreateFromTensor("image", image),
            NamedOnnxValue.CreateFromTensor("scale_factor", new DenseTensor<float>(scale_factor, [1, 2])),
        ];

        // Each row: label, score, x1 y1 x2 y2 in page pixels, then reading order.
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results =
            OrtRun.Run(_session, inputs, cancellationToken);
        var output = results.First(o => o.Name == "fetch_name_0").AsTensor<float>();

        var candidates = new List<Candidate>();
        for (int row = 0; row < output.Dimensions[0]; row++)
        {
            float score = output[row, 1];
            // A label of -1 or below marks an empty row; rows scoring exactly 0.3 are dropped too.
            if (score <= Threshold || output[row, 0] <= -1)
            {
                continue;
            }

            // Corners are clamped to the page and rounded, so a box can come out with zero or
            // negative size; Area treats that as zero.
            RectangleF bounds = RectangleF.FromLTRB(
                MathF.Round(Math.Max(0, output[row, 2])),
                MathF.Round(Math.Max(0, output[row, 3])),
                MathF.Round(Math.Min(page.Width, output[row, 4])),
                MathF.Round(Math.Min(page.Height, output[row, 5])));
            candidates.Add(new Candidate(
                new LayoutRegion(bounds, (LayoutClass)(int)output[row, 0], score),
                output[row, 6]));
        }

        return Postprocess(candidates, page.Width, page.Height);
    }

    public void Dispose()
    {
        _session.Dispose();
    }

    private static void FillRgb(SKBitmap bitmap, DenseTensor<float> tensor)
    {
        Span<byte> pixels = bitmap.GetPixelSpan();
        Span<float> values = tensor.Buffer.Span;
        int pixelCount = Side * Side;
        // Offsets come from RowBytes and BytesPerPixel, so row padding is honoured; a Gray8 page
        // fills all three planes from one byte.
        int channels = bitmap.BytesPerPixel;
        bool gray = bitmap.ColorType == SKColorType.Gray8;
        for (int y = 0; y < Side; y++)
        {
            for (int x = 0; x < Side; x++)
            {
                int at = y * bitmap.RowBytes + x * channels;
                int index = y * Side + x;
                // Bytes at +2, +1 and +0 go to planes 0, 1 and 2, so the tensor is RGB only when
                // the pixel layout stores blue first.
                values[index] = pixels[gray ? at : at + 2] / 255f;
                values[pixelCount + index] = pixels[gray ? at : at + 1] / 255f;
                values[2 * pixelCount + index] = pixels[at] / 255f;
            }
        }
    }

    /// <summary>
    /// After NMS: whole-page image boxes dropped when there is anything else on the
    /// page, regions lying inside a title, chart or formula dropped, then reading order
    /// and the overlap rule.
    /// </summary>
    private static List<LayoutRegion> Postprocess(List<Candidate> candidates, int width, int height)
    {
        List<Candidate> kept = Nms(candidates);

        // A landscape page takes a tighter limit: on 1000x800, image boxes over 656,000 px² go,
        // against 744,000 px² if the limit were 0.93.
        float imageLimit = (width > height ? 0.82f : 0.93f) * width * height;
        // A lone full-page image is kept, since it may be the only content.
        if (kept.Count > 1)
        {
            kept.RemoveAll(c => c.Region.Class == LayoutClass.Image && Area(c.Region.Bounds) > imageLimit);
        }

        // The list is taken before any removal, so a region already removed by a sibling can still
        // absorb smaller ones.
        Candidate[] titles = [.. kept.Where(c => c.Region.Class is LayoutClass.DocTitle or
            LayoutClass.ParagraphTitle or LayoutClass.Chart or LayoutClass.InlineFormula or
            LayoutClass.DisplayFormula)];
        // A region at least 90% covered by another title, chart or formula goes; ReferenceEquals
        // stops a region from removing itself.
        kept.RemoveAll(c =>
            titles.Any(outer =>
                !ReferenceEquals(outer.Region, c.Region) &&
                Intersection(c.Region.Bounds, outer.Region.Bounds) >=
                0.9f * Area(c.Region.Bounds)));

        // The model's reading-order value sets the final order, and DropOverlaps depends on it,
        // since an earlier region is compared first.
        kept.Sort((a, b) => a.Order.CompareTo(b.Order));
        return DropOverlaps([.. kept.Select(c => c.Region)]);
    }

    private static List<Candidate> Nms(List<Candidate> candidates)
    {
        // Greedy: a candidate is kept only if no higher-scoring kept box overlaps it by IoU 0.6 in
        // the same class or 0.98 across classes.
        Candidate[] ordered = [.. candidates.OrderByDescending(c => c.Region.Score)];
        var kept = new List<Candidate>();
        for (int i = 0; i < ordered.Length; i++)
        {
            Candidate candidate = ordered[i];
            if (!kept.Any(k => Iou(k.Region.Bounds, candidate.Region.Bounds) >=
                    (k.Region.Class == candidate.Region.Class ? 0.6f : 0.98f)))
            {
                kept.Add(candidate);
            }
        }

        return kept;
    }

    /// <summary>
    /// The overlap rule: regions under 6px go, and when two regions overlap by more than
    /// 70% of the smaller one the smaller goes, unless they are of different classes and
    /// one is visual (a table only shares space with another visual region). An inline
    /// formula alone yields at half overlap.
    /// </summary>
    private static List<LayoutRegion> DropOverlaps(List<LayoutRegion> regions)
    {
        bool[] dropped = new bool[regions.Count];
        for (int i = 0; i < regions.Count; i++)
        {
            LayoutRegion region = regions[i];
            // Small regions are still compared with later ones, so they can push later ones out
            // before they go themselves.
            if (region.Bounds.Width < 6 || region.Bounds.Height < 6)
            {
                dropped[i] = true;
            }

            // The inner loop stops as soon as region i drops, so later pairs involving i are never
            // checked.
            for (int j = i + 1; j < regions.Count && !dropped[i]; j++)
            {
                if (dropped[j])
                {
                    continue;
                }

                LayoutRegion other = regions[j];
                // The overlap is divided by the smaller area, floored at 1 px², so degenerate
                // boxes give no division by zero.
                float overlap = Intersection(region.Bounds, other.Bounds) /
                                Math.Max(1f, Math.Min(Area(region.Bounds), Area(other.Bounds)));
                if (region.Class == LayoutClass.InlineFormula || other.Class == LayoutClass.InlineFormula)
                {
                    if (overlap > 0.5f)
                    {
                        // Two overlapping inline formulas both go; a formula over a non-formula
                        // removes only the formula.
                        dropped[i] = region.Class == LayoutClass.InlineFormula;
                        dropped[j] = other.Class == LayoutClass.InlineFormula;
                    }

                    continue;
                }

                if (overlap <= 0.7f || KeepsBoth(region.Class, other.Class))
                {
                    continue;
                }

                // On equal areas the later region goes.
                if (Area(region.Bounds) >= Area(other.Bounds))
                {
                    dropped[j] = true;
                }
                else
                {
                    dropped[i] = true;
                }
            }
        }

        return [.. regions.Where((_, i) => !dropped[i])];
    }

    private static bool KeepsBoth(LayoutClass a, LayoutClass b)
    {
        static bool Visual(LayoutClass c) => c is LayoutClass.Image or LayoutClass.Table or LayoutClass.Chart or
            LayoutClass.Seal;
        // A table stays only beside another visual class; a chart next to text keeps both, but a
        // table next to text does not.
        return a != b && (Visual(a) || Visual(b)) &&
               (a != LayoutClass.Table && b != LayoutClass.Table || (Visual(a) && Visual(b)));
    }

    internal static float Area(RectangleF r) => Math.Max(0, r.Width) * Math.Max(0, r.Height);

    internal static float Intersection(RectangleF a, RectangleF b) => Area(RectangleF.Intersect(a, b));

    private static float Iou(RectangleF a, RectangleF b)
    {
        float intersection = Intersection(a, b);
        // The epsilon guards against two zero-area boxes.
        return intersection / Math.Max(1e-6f, Area(a) + Area(b) - intersection);
    }

    private readonly record struct Candidate(LayoutRegion Region, float Order);
}
