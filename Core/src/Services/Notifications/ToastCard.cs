using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Core.Services.Notifications;

/// <summary>
/// The content of one toast: the severity glyph, title, message, an optional progress line, the
/// request's action buttons and a close button.
/// </summary>
internal sealed class ToastCard : UserControl
{
    private readonly ProgressBar _progress;
    private readonly TextBlock _progressText;

    /// <param name="request">What the toast says and offers.</param>
    /// <param name="presentation">The glyph and brush of its severity.</param>
    /// <param name="closeText">The close button's accessible name and tip.</param>
    /// <param name="accessibleName">What a screen reader announces for the whole toast.</param>
    /// <param name="liveSetting">How urgently a screen reader announces it.</param>
    /// <param name="dismiss">Closes this toast.</param>
    public ToastCard(
        ToastRequest request,
        ToastSeverityPresentation presentation,
        string closeText,
        string accessibleName,
        AutomationLiveSetting liveSetting,
        Action dismiss)
    {
        AutomationProperties.SetName(this, accessibleName);
        AutomationProperties.SetLiveSetting(this, liveSetting);
        MaxWidth = 380;

        var glyph = new TextBlock
        {
            Text = presentation.Glyph,
            FontSize = 16,
            Margin = new Thickness(0, 1, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        glyph.Classes.Add("icon");
        glyph.Bind(TextBlock.ForegroundProperty, glyph.GetResourceObservable(presentation.BrushKey));
        AutomationProperties.SetAccessibilityView(glyph, AccessibilityView.Raw);
        DockPanel.SetDock(glyph, Dock.Left);

        var close = new Button
        {
            Content = new TextBlock { Text = "\uF00D", FontSize = 11, Classes = { "icon" } },
            Padding = new Thickness(6, 2),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent,
        };
        close.Classes.Add("toastClose");
        ToolTip.SetTip(close, closeText);
        AutomationProperties.SetName(close, closeText);
        close.Click += (_, _) => dismiss();
        DockPanel.SetDock(close, Dock.Right);

        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(new TextBlock { Text = request.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = request.Message, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });

        // The progress line stays hidden until the first update arrives.
        _progress = new ProgressBar { Minimum = 0, Maximum = 100, IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };
        _progressText = new TextBlock { FontSize = 11.5, Opacity = 0.7, IsVisible = false };
        body.Children.Add(_progress);
        body.Children.Add(_progressText);

        if (request.Actions.Count > 0)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var action in request.Actions)
            {
                var button = new Button { Content = action.Label };
                button.Classes.Add("toastAction");
                // An action closes the toast it came from once it has run.
                button.Click += (_, _) =>
                {
                    action.Execute();
                    dismiss();
                };
                actions.Children.Add(button);
            }

            body.Children.Add(actions);
        }

        var layout = new DockPanel();
        layout.Children.Add(glyph);
        layout.Children.Add(close);
        layout.Children.Add(body);
        Content = layout;
    }

    /// <summary>Shows how far the toast's operation has come.</summary>
    /// <param name="percentage">From 0 to 100.</param>
    /// <param name="text">The percentage as text.</param>
    public void SetProgress(double percentage, string text)
    {
        _progress.Value = percentage;
        _progress.IsVisible = true;
        _progressText.Text = text;
        _progressText.IsVisible = true;
    }
}
