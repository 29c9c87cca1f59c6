/*
 * Builds an XLSX workbook in memory from the table blocks of a recognized document, one worksheet
 * per table. Write collects and names the tables, then emits each package part through Part, which
 * opens a new zip entry, wraps the given callback in an XML document and hands it the writer; the
 * callbacks use Element for attribute-only elements. Worksheet turns one table into rows of
 * inline-string cells plus merge ranges, with Address mapping zero-based row and column to A1
 * references. The sheet numbers tie together the content-type overrides, workbook entries,
 * relationship ids and worksheet part names, so all of them are built from the same list.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using Core.Services.Recognition;

namespace Core.Services.Export;

/// <summary>Ships the exporter's found tables as an OOXML workbook, one sheet each.</summary>
internal static class XlsxExport
{
    const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    const string PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

    // Null if the export found no table at all.
    public static byte[]? Write(RecognizedDocument document)
    {
        // Page and table positions are one-based, and the table position counts within its page,
        // so the second table on the first page becomes sheet "p1-t2".
        var tables = document.OutputPages
            .SelectMany((page, index) => page.Blocks.OfType<TableBlock>()
                .Select((table, n) => ($"p{index + 1}-t{n + 1}", table)))
            .ToList();
        if (tables.Count == 0)
            return null;
        // Sheet number k refers to tables[k - 1] everywhere below.
        var sheets = Enumerable.Range(1, tables.Count).ToList();

        // leaveOpen keeps the memory stream usable after the archive is disposed at the end of the
        // block, which is when the zip is finished; ToArray must come after that to see a complete
        // file.
        using var stream = new MemoryStream();
        using (var package = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            Part(package, "[Content_Types].xml", xml =>
            {
                xml.WriteStartElement("Types", "http://schemas.openxmlformats.org/package/2006/content-types");
                Element(xml, "Default",
                    ("Extension", "rels"), ("ContentType", "application/vnd.openxmlformats-package.relationships+xml"));
                Element(xml, "Default", ("Extension", "xml"), ("ContentType", "application/xml"));
                Element(xml, "Override",
                    ("PartName", "/xl/workbook.xml"),
                    ("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"));
                foreach (var sheet in sheets)
                    Element(xml, "Override",
                        ("PartName", $"/xl/worksheets/sheet{sheet}.xml"),
                        ("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"));
            });
            Part(package, "_rels/.rels", xml =>
            {
                xml.WriteStartElement("Relationships", PackageRelationships);
                Element(xml, "Relationship",
                    ("Id", "rId1"),
                    ("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"),
                    ("Target", "xl/workbook.xml"));
            });
            Part(package, "xl/workbook.xml", xml =>
            {
                xml.WriteStartElement("workbook", Main);
                // Declaring the r prefix on the root lets each sheet's id attribute below reuse it
                // instead of getting its own declaration.
                xml.WriteAttributeString("xmlns", "r", null, Relationships);
                xml.WriteStartElement("sheets", Main);
                foreach (var sheet in sheets)
                {
                    xml.WriteStartElement("sheet", Main);
                    xml.WriteAttributeString("name", tables[sheet - 1].Item1);
                    xml.WriteAttributeString("sheetId", $"{sheet}");
                    // This rId must match the Id given to the same sheet number in
                    // workbook.xml.rels.
                    xml.WriteAttributeString("id", Relationships, $"rId{sheet}");
                    xml.WriteEndElement();
                }
            });
            Part(package, "xl/_rels/workbook.xml.rels", xml =>
            {
                xml.WriteStartElement("Relationships", PackageRelationships);
                foreach (var sheet in sheets)
                    Element(xml, "Relationship",
                        ("Id", $"rId{sheet}"),
                        ("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"),
                        ("Target", $"worksheets/sheet{sheet}.xml"));
            });
            foreach (var sheet in sheets)
                Part(package, $"xl/worksheets/sheet{sheet}.xml", xml => Worksheet(xml, tables[sheet - 1].Item2));
        }
        return stream.ToArray();
    }

    static void Worksheet(XmlWriter xml, TableBlock table)
    {
        xml.WriteStartElement("worksheet", Main);
        xml.WriteStartElement("sheetData", Main);
        // A spanned cell appears once, in its own row and column only; the merges
        // below stretch it over the others.
        foreach (var row in table.Cells.DistinctBy(cell => (cell.Row, cell.Column)).OrderBy(cell => cell.Row).ThenBy(cell => cell.Column)
            .GroupBy(cell => cell.Row).OrderBy(group => group.Key))
        {
            // Grouping after the sort leaves cells in ascending column order within each row; the
            // row attribute is one-based.
            xml.WriteStartElement("row", Main);
            xml.WriteAttributeString("r", $"{row.Key + 1}");
            foreach (var cell in row)
            {
                xml.WriteStartElement("c", Main);
                xml.WriteAttributeString("r", Address(cell.Row, cell.Column));
                xml.WriteAttributeString("t", "inlineStr");
                xml.WriteStartElement("is", Main);
                xml.WriteStartElement("t", Main);
                // Preserve keeps any leading or trailing spaces in the cell text.
                xml.WriteAttributeString("xml", "space", null, "preserve");
                // All lines of the cell are flattened into one string with single spaces between
                // words, so line breaks inside a cell are lost.
                xml.WriteString(string.Join<string>(' ', cell.Lines.SelectMany(line => line.Words).Select(word => word.Text)));
                xml.WriteEndElement();
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }
        // Closes sheetData; worksheet, and mergeCells when written, stay open here and are closed
        // by WriteEndDocument in Part.
        xml.WriteEndElement();
        // This takes every spanning cell from the full cell list, not the de-duplicated one used
        // for sheetData.
        var merged = table.Cells.Where(cell => cell.RowSpan > 1 || cell.ColumnSpan > 1).ToList();
        if (merged.Count == 0)
            return;
        xml.WriteStartElement("mergeCells", Main);
        xml.WriteAttributeString("count", $"{merged.Count}");
        foreach (var cell in merged)
            Element(xml, "mergeCell",
                ("ref", Address(cell.Row, cell.Column) + ":" + Address(cell.Row + cell.RowSpan - 1, cell.Column + cell.ColumnSpan - 1)));
    }

    static string Address(int row, int column) => Letters(column + 1) + (row + 1);

    /// <summary>
    /// Bijective base 26 on a one-based column: 28 gives Letters(1) + 'B', which is "AB"; 26 gives
    /// "Z"; 0 ends the recursion with an empty string.
    /// </summary>
    static string Letters(int column) => column == 0 ? "" : Letters((column - 1) / 26) + (char)('A' + (column - 1) % 26);

    static void Element(XmlWriter xml, string name, params (string Name, string Value)[] attributes)
    {
        xml.WriteStartElement(name);
        foreach (var (attribute, value) in attributes)
            xml.WriteAttributeString(attribute, value);
        xml.WriteEndElement();
    }

    static void Part(ZipArchive package, string name, Action<XmlWriter> write)
    {
        using var stream = package.CreateEntry(name).Open();
        using var xml = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        // Writes standalone="yes"; the settings above give UTF-8 without a byte order mark.
        xml.WriteStartDocument(true);
        write(xml);
        xml.WriteEndDocument();
    }
}
