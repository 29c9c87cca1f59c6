/*
 * Builds, in code, one row for a list of chat models. The row is a panel showing the model id and
 * provider name, with a delete button. The text comes from bindings against the row's DataContext.
 * The button's command comes from the enclosing window's view model.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Core.Controls;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;
namespace Core.Views;
public partial class PreferencesDialog : Window
{
    /// <summary>
    /// Takes no item argument, so the returned tree can serve any list entry; it shows data only
    /// once a DataContext is assigned to it.
    /// </summary>
    private static Control BuildChatModelItem()
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8)
        };
        // Resource observable keeps the background updated when the resource changes instead of
        // reading it once.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("PanelBackground"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        border.Child = grid;

        var textPanel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(textPanel);

        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Classes.Add("modelName");
        nameText.Bind(TextBlock.TextProperty, new Binding("ModelId"));
        textPanel.Children.Add(nameText);

        var detailText = new TextBlock();
        detailText.Classes.Add("modelDetail");
        detailText.Bind(TextBlock.TextProperty, new Binding("ProviderName"));
        textPanel.Children.Add(detailText);

        var deregisterButton = new Button
        {
            Name = "DeregisterChatModelButton",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(deregisterButton, 1);
        deregisterButton.Classes.Add("modelDelete");
        deregisterButton.Classes.Add("flatAction");
        // The row's DataContext is the model entry, so the command is resolved from the nearest
        // ancestor Window's DataContext instead.
        deregisterButton.Bind(Button.CommandProperty, new Binding("DataContext.ChatModels.DeregisterCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // A path-less Binding passes the row's DataContext itself, telling the command which entry
        // to remove.
        deregisterButton.Bind(Button.CommandParameterProperty, new Binding());
        deregisterButton.Bind(ToolTip.TipProperty, deregisterButton.GetResourceObservable("Loc.Common.Delete"));
        // The button shows only a glyph, so the same localized text also serves as its accessible
        // name.
        deregisterButton.Bind(AutomationProperties.NameProperty, deregisterButton.GetResourceObservable("Loc.Common.Delete"));

        var deleteIcon = new TextBlock
        {
            Text = "\uF1F8",
            FontSize = 14
        };
        deleteIcon.Classes.Add("icon");
        deregisterButton.Content = deleteIcon;

        grid.Children.Add(deregisterButton);

        return border;
    }
}
