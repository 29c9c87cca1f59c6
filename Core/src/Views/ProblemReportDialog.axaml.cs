/*
 * Runs the problem report window and answers two view-model interactions with the platform file
 * pickers. One reads a chosen image into memory as a feedback attachment. The other writes the
 * interaction's input string to a JSON file the user picks. Each handler registration is kept so
 * that closing the window can dispose them, together with a disposable data context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Core.Localization;
using Core.Services.Feedback;
using Core.ViewModels;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace Core.Views;

public partial class ProblemReportDialog : Window
{
    /// <summary>
    /// Holds the tokens returned by RegisterHandler; disposing them detaches this window from the
    /// view model's interactions.
    /// </summary>
    private readonly List<IDisposable> _interactionHandlers = [];

    /// <summary>
    /// Leaves no data context and registers no handlers, so this instance answers neither
    /// interaction.
    /// </summary>
    public ProblemReportDialog()
    {
        InitializeComponent();
    }

    public ProblemReportDialog(ProblemReportViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        _interactionHandlers.Add(viewModel.AttachImageInteraction.RegisterHandler(async context =>
        {
            var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
            // With no storage provider, the handler still sets an output (null), which the view
            // model receives as no attachment.
            if (provider is null)
            {
                context.SetOutput(null);
                return;
            }

            var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = LocalizationService.Current.GetString("Problem.AttachedImage.PickerTitle"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(LocalizationService.Current.GetString("Problem.AttachedImage.FileType"))
                    {
                        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"],
                        AppleUniformTypeIdentifiers = ["public.image"],
                        MimeTypes = ["image/*"]
                    }
                ]
            });
            // A cancelled picker returns an empty list and is reported as null, the same as a
            // missing provider.
            if (files.Count == 0)
            {
                context.SetOutput(null);
                return;
            }

            var file = files[0];
            // The whole file is read into memory before the attachment is built; no size limit
            // applies here.
            await using var source = await file.OpenReadAsync();
            await using var content = new MemoryStream();
            await source.CopyToAsync(content);
            context.SetOutput(new FeedbackAttachment(file.Name, MediaTypeFor(file.Name), content.ToArray()));
        }));
        _interactionHandlers.Add(viewModel.SaveCopyInteraction.RegisterHandler(async context =>
        {
            var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (provider is null)
            {
                context.SetOutput(RxVoid.Default);
                return;
            }

            using var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = LocalizationService.Current.GetString("Problem.Confirmation.SaveCopyTitle"),
                SuggestedFileName = LocalizationService.Current.GetString("Problem.Confirmation.SuggestedFileName"),
                DefaultExtension = "json",
                ShowOverwritePrompt = true,
                FileTypeChoices =
                [
                    new FilePickerFileType(LocalizationService.Current.GetString("Problem.Confirmation.JsonFileType"))
                    {
                        Patterns = ["*.json"],
                        MimeTypes = ["application/json"]
                    }
                ]
            });
            // A null file means the save dialog was cancelled: nothing is written, but the
            // interaction is still completed below.
            if (file is not null)
            {
                await using var stream = await file.OpenWriteAsync();
                // UTF8Encoding(false) writes no byte order mark, so the file begins directly with
                // the text from context.Input.
                await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
                await writer.WriteAsync(context.Input);
            }

            context.SetOutput(RxVoid.Default);
        }));
    }

    /// <summary>
    /// Matches the extension without regard to case, so "Photo.JPG" gives ".jpg" and then
    /// "image/jpeg". Any other extension, including ".png" or none at all, falls back to
    /// "image/png".
    /// </summary>
    private static string MediaTypeFor(string fileName)
    {
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "image/png"
        };
    }

    // Click handler for Close button
    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // Close the dialog
        Close();
    }

    // Close dialog when Escape key is pressed
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Close dialog
            Close();
            // The key is marked handled before it is still passed on to the base handler.
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        foreach (var handler in _interactionHandlers)
        {
            handler.Dispose();
        }

        // Because the list is cleared after disposal, a later call finds nothing to dispose again.
        // The data context is disposed only if it implements IDisposable.
        _interactionHandlers.Clear();
        (DataContext as IDisposable)?.Dispose();
        base.OnClosed(e);
    }
}
