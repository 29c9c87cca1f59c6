/*
 * Builds, in code, the visual tree for one page tile: a fixed-height bordered area showing a
 * thumbnail or a placeholder glyph, a header row with a description and a status indicator, and an
 * origin line. Every data value comes from bindings by path against the DataContext the returned
 * control inherits, so the method reads no data itself. Brushes and the dropped label come from
 * resource observables, so they update when the matching resources change.
 */
namespace Core.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>
/// Displays details for a selected document.
/// </summary>
public partial class DocumentDetailView : ContentPage
{
    private static Control BuildPageTile()
    {
        var root = new StackPanel { Spacing = 6 };

        var tile = new Border
        {
            Height = 150,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(2),
            ClipToBounds = true,
        };
        tile.Classes.Add("pageTile");
        // The resource observable follows the resource lookup, so the background tracks later
        // changes to "TileBackground" instead of being read once.
        tile.Bind(Border.BackgroundProperty, tile.GetResourceObservable("TileBackground"));

        // A Panel draws its children in the same space, so the image added later is layered over
        // the placeholder.
        var tileContent = new Panel();

        var placeholder = new TextBlock
        {
            Text = "\uF15C",
            FontSize = 22,
            Opacity = 0.45,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        placeholder.Classes.Add("icon");
        // The placeholder is visible only while Thumbnail is null; the image, bound to the same
        // path, has no source then.
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("Thumbnail") { Converter = ObjectConverters.IsNull });
        tileContent.Children.Add(placeholder);

        var thumbnail = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(4),
        };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        tileContent.Children.Add(thumbnail);

        tile.Child = tileContent;
        root.Children.Add(tile);

        // "*,Auto" gives the description all width left over after column 1 takes the size its
        // content needs.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var label = new TextBlock { FontSize = 12, Opacity = 0.7 };
        label.Bind(TextBlock.TextProperty, new Binding("Description"));
        header.Children.Add(label);

        var warning = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        // This indicator and the dropped indicator both sit in column 1, each shown by its own
        // flag.
        Grid.SetColumn(warning, 1);
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasCheckWords"));

        var warningIcon = new TextBlock { Text = "\uF071", FontSize = 11 };
        warningIcon.Classes.Add("icon");
        warningIcon.Bind(TextBlock.ForegroundProperty, warningIcon.GetResourceObservable("WarningBrush"));
        warning.Children.Add(warningIcon);

        var warningText = new TextBlock { FontSize = 12 };
        warningText.Bind(TextBlock.TextProperty, new Binding("CheckCount"));
        warning.Children.Add(warningText);

        header.Children.Add(warning);

        var dropped = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        Grid.SetColumn(dropped, 1);
        dropped.Bind(Visual.IsVisibleProperty, new Binding("IsDropped"));

        var droppedIcon = new TextBlock
        {
            Text = "\uF070",
            FontSize = 11,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
        };
        droppedIcon.Classes.Add("icon");
        dropped.Children.Add(droppedIcon);

        var droppedText = new TextBlock { FontSize = 12, Opacity = 0.7 };
        // The label text is a localized resource string, not a value from the bound data.
        droppedText.Bind(TextBlock.TextProperty, droppedText.GetResourceObservable("Loc.Detail.Page.DroppedLabel"));
        dropped.Children.Add(droppedText);

        header.Children.Add(dropped);
        root.Children.Add(header);

        var detail = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        detail.Bind(TextBlock.TextProperty, new Binding("OriginText"));
        detail.Bind(ToolTip.TipProperty, new Binding("OriginText"));
        // When OriginText is null or empty the line is hidden and takes no space in the stack;
        // otherwise long text is trimmed and the tooltip shows it in full.
        detail.Bind(Visual.IsVisibleProperty, new Binding("OriginText") { Converter = StringConverters.IsNotNullOrEmpty });
        root.Children.Add(detail);

        return root;
    }
}
