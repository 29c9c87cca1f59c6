/*
 * A modal dialog window that shows a title, heading, message and primary button, and closes with a
 * boolean result. It can also show a cancel button, a destructive style, or a number field. Static
 * factories choose the combination through one private constructor, and the window acts as its own
 * binding source. The primary button gives true and cancel gives false, while Enter and Escape map
 * to those results depending on the dialog's style. When a number field is shown, its text is
 * focused and selected once the window opens.
 */
using System;
using System.Linq;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Controls;
using Core.Localization;

namespace Core.Views;

public partial class DialogWindow : Window
{
    public DialogWindow()
        : this(LocalizationService.Current.GetString("Dialog.DefaultTitle"), LocalizationService.Current.GetString("Dialog.DefaultTitle"), string.Empty, LocalizationService.Current.GetString("Common.Ok"), false, false)
    {
    }

    /// <summary>
    /// When number is null, NumberLabel and Number stay null; OnOpened relies on the null label to
    /// skip focusing.
    /// </summary>
    private DialogWindow(string windowTitle, string heading, string message, string primaryButtonText, bool showCancel, bool destructive, (string Label, int Minimum, int Maximum, int Value)? number = null)
    {
        WindowTitle = windowTitle;
        Heading = heading;
        Message = message;
        PrimaryButtonText = primaryButtonText;
        ShowCancel = showCancel;
        IsDestructive = destructive;
        if (number is { } definition)
        {
            NumberLabel = definition.Label;
            NumberMinimum = definition.Minimum;
            NumberMaximum = definition.Maximum;
            Number = definition.Value;
        }
        // The properties are assigned before DataContext and InitializeComponent, so the XAML
        // bindings read their final values.
        DataContext = this;
        InitializeComponent();
    }

    public string WindowTitle { get; }

    public string Heading { get; }

    public string Message { get; }

    public string PrimaryButtonText { get; }

    public bool ShowCancel { get; }

    public bool IsDestructive { get; }

    public string? NumberLabel { get; }

    /// <summary>
    /// This is the only settable property; ChooseNumber seeds it from an int, for example 5 becomes
    /// 5m.
    /// </summary>
    public decimal? Number { get; set; }

    public decimal NumberMinimum { get; }

    public decimal NumberMaximum { get; }

    public static DialogWindow Confirm(string title, string message) =>
        Confirm(title, message, LocalizationService.Current.GetString("Common.Ok"));

    public static DialogWindow Confirm(string title, string message, string primaryButtonText) =>
        new(title, title, message, primaryButtonText, true, false);

    public static DialogWindow ConfirmDestructive(string title, string message, string primaryButtonText) =>
        new(title, title, message, primaryButtonText, true, true);

    public static DialogWindow Info(string title, string message) =>
        new(title, title, message, LocalizationService.Current.GetString("Common.Ok"), false, false);

    /// <summary>
    /// An error dialog is identical to an info dialog: one OK button and no cancel.
    /// </summary>
    public static DialogWindow Error(string title, string message) => Info(title, message);

    public static DialogWindow ChooseNumber(string title, string message, string label, string primaryButtonText, int minimum, int maximum, int value) =>
        new(title, title, message, primaryButtonText, true, false, (label, minimum, maximum, value));

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (NumberLabel is null)
        {
            return;
        }
        // Posting at Loaded priority runs the TextBox lookup after OnOpened returns, rather than
        // inside it.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var textBox = NumberBox.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
            if (textBox is not null)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Enter never confirms a destructive dialog: ConfirmDestructive closes with false here,
        // while other dialogs close with true.
        if (e.Key == Key.Enter)
        {
            Close(!IsDestructive);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape gives false where a cancel button exists, but true for Info and Error
            // dialogs, which have no cancel.
            Close(!ShowCancel);
            e.Handled = true;
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void OnPrimaryClick(object? sender, RoutedEventArgs e)
    {
        // This is the same true result that Enter gives on non-destructive dialogs.
        Close(true);
    }
}
