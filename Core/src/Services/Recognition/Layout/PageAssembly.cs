using System.Drawing;
using System.Numerics;

namespace Core.Services.Recognition.Layout;

/*
 * Turns detected regions into the recognized page's block list. Every word goes to the region holding
 * most of it, and each region becomes the block its class names, in the regions' own order. Tables
 * instead become a grid whose cells hold their own words. Words outside every region are fitted in last.
 */
internal static class PageAssembly
{
	/// <summary>
	/// A recognized word with the reading line it came from, so a region's words can be rebuilt into
	/// lines around that line.
	/// </summary>
	internal readonly record struct SourceWord(RecognizedWord Word, TextLine Line);

	public static List<PageBlock> Assemble(int pageHeight, IReadOnlyList<TextLine> lines, IReadOnlyList<LayoutRegion> regions,
		Func<RectangleF, IReadOnlyList<TableCellBox>> tableCells)
	{
		// A word's owner is the region holding more than half of it; words no region holds are settled
		// afterwards.
		var words = lines.SelectMany(line => line.Words.Select(word => new SourceWord(word, line))).ToArray();
		var owners = words.Select(word => Owner(word.Word.Bounds, regions)).ToArray();

		var blocks = new List<PageBlock>();

		for (var i = 0; i < regions.Count; i++)
		{
			var region = regions[i];
			// Owners are fixed before the loop, so each word lands in at most one region's block.
			var owned = words.Where((_, k) => owners[k] == i).ToArray();

			switch (region.Class)
			{
				case LayoutClass.Chart or LayoutClass.Image or LayoutClass.Seal:
					// The figure block comes before any text found inside it, so labels read after
					// their figure.
					blocks.Add(new FigureBlock(region.Bounds));
					if (owned.Length > 0)
						blocks.Add(Text(BlockRole.Body, owned));
					break;

				// A table with no words falls through to the default case and adds nothing.
				case LayoutClass.Table when owned.Length > 0:
				{
					var cells = tableCells(region.Bounds);

					// When no cells are found for the region, its words still survive as plain
					// body text.
					blocks.Add(cells.Count > 0 ? Table(region.Bounds, cells, owned) : Text(BlockRole.Body, owned));
					break;
				}

				default:
					if (owned.Length > 0)
						blocks.Add(Text(RoleOf(region.Class, region.Bounds, pageHeight), owned));
					break;
			}
		}

		// Orphans are placed only after all region blocks exist, so their insert positions can
		// refer to them.
		InsertOrphans(blocks, words.Where((_, k) => owners[k] < 0).ToArray());
		return blocks;
	}

	internal static BlockRole RoleOf(LayoutClass layoutClass, RectangleF bounds, int pageHeight) => layoutClass switch
	{
		LayoutClass.DocTitle => BlockRole.Title,
		LayoutClass.ParagraphTitle => BlockRole.Heading,
		LayoutClass.Header or LayoutClass.HeaderImage => BlockRole.Header,
		LayoutClass.Footer or LayoutClass.FooterImage => BlockRole.Footer,
		LayoutClass.AsideText or LayoutClass.Number =>
			bounds.Top + bounds.Height / 2f < pageHeight / 2f ? BlockRole.Header : BlockRole.Footer,
		LayoutClass.FigureTitle or LayoutClass.VisionFootnote => BlockRole.Caption,
		_ => BlockRole.Body,
	};

	/// <summary>
	/// Rows of the page: lines ordered by where they sit, then by the left edge within a row, where a row
	/// holds the lines whose middles lie within half the median line height of the row's first line.
	/// </summary>
	internal static List<TextLine> InReadingOrder(IEnumerable<TextLine> lines)
	{
		var ordered = lines.OrderBy(Middle).ToList();

		if (ordered.Count is 0)
			return ordered;

		// Half the median line height; with heights 10, 12 and 30 the median is 12 and the band 6,
		// so one tall line does not widen it.
		var band = ordered.Select(line => line.Bounds.Height).Order().ElementAt(ordered.Count / 2) / 2f;
		var rows = new List<List<TextLine>>();

		foreach (var line in ordered)
		{
			// A new row starts when a line's middle is more than half the median height below the
			// row's first line, not the previous one, so a slowly sloping run of lines cannot
			// chain into one row.
			if (rows.Count is 0 || Middle(line) - Middle(rows[^1][0]) > band)
				rows.Add([]);

			rows[^1].Add(line);
		}

		return rows.SelectMany(row => row.OrderBy(line => line.Bounds.Left)).ToList();
	}

	/// <summary>
	/// Builds TextLines from words grouped by the reading line each came from, in reading order. Bounds is
	/// the union of every word's bounds; Quad is <see cref="Enclosing"/> along the source line's direction.
	/// The resulting line's Words are exactly the group's words.
	/// </summary>
	internal static List<TextLine> Lines(IEnumerable<SourceWord> words)
		=> InReadingOrder(words.GroupBy<SourceWord, object>(
				word => word.Line,
				ReferenceEqualityComparer.Instance)
			.Select(group =>
			{
				var bounds = Union(group.Select(word => word.Word.Bounds));
				var quad = Enclosing(group.First().Line.Quad, group.Select(word => word.Word.Quad));

				return new TextLine(bounds, quad, [.. group.Select(word => word.Word)]);
			})
		);

