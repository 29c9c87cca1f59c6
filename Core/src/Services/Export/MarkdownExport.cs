using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Core.Services.Recognition;


namespace Core.Services.Export;

/// <summary>Writes recognized pages as UTF-8 Markdown, ready to read or to feed another system.</summary>
internal static partial class MarkdownExport
{
  /// <summary>The document rebuilt from its layout — a heading keeps its size, a list keeps its bullets, a table is a table.</summary>
  public static byte[] Write(RecognizedDocument document)
  {
    var output = new StringBuilder();
    BlockRole? previous = null;
    // One run over every page, in output order.
    foreach (var block in document.OutputPages.SelectMany(page => page.Blocks))
    {
      // A text block whose words all join to nothing is dropped before it can add a blank
      // separator.
      if (block is TextBlock { } layout && Joined(layout.Lines).Length == 0)
        continue;

      var section = block switch
      {
        TextBlock { Role: BlockRole.Title } title => "# " + Escape(Joined(title.Lines)),
        TextBlock { Role: BlockRole.Heading } heading => "## " + Escape(Joined(heading.Lines)),
        TextBlock { Role: BlockRole.Body } body => string.Join('\n', from line in body.Lines
                                                                     select Words(line) into text
                                                                     where text.Length > 0
                                                                     select Escape(text)),
        TextBlock { Role: BlockRole.ListItem } item => "- " + Escape(Bullet().Replace(Joined(item.Lines), "")),
        TextBlock { Role: BlockRole.Caption } caption => "*" + Escape(Joined(caption.Lines)) + "*",
        TableBlock { Cells.Count: > 0 } table => Table(table),
        _ => null
      };
      // Figures, empty tables and any other role fall through as null and leave no trace, not even
      // a gap.
      if (section is null)
        continue;

      var role = (block as TextBlock)?.Role;
      // Consecutive list items take a single newline so they stay one list; anything else gets a
      // blank line, so a paragraph never runs into a heading.
      if (previous is not null)
        output.Append(role == BlockRole.ListItem && previous == BlockRole.ListItem ? "\n" : "\n\n");
      output.Append(section);
      // A table counts as body here, so a list item after a table still gets a blank line.
      previous = role ?? BlockRole.Body;
    }

    // An empty document yields zero bytes; otherwise exactly one trailing newline closes the file.
    return Encoding.UTF8.GetBytes(output.Length == 0 ? "" : output.Append('\n').ToString());
  }


  /// <summary>A line's words, a space apart, in reading order.</summary>
  static string Words(TextLine line) => string.Join(' ', line.Words.Select(word => word.Text));


  /// <summary>Several lines as one run of text.</summary>
  internal static string Joined(IEnumerable<TextLine> lines) =>
    string.Join(' ', lines.Select(Words)).Trim();


  /// <summary>A GitHub table built from <paramref name="table"/>.</summary>
  static string Table(TableBlock table)
  {
    // Sizes come from the furthest span edge, so a cell spanning two columns at column 3 makes the
    // grid five wide; spanned slots stay empty.
    var rows = table.Cells.Max(cell => cell.Row + cell.RowSpan);
    var columns = table.Cells.Max(cell => cell.Column + cell.ColumnSpan);
    var grid = new string?[rows, columns];
    foreach (var cell in table.Cells)
      grid[cell.Row, cell.Column] = Joined(cell.Lines).Replace("|", @"\|",
                                                               StringComparison.Ordinal);

    // Missing cells print as empty, keeping every row the same column count as the separator.
    string Row(int row) => "| " + string.Join(" | ", from column in Enumerable.Range(0, columns)
                                                      select grid[row, column] ?? "") + " |";

    // Row 0 always becomes the header; with one row the body range is empty and only header and
    // separator remain.
    return string.Join('\n', [Row(0), "|" + string.Concat(Enumerable.Repeat(" --- |", columns)),
                              .. from row in Enumerable.Range(1, rows - 1) select Row(row)]);
  }


  /// <summary><paramref name="text"/> with what Markdown would otherwise render away — a leading block marker or list number — escaped back to literal text. Inline *emphasis* and _emphasis_ are left alone, they are what a reader expects from <c>*</c> and <c>_</c>.</summary>
  static string Escape(string text) => OrderedMarker().Replace(BlockMarker().Replace(text, @"\$1"), @"$1\$2");


  /// <summary>A character Markdown reads as a block marker at the start of a line.</summary>
  [GeneratedRegex(@"^([#>+*=_|`~-])")]
  private static partial Regex BlockMarker();


  /// <summary>An ordered-list number a line already starts with.</summary>
  [GeneratedRegex(@"^(\d{1,9})([.)])(?=\s|$)")]
  private static partial Regex OrderedMarker();


  /// <summary>A bullet glyph or list dash a recognized line starts with.</summary>
  [GeneratedRegex(@"^[•◦▪‣·∙–*-]\s*")]
  internal static partial Regex Bullet();
}
