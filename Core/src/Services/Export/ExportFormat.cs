using System;
using System.Collections.Generic;
using System.Linq;
using Core.Queue;
using Core.Services.Licensing;
using Core.Services.Recognition;


namespace Core.Services.Export;


/// <summary>A format a document can be exported as.</summary>
public sealed record ExportFormat(
  string Id,
  string DisplayNameKey,
  string FileTypeNameKey,
  string Extension,
  string MimeType,
  string AppleTypeIdentifier,
  GatedFeature? Gate,
  Func<RecognizedDocument, byte[]> Write)
{
  /// <summary>The file-dialog filter pattern.</summary>
  public IReadOnlyList<string> Patterns => ["*." + Extension];


  /// <summary>The notice shown when the export holds nothing; null when there is none.</summary>
  public string? EmptyKey { get; init; }
}


/// <summary>Every format a document can be exported as, in panel order.</summary>
public static class ExportFormats
{
  /// <summary>The format with <paramref name="extension"/>, case-insensitive.</summary>
  public static ExportFormat ByExtension(string extension) =>
    All.FirstOrDefault(format => format.Extension.Equals(extension.TrimStart('.'),
                                                         StringComparison.OrdinalIgnoreCase));


  /// <summary>Whether a document kept its layout — a title, a heading, a table or a figure — rather than one flat word stream.</summary>
  public static bool HasLayout(IEnumerable<RecognizedPage> pages) =>
    pages.Any(page => page.Blocks.Any(block => block is TableBlock or FigureBlock
                                            or TextBlock { Role: not (BlockRole.Body or BlockRole.ListItem or BlockRole.Caption) }));


  /// <summary>Plain UTF-8 text.</summary>
  public static ExportFormat Text { get; } = new("txt",
                                                 DisplayNameKey: "Export.Text.Name",
                                                 FileTypeNameKey: "Export.Text.FileType",
                                                 Extension: "txt",
                                                 MimeType: "text/plain",
                                                 AppleTypeIdentifier: "public.plain-text",
                                                 Gate: null,
                                                 Write: document => JobText.Encode(document.Path,
                                                                                   document.OutputPages));


  /// <summary>Markdown, built from the page layout.</summary>
  public static ExportFormat Markdown { get; } = new("md",
                                                     DisplayNameKey: "Export.Markdown.Name",
                                                     FileTypeNameKey: "Export.Markdown.FileType",
                                                     Extension: "md",
                                                     MimeType: "text/markdown",
                                                     AppleTypeIdentifier: "net.daringfireball.markdown",
                                                     Gate: GatedFeature.StructuredExport,
                                                     Write: MarkdownExport.Write);


  /// <summary>A Word document, styled after its source.</summary>
  public static ExportFormat Word { get; } = new("docx",
                                                 DisplayNameKey: "Export.Word.Name",
                                                 FileTypeNameKey: "Export.Word.FileType",
                                                 Extension: "docx",
                                                 MimeType: "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                                                 AppleTypeIdentifier: "org.openxmlformats.wordprocessingml.document",
                                                 Gate: GatedFeature.StructuredExport,
                                                 Write: DocxExport.Write);


  /// <summary>An Excel workbook of every table.</summary>
  public static ExportFormat Xlsx { get; } = new("xlsx",
                                                 DisplayNameKey: "Export.Xlsx.Name",
                                                 FileTypeNameKey: "Export.Xlsx.FileType",
                                                 Extension: "xlsx",
                                                 MimeType: "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                                                 AppleTypeIdentifier: "org.openxmlformats.spreadsheetml.sheet",
                                                 Gate: GatedFeature.StructuredExport,
                                                 Write: XlsxExport.Write)
  {
    EmptyKey = "Export.Xlsx.Empty"
  };


  /// <summary>The formats accepted, in panel order.</summary>
  public static IReadOnlyList<ExportFormat> All { get; } = [Text, Markdown, Word, Xlsx];
}