	/*
	 * Oriented rectangle in the reading line's own direction: the word corners are expressed as
	 * coordinates along and across the line's direction, and the rectangle is spanned by their
	 * min/max extremes.
	 */
	internal static Quad Enclosing(Quad line, IEnumerable<Quad> words)
	{
		var along = line.TopRight.ToVector2() - line.TopLeft.ToVector2();
		// A degenerate source quad with equal top corners would give a zero vector that cannot be
		// normalized, so the line falls back to horizontal.
		along = along == Vector2.Zero ? Vector2.UnitX : Vector2.Normalize(along);

		// Perpendicular to along, rotated so that it points down the page in image coordinates
		// where y grows downward.
		var down = new Vector2(-along.Y, along.X);
		// Maps coordinates along and across the line back to page coordinates; both axes are unit
		// length, so the projection is undone exactly.
		PointF At(float a, float k) => new(along * a + down * k);

		var (left, right, top, bottom) = (float.MaxValue, float.MinValue, float.MaxValue, float.MinValue);

		foreach (var corner in words.SelectMany(word => new[] { word.TopLeft, word.TopRight, word.BottomRight, word.BottomLeft }))
		{
			var onLine = Vector2.Dot(corner.ToVector2(), along);
			var across = Vector2.Dot(corner.ToVector2(), down);

			left = MathF.Min(left, onLine);
			right = MathF.Max(right, onLine);
			top = MathF.Min(top, across);
			bottom = MathF.Max(bottom, across);
		}

		return new Quad(
				At(left, top),
				At(right, top),
				At(right, bottom),
				At(left, bottom)
		);
	}

	/// <summary>
	/// The rectangle enclosing every rect. An empty sequence yields <see cref="RectangleF.Empty"/> rather
	/// than reaching for an element of it.
	/// </summary>
	internal static RectangleF Union(IEnumerable<RectangleF> rects)
		=> rects.DefaultIfEmpty(RectangleF.Empty).Aggregate(RectangleF.Union);

	private static TextBlock Text(BlockRole role, IEnumerable<SourceWord> words)
	{
		var lines = Lines(words);
		return new TextBlock(Union(lines.Select(line => line.Bounds)), role, lines);
	}

	private static TableBlock Table(RectangleF bounds, IReadOnlyList<TableCellBox> cells, IReadOnlyList<SourceWord> words)
	{
		// Which cell each word sits in.
		var boxes = cells.Select(cell => cell.Bounds).ToArray();
		// Every word gets a cell index; a word overlapping no cell goes to the nearest one, so no
		// word is dropped while cells exist.
		var byCell = words.ToLookup(word => CellOf(word.Word.Bounds, boxes));

		return new TableBlock(bounds, [.. cells.Select((cell, i) =>
				new TableCell(cell.Bounds, cell.Row, cell.Column, cell.RowSpan, cell.ColumnSpan, Lines(byCell[i])))]);
	}

	/// <summary>
	/// The cell a word sits in is the one overlapping it most; among equal overlaps, including none at
	/// all, the nearest cell wins.
	/// </summary>
	internal static int CellOf(RectangleF word, IReadOnlyList<RectangleF> cells)
		=> Enumerable.Range(0, cells.Count).MaxBy(i => (DocLayoutModel.Intersection(word, cells[i]), -Distance(word, cells[i])));

	/// <summary>
	/// The region containing the word — the one the larger share of it lies inside — or -1 when no region
	/// holds more than half of the word: a region only the word comes near is not a region it sits in.
	/// </summary>
	private static int Owner(RectangleF word, IReadOnlyList<LayoutRegion> regions)
	{
		if (regions.Count is 0)
			return -1;

		// Ties on overlap go to the smaller region, so a word inside both a nested region and its
		// container belongs to the nested one.
		var index = Enumerable.Range(0, regions.Count)
			.MaxBy(i => (DocLayoutModel.Intersection(word, regions[i].Bounds), -DocLayoutModel.Area(regions[i].Bounds)));

		// The best region must still hold more than half the word's area; otherwise the word is an
		// orphan and its index stays -1.
		return DocLayoutModel.Intersection(word, regions[index].Bounds) > 0.5f * DocLayoutModel.Area(word) ? index : -1;
	}

	/// <summary>
	/// Settles the region-less words among the blocks already found: each of their blocks goes before the
	/// first block at or below it in the same column, or at the end when there is none.
	/// </summary>
	private static void InsertOrphans(List<PageBlock> blocks, SourceWord[] orphans)
	{
		if (orphans.Length is 0)
			return;

		// The orphans join as one body block that reading order splits and orders; its blocks are then
		// inserted as they come.
		var loose = Lines(orphans);
		// A throwaway page holding only the orphan block, so the reading order splits and orders
		// it apart from the assembled blocks.
		var page = new RecognizedPage(0, 0,
		[
			new TextBlock(Union(loose.Select(line => line.Bounds)), BlockRole.Body, loose),
		]);

		// Each block the reading order yields is inserted in turn, so later ones see earlier
		// inserts among the blocks.
		foreach (var orphan in new XyCutReadingOrder().Process(page).Blocks)
		{
			// The first block whose top is at or below the orphan's top and whose horizontal span
			// overlaps it counts as the same column; inserting before it keeps blocks in reading
			// order.
			var at = blocks.FindIndex(block => block.Bounds.Top >= orphan.Bounds.Top && block.Bounds.Left < orphan.Bounds.Right && orphan.Bounds.Left < block.Bounds.Right);

			blocks.Insert(at < 0 ? blocks.Count : at, orphan);
		}
	}

	private static float Middle(TextLine line) => line.Bounds.Top + line.Bounds.Height / 2f;

	private static float Distance(RectangleF a, RectangleF b)
	{
		var x = Math.Max(0f, Math.Max(b.Left - a.Right, a.Left - b.Right));
		var y = Math.Max(0f, Math.Max(b.Top - a.Bottom, a.Top - b.Bottom));

		return MathF.Sqrt(x * x + y * y);
	}
}

internal sealed record TableCellBox(RectangleF Bounds, int Row, int Column, int RowSpan, int ColumnSpan);
