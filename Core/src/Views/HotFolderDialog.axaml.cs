/*
 * A window that either edits a hot folder or confirms adding one, chosen by whether the view
 * model's Documents is null. The constructor sets the localized title, heading, message and
 * primary button text, and registers handlers that answer the view model's folder-pick and
 * delete-confirmation requests. Those registrations are kept together and disposed when the window
 * closes. The dialog result is true from the primary button and false from Cancel or Escape.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ReactiveUI.Primitives.Disposables;

namespace Core.Views;

public partial class HotFolderDialog : Window
{
    /// <summary>
    /// Collects the handler registrations so OnClosed can release them together.
    /// </summary>
    private readonly MultipleDisposable _onClosed = new MultipleDisposable();

    public HotFolderDialog()
    {
        InitializeComponent();
    }

    public HotFolderDialog(Core.ViewModels.HotFolderSettingsViewModel settings)
    {
        DataContext = settings;
        InitializeComponent();

        var localizer = Core.Localization.LocalizationService.Current;
        Title = localizer.GetString(settings.Documents is null ? "Preferences.HotFolders.Edit.Title" : "Preferences.HotFolders.Confirm.Title");
        Heading.Text = Title;
        // With Documents set to 12, the message formats the path and 12. With no count, it shows
        // only the path.
        Message.Text = settings.Documents is int count
            ? localizer.Format("Preferences.HotFolders.Confirm.Message", settings.Path, count)
            : settings.Path;
        PrimaryButton.Content = localizer.GetString(settings.Documents is null ? "Preferences.HotFolders.Edit.Primary" : "Preferences.HotFolders.Confirm.Primary");

        // Answers the view model's folder request with whatever the storage picker returns.
        _onClosed.Add(settings.PickOutputFolder.RegisterHandler(async context =>
            context.SetOutput(await StorageProvider.PickFolderAsync(localizer.GetString("Preferences.Output.Folder.PickerTitle")))));

        // Answers delete confirmation with the destructive dialog's bool result, shown modal over
        // this window.
        _onClosed.Add(settings.ConfirmDelete.RegisterHandler(async context =>
            context.SetOutput(await DialogWindow.ConfirmDestructive(
                localizer.GetString("Preferences.HotFolders.AfterSuccess.Delete.Confirm.Title"),
                localizer.Format("Preferences.HotFolders.AfterSuccess.Delete.Confirm.Message", settings.Path),
                localizer.GetString("Preferences.HotFolders.AfterSuccess.Delete.Confirm.Primary")).ShowDialog<bool>(this))));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape gives the same false result as Cancel.
            Close(false);
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Releases both handlers so the view model no longer calls into a closed window.
        _onClosed.Dispose();
        base.OnClosed(e);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void OnPrimaryClick(object? sender, RoutedEventArgs e)
    {
        Close(true);
    }
}
