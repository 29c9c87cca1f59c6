/*
 * Builds in code the controls for the recognition presets in the preferences dialog: a vertical
 * panel spaced by 8, and a row whose controls all take their values from bindings to the row's
 * data context. Each row is a radio button wrapping a two-column grid, with model name, an active
 * tag and details on the left and a speed readout on the right. The data context must expose
 * IsPinned, Id and a State object.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;

namespace Core.Views;

public partial class PreferencesDialog : Window
{
    private static Panel CreateRecognitionPresetsPanel()
    {
        var panel = new StackPanel();
        // Template priority lets a local value or style trigger override this spacing, while plain
        // style setters cannot.
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }

    private static Control CreateRecognitionPresetRow()
    {
        var row = new Border();
        row.Classes.Add("presetRow");

        // Every row shares this group name, so checking one row unchecks the others and at most
        // one preset is pinned.
        var pinButton = new RadioButton
        {
            GroupName = "RecognitionPin"
        };
        row.Child = pinButton;
        pinButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsPinned"));
        pinButton.Bind(AutomationProperties.NameProperty, new Binding("State.AccessibleName"));

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16
        };
        // The whole grid is the button's content, so clicking anywhere on the row pins that
        // preset.
        pinButton.Content = layout;

        var details = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        layout.Children.Add(details);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        details.Children.Add(header);

        var modelName = new TextBlock();
        header.Children.Add(modelName);
        modelName.Classes.Add("modelName");
        modelName.Bind(TextBlock.TextProperty, new Binding("Id"));

        var activePill = new Border
        {
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(activePill);
        activePill.Classes.Add("tagPill");
        activePill.Bind(Visual.IsVisibleProperty, new Binding("State.IsActive"));

        var activeLabel = new TextBlock();
        activePill.Child = activeLabel;
        activeLabel.Classes.Add("tagPillLabel");
        // The label follows the localized resource, so it updates if that resource changes.
        activeLabel.Bind(TextBlock.TextProperty, activeLabel.GetResourceObservable("Loc.Preferences.Recognition.Active"));

        var modelDetail = new TextBlock();
        details.Children.Add(modelDetail);
        modelDetail.Classes.Add("modelDetail");
        modelDetail.Bind(TextBlock.TextProperty, new Binding("State.Details"));

        var speed = new TextBlock();
        layout.Children.Add(speed);
        // Column 1 is Auto-sized, so the speed keeps its width and the details take the rest.
        Grid.SetColumn(speed, 1);
        speed.Classes.Add("presetSpeed");
        // These classes switch on and off with State.Measured and State.Failed, so styles can
        // colour the speed by outcome.
        speed.BindClass("measured", new Binding("State.Measured"), null);
        speed.BindClass("failed", new Binding("State.Failed"), null);
        speed.Bind(TextBlock.TextProperty, new Binding("State.Speed"));
        speed.Bind(ToolTip.TipProperty, new Binding("State.Tip"));

        return row;
    }
}
