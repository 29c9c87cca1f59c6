using System.Drawing;
using Core.Services.Recognition.PpOcr;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace Core.Services.Recognition.Layout;

/// <summary>
/// Table structure recognition: encodes a detected table region and emits a cell box for each
/// table cell, in reading order.
/// </summary>
internal sealed class TableStructureModel : IDisposable {
  private readonly InferenceSession session;

  private const int Side = 488;
  private static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
  private static readonly float[] Std = [0.229f, 0.224f, 0.225f];

  /// <summary>
  /// The HTML token vocabulary, in index order — sos first, HTML/colspan/rowspan tags, eos last:
  /// the order the model's class indices were trained against.
  /// </summary>
  private static readonly string[] Vocabulary = [
    "sos", "<thead>", "</thead>", "<tbody>", "</tbody>", "<tr>", "</tr>", "<td", ">", "</td>",
    .. Enumerable.Range(2, 19).Select(
      n => $" colspan=\"{n}\""),
    .. Enumerable.Range(2, 19).Select(
      n => $" rowspan=\"{n}\""),
    "<td></td>", "eos",
  ];

  public TableStructureModel(InferenceSession session) {
    this.session = session;
  }

  /// <summary>
  /// The cell boxes (page coordinates) for a table region.
  /// </summary>
  public IReadOnlyList<TableCellBox> Recognize(
    SKBitmap page, RectangleF region, CancellationToken cancellationToken) {
    SKRectI crop = SKRectI.Round(SKRect.Create(region.X, region.Y, region.Width, region.Height));
    // The crop is clamped to the page. A region that lies mostly outside can shrink below 2 px and
    // yield no cells.
    crop.Intersect(new(0, 0, page.Width, page.Height));
    if (crop.Width < 2 || crop.Height < 2) {
      return [];
    }

    // A single scale keeps the aspect ratio. The longer side fills 488 and the rest of the tensor
    // stays 0, which after normalisation is the mean colour rather than black.
    float scale = Side / (float)Math.Max(crop.Width, crop.Height);
    var tensor = new DenseTensor<float>([1, 3, Side, Side]);
    using (var tile = new SKBitmap()) {
      page.ExtractSubset(tile, crop);
      using var resized = new SKBitmap(new SKImageInfo(
        Math.Max(1, (int)MathF.Round(crop.Width * scale)),
        Math.Max(1, (int)MathF.Round(crop.Height * scale)),
        page.ColorType, page.AlphaType));
      _ = tile.ScalePixels(resized, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
      FillBgr(resized, tensor);
    }

    using var outputs = OrtRun.Run(session, [NamedOnnxValue.CreateFromTensor("x", tensor)], cancellationToken);
    Tensor<float> boxes = outputs.First(output => output.Name == "fetch_name_0").AsTensor<float>();
    Tensor<float> logits = outputs.First(output => output.Name == "fetch_name_1").AsTensor<float>();

    var steps = new List<(string Token, RectangleF Box)>();
    for (int step = 0; step < logits.Dimensions[1]; step++) {
      int best = 0;
      for (int c = 1; c < logits.Dimensions[2]; c++) {
        if (logits[0, step, c] > logits[0, step, best]) {
          best = c;
        }
      }
      // An eos at step 0 does not end decoding, because the sequence may start there. At any later
      // step it stops the walk. sos and eos are never passed to Decode.
      if (step > 0 && best == Vocabulary.Length - 1) {
        break;
      }
      if (best == 0 || best == Vocabulary.Length - 1) {
        continue;
      }

      int span = Math.Max(crop.Width, crop.Height);
      // Box outputs are fractions of the crop's longer side, because the tile was scaled uniformly
      // by that side. For example, a 976×488 crop has span 976, so a value of 0.25 lands 244 px
      // right of crop.Left.
      float X(int s) => crop.Left + (boxes[0, step, s] * span);
      float Y(int s) => crop.Top + (boxes[0, step, s] * span);
      // The eight outputs are four corner points stored as x,y pairs. The cell box is their
      // axis-aligned bounding box.
      RectangleF box = RectangleF.FromLTRB(
        Math.Min(Math.Min(X(0), X(2)), Math.Min(X(4), X(6))),
        Math.Min(Math.Min(Y(1), Y(3)), Math.Min(Y(5), Y(7))),
        Math.Max(Math.Max(X(0), X(2)), Math.Max(X(4), X(6))),
        Math.Max(Math.Max(Y(1), Y(3)), Math.Max(Y(5), Y(7))));
      steps.Add((Vocabulary[best], box));
    }

    return Decode(steps);
  }

  /// <summary>
  /// Walks the token sequence into cell boxes: <c>&lt;tr&gt;</c> starts a row,
  /// <c>&lt;td&gt;&lt;/td&gt;</c> places a cell at the next free column, and <c>&lt;td</c> opens a
  /// cell whose trailing colspan/rowspan tokens widen it until the closing <c>&gt;</c> places it
  /// with <c>&lt;td</c>'s box. Grid slots covered by spans are skipped when placing later cells.
  /// </summary>
  internal static IReadOnlyList<TableCellBox> Decode(IEnumerable<(string Token, RectangleF Box)> steps) {
    var cells = new List<TableCellBox>();
    var covered = new HashSet<(int, int)>();
    int row = -1;
    int column = 0;
    void Place(RectangleF box, int rowSpan, int columnSpan) {
      // Cells that arrive before any tr are placed in row 0.
      row = Math.Max(row, 0);
      // Slots claimed by an earlier row's rowspan are skipped, so this cell moves right past them.
      while (covered.Contains((row, column))) {
        column++;
      }
      cells.Add(new(box, row, column, rowSpan, columnSpan));
      for (int r = row; r < row + rowSpan; r++) {
        for (int c = column; c < column + columnSpan; c++) {
          _ = covered.Add((r, c));
        }
      }
      column += columnSpan;
    }

    (RectangleF Box, int RowSpan, int ColumnSpan)? pending = null;
    foreach ((string token, RectangleF box) in steps) {
      switch (token) {
        case "<tr>":
          row++;
          column = 0;
          break;
        case "<td></td>":
          Place(box, 1, 1);
          break;
        case "<td":
          pending = (box, 1, 1);
          break;
        // A stray > with no open td is ignored.
        case ">" when pending is {} cell:
          Place(cell.Box, cell.RowSpan, cell.ColumnSpan);
          pending = null;
          break;
        default:
          if (pending is {} trailing && token.StartsWith(" colspan=", StringComparison.Ordinal)) {
            // If a cell has several colspan tokens, the last one wins. The same holds for rowspan.
            pending = trailing with { ColumnSpan = SpanValue(token) };
          } else if (pending is {} trailingRow && token.StartsWith(" rowspan=", StringComparison.Ordinal)) {
            pending = trailingRow with { RowSpan = SpanValue(token) };
          }
          break;
      }
    }

    return cells;
  }

  /// <summary>
  /// The <c>n</c> in <c> colspan="n"</c>/<c> rowspan="n"</c> vocabulary tokens — the number
  /// inside the quotes, so the span stays right for any digit count.
  /// </summary>
  private static int SpanValue(string token) => int.Parse(token.Split('"')[1], System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>
  /// Copies the tile's colour channels into the tensor planes, scaled to [0, 1] and normalized;
  /// Bgra8888 pixels are read in the same channel order as the other layouts.
  /// </summary>
  private static void FillBgr(SKBitmap bitmap, DenseTensor<float> tensor) {
    Span<byte> pixels = bitmap.GetPixelSpan();
    int bytesPerPixel = bitmap.BytesPerPixel;
    bool bgr = bitmap.ColorType == SKColorType.Bgra8888;
    for (int y = 0; y < bitmap.Height; y++) {
      for (int x = 0; x < bitmap.Width; x++) {
        // RowBytes is used instead of Width times bytes per pixel, so any row padding is stepped
        // over.
        int i = (y * bitmap.RowBytes) + (x * bytesPerPixel);
        for (int channel = 0; channel < 3; channel++) {
          // For Bgra8888, byte i+2 is red, so plane 0 gets red in both branches. Plane order is
          // then R, G, B with matching Mean and Std.
          tensor[0, channel, y, x] = ((pixels[bgr ? i + 2 - channel : i + channel] / 255f) - Mean[channel]) / Std[channel];
        }
      }
    }
  }

  public void Dispose() => session.Dispose();
}
