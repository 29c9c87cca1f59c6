using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Core.Services.Recognition;
using TableCell = Core.Services.Recognition.TableCell;
using WordCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;

namespace Core.Services.Export;

/// <summary>Writes recognized pages as a Word document: one Word page per page, its titles, headings, lists, captions and tables styled as such.</summary>
internal static class DocxExport
{
    // Paragraph styles by block role; a role without one (header, footer) is left out, as in Markdown.
    static readonly Dictionary<BlockRole, string> Styles = new()
    {
        [BlockRole.Title] = "Title",
        [BlockRole.Heading] = "Heading1",
        [BlockRole.Body] = "Normal",
        [BlockRole.ListItem] = "ListParagraph",
        [BlockRole.Caption] = "Caption",
    };

    public static byte[] Write(RecognizedDocument document)
    {
        using var stream = new MemoryStream();
        // The package must be disposed before ToArray, which is when its parts are written out.
        using (var package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var main = package.AddMainDocumentPart();
            main.AddNewPart<StyleDefinitionsPart>().Styles = StyleSheet();
            var body = new Body();
            var pages = document.OutputPages;
            for (var n = 0; n < pages.Count; n++)
            {
                // Every page after the first starts on a new Word page, as it did in the source.
                if (n > 0)
                    body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
                foreach (var block in pages[n].Blocks)
                {
                    switch (block)
                    {
                        case TextBlock text when Styles.TryGetValue(text.Role, out var style):
                            // A body block keeps its line breaks; other roles read as one run of text.
                            var lines = text.Role == BlockRole.Body
                                ? text.Lines.Select(Words).Where(line => line.Length > 0).ToList()
                                : [MarkdownExport.Joined(text.Lines)];
                            if (lines.All(line => line.Length == 0))
                                continue;
                            body.Append(Paragraph(style, lines));
                            break;
                        case TableBlock { Cells.Count: > 0 } table:
                            body.Append(Table(table));
                            // Word needs a paragraph between two tables, or it joins them.
                            body.Append(new Paragraph());
                            break;
                    }
                }
            }
            main.Document = new Document(body);
        }
        return stream.ToArray();
    }

    static string Words(TextLine line) => string.Join(' ', line.Words.Select(word => word.Text));

    static Paragraph Paragraph(string style, IReadOnlyList<string> lines)
    {
        var paragraph = new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = style }));
        var run = new Run();
        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0)
                run.Append(new Break());
            run.Append(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
        }
        paragraph.Append(run);
        return paragraph;
    }

    /// <summary>The table on a full grid; a spanned cell fills its first slot and merges over the rest.</summary>
    static Table Table(TableBlock table)
    {
        var rows = table.Cells.Max(cell => cell.Row + cell.RowSpan);
        var columns = table.Cells.Max(cell => cell.Column + cell.ColumnSpan);
        var grid = new TableCell?[rows, columns];
        var covered = new bool[rows, columns];
        foreach (var cell in table.Cells.DistinctBy(cell => (cell.Row, cell.Column)))
        {
            grid[cell.Row, cell.Column] = cell;
            for (var r = cell.Row; r < cell.Row + cell.RowSpan; r++)
                for (var c = cell.Column; c < cell.Column + cell.ColumnSpan; c++)
                    covered[r, c] = (r, c) != (cell.Row, cell.Column);
        }

        var border = () => new BorderType[]
        {
            new TopBorder { Val = BorderValues.Single, Size = 4 }, new LeftBorder { Val = BorderValues.Single, Size = 4 },
            new BottomBorder { Val = BorderValues.Single, Size = 4 }, new RightBorder { Val = BorderValues.Single, Size = 4 },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 },
        };
        var result = new Table(new TableProperties(
            new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" },
            new TableBorders(border())));
        result.Append(new TableGrid(Enumerable.Range(0, columns).Select(_ => new GridColumn())));
        for (var r = 0; r < rows; r++)
        {
            var row = new TableRow();
            for (var c = 0; c < columns; c++)
            {
                // A slot under a row span continues the merge; one beside a column span is taken by its gridSpan.
                if (covered[r, c])
                {
                    var owner = Owner(r, c);
                    if (owner.Column == c && owner.Row < r)
                        row.Append(Cell(owner.ColumnSpan, new VerticalMerge { Val = MergedCellValues.Continue }, ""));
                    continue;
                }
                var cell = grid[r, c];
                row.Append(cell is null
                    ? Cell(1, null, "")
                    : Cell(cell.ColumnSpan, cell.RowSpan > 1 ? new VerticalMerge { Val = MergedCellValues.Restart } : null,
                        MarkdownExport.Joined(cell.Lines)));
            }
            result.Append(row);
        }
        return result;

        TableCell Owner(int r, int c) => table.Cells.First(cell =>
            r >= cell.Row && r < cell.Row + cell.RowSpan && c >= cell.Column && c < cell.Column + cell.ColumnSpan);
    }

    static WordCell Cell(int span, VerticalMerge? merge, string text)
    {
        var properties = new TableCellProperties();
        if (span > 1)
            properties.Append(new GridSpan { Val = span });
        if (merge is not null)
            properties.Append(merge);
        return new WordCell(properties,
            new Paragraph(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve })));
    }

    /// <summary>The styles the paragraphs name, sized like a plain Word document's.</summary>
    static Styles StyleSheet()
    {
        Style Paragraph(string id, string name, int halfPoints, bool bold = false, bool italic = false, int indent = 0)
        {
            // Children keep the schema's order: name, basedOn, qFormat, pPr, rPr; in rPr, b and i before sz.
            var style = new Style(new StyleName { Val = name })
            {
                Type = StyleValues.Paragraph,
                StyleId = id,
                Default = id == "Normal" ? OnOffValue.FromBoolean(true) : null,
            };
            if (id != "Normal")
                style.Append(new BasedOn { Val = "Normal" });
            style.Append(new PrimaryStyle());
            if (indent > 0)
                style.Append(new StyleParagraphProperties(new Indentation { Left = $"{indent}" }));
            var run = new StyleRunProperties();
            if (bold) run.Append(new Bold());
            if (italic) run.Append(new Italic());
            run.Append(new FontSize { Val = $"{halfPoints}" });
            style.Append(run);
            return style;
        }

        return new Styles(
            Paragraph("Normal", "Normal", 22),
            Paragraph("Title", "Title", 56),
            Paragraph("Heading1", "heading 1", 32, bold: true),
            Paragraph("ListParagraph", "List Paragraph", 22, indent: 720),
            Paragraph("Caption", "caption", 18, italic: true));
    }
}
