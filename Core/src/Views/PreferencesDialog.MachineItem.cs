/*
 * Builds, in code, the row shown for one licensed machine: its name and a "current" note on the
 * left and a deactivate button on the right. Texts come from localized resources, and the button
 * sends the entry to a command found on the hosting window's DataContext.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace Core.Views;

public partial class PreferencesDialog : Window
{
    /// <summary>
    /// Builds the visual for one licensed-machine entry; each part binds against the entry's
    /// DataContext, which is a LicenseMachine (DisplayName, IsCurrent).
    /// </summary>
    private static Control BuildMachineItem()
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(6d, 6d, 6d, 6d),
            Padding = new Thickness(12d, 12d, 12d, 12d),
            Margin = new Thickness(0d, 0d, 0d, 8d)
        };
        // Bound to a resource observable rather than read once, so the background follows resource
        // changes.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("PanelBackground"));

        // The details column takes the remaining width; the button column sizes to its content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12d
        };
        border.Child = grid;

        var details = new StackPanel
        {
            Spacing = 2d,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 0);
        grid.Children.Add(details);

        var nameText = new TextBlock();
        nameText.Classes.Add("modelName");
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        details.Children.Add(nameText);

        var currentText = new TextBlock();
        currentText.Classes.Add("modelDetail");
        currentText.Bind(TextBlock.TextProperty, currentText.GetResourceObservable("Loc.Preferences.License.Machine.Current"));
        // The whole note line is hidden unless the entry's IsCurrent is true.
        currentText.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
        details.Children.Add(currentText);

        var deactivateButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(deactivateButton, 1);
        // The content is a panel, not a string, so the accessible name is set from the same
        // resource as the visible label.
        deactivateButton.Bind(AutomationProperties.NameProperty, deactivateButton.GetResourceObservable("Loc.Preferences.License.Deactivate"));
        // The item's DataContext is the machine, so the command is resolved on the nearest Window
        // ancestor's DataContext; it resolves only once the item is in that window's tree.
        deactivateButton.Bind(Button.CommandProperty, new Binding("DataContext.License.DeactivateMachineCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        });
        // A path-less binding passes the item's own DataContext, the machine entry, as the
        // parameter.
        deactivateButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(deactivateButton);

        var buttonContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d,
            VerticalAlignment = VerticalAlignment.Center
        };
        deactivateButton.Content = buttonContent;

        var icon = new TextBlock
        {
            Text = "\uF1F8",
            FontSize = 14d
        };
        icon.Classes.Add("icon");
        buttonContent.Children.Add(icon);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, label.GetResourceObservable("Loc.Preferences.License.Deactivate"));
        buttonContent.Children.Add(label);

        return border;
    }
}
