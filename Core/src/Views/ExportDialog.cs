/*
 * Shows a save-file picker for an output copy and writes the resulting bytes to the picked file.
 * Every registered export format becomes a picker choice, and a searchable PDF choice is listed
 * first when the copy can supply its own bytes. The chosen picker type, or else the picked file's
 * extension, selects the export format. With no format, the copy's own bytes are written. Returns
 * false on cancel or when no bytes are produced.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Core.Localization;
using Core.Services.Export;
using Core.ViewModels;
using System.IO;

namespace Core.Views;
/// <summary>
/// Save-file dialog for exporting output copies.
/// </summary>
public static class ExportDialog
{
    /// <summary>Prompts for a path and writes <c>copy</c>; <c>false</c> cancelled.</summary>
    public static async Task<bool> SaveCopyAsync(
        TopLevel owner, OutputCopy copy, CancellationToken ct = default)
    {
        ILocalizationService localizer = LocalizationService.Current;
        // Each format is paired with its picker type so that the selected type can be mapped back
        // to a format by its display name.
        var exports = ExportFormats.All.Select(format => (format,
            type: new FilePickerFileType(localizer.GetString(format.FileTypeNameKey))
            {
                Patterns = format.Patterns,
                MimeTypes = [format.MimeType],
                AppleUniformTypeIdentifiers = [format.AppleTypeIdentifier]
            })).ToList();
        // the searchable PDF is a picker-only type with no export format;
        // it is written from the copy's own bytes
        FilePickerFileType? pdf = copy.ReadAsync is null ? null
            : new FilePickerFileType(localizer.GetString("Export.SearchablePdf.FileType"))
            {
                Patterns = ["*.pdf"],
                MimeTypes = ["application/pdf"],
                AppleUniformTypeIdentifiers = ["com.adobe.pdf"]
            };
        SaveFilePickerResult result = await owner.StorageProvider.SaveFilePickerWithResultAsync(
            new FilePickerSaveOptions
            {
                Title = localizer.GetString(
                    copy.Flat ? "Export.Title.Flat" : "Export.Title"),
                SuggestedFileName = copy.FileName,
                DefaultExtension = pdf is null ? ExportFormats.Text.Extension : "pdf",
                ShowOverwritePrompt = true,
                FileTypeChoices = pdf is not null
                    ? [pdf, .. exports.Select(export => export.type)]
                    : [.. exports.Select(export => export.type)]
            });
        using IStorageFile? file = result.File;
        if (file is null)
        {
            return false; // user cancelled
        }

        FilePickerFileType? chosen = result.SelectedFileType;
        // Choosing the PDF type matches no pair, so FirstOrDefault yields a default tuple and
        // format stays null. That routes the write to the copy's own bytes.
        ExportFormat? format = chosen is null
            ? ExportFormats.ByExtension(Path.GetExtension(file.Name))
            : exports.FirstOrDefault(export => export.type.Name == chosen.Name).format;
        // Without this fallback, a null format would invoke the null ReadAsync delegate on the
        // next statement.
        if (copy.ReadAsync is null && format is null)
        {
            format = ExportFormats.Text; // nothing streamed — treat as a plain text document
        }

        byte[]? bytes = format is null
            ? await copy.ReadAsync(ct)
            : await copy.ReadExportAsync(format, ct);
        if (bytes is null)
        {
            return false; // nothing to write — defensive
        }
        // The file is opened for writing only after the bytes are in hand, so a null read leaves
        // the target untouched.
        await using Stream stream = await file.OpenWriteAsync();
        await stream.WriteAsync(bytes, ct);
        return true;
    }
}
