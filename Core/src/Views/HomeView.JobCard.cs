/*
 * Builds, in code and with no XAML, the control tree for one job card on the home view. Every
 * binding is a relative path, so the card shows whichever job item becomes its DataContext. The
 * thumbnail sits in the top grid row and the text, markers, progress and actions sit in the rows
 * below it. Each card gets its own name scope, so named parts such as "JobProgress" resolve inside
 * that card rather than clashing across cards.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Core.Controls;

namespace Core.Views;

/// <summary>
///     Main window's primary content: jobs.
/// </summary>
public partial class HomeView : ContentPage
{
	/// <summary>
	///     Builds a job card: thumbnail, title, state line, progress and actions.
	/// </summary>
	Button BuildJobCard()
	{
		var card = new Button();
		// Controls created in code are not added to any scope by setting Name alone, so each named
		// part below is also registered here by hand.
		var names = new NameScope();
		NameScope.SetNameScope(card, names);
		card.Classes.Add("jobCard");
		// Adds the "selected" style class while IsSelected is true and removes it when it turns
		// false.
		card.BindClass("selected", new Binding("IsSelected"), null);
		card.Bind(AutomationProperties.NameProperty, new Binding("FileName"));
		card.Bind(AutomationProperties.ItemStatusProperty, new Binding("ItemStatus"));

		// The star row gives the thumbnail whatever height remains after the Auto row has measured
		// the details.
		var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
		card.Content = layout;

		// Thumbnail area with a placeholder icon and a hot folder badge.
		var thumbnailArea = new Panel();
		var thumbnailBorder = new Border { Child = thumbnailArea };
		thumbnailBorder.Classes.Add("cardThumb");
		layout.Children.Add(thumbnailBorder);

		var thumbnail = new ThumbnailImage { Name = "CardThumbnail", DecodeWidth = 400, Stretch = Stretch.Uniform };
		names.Register("CardThumbnail", thumbnail);
		thumbnail.Bind(ThumbnailImage.FilePathProperty, new Binding("ThumbnailPath"));

		var placeholder = new TextBlock
		{
			Text = "\uF15C",
			FontSize = 28,
			Opacity = 0.85,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		placeholder.Classes.Add("icon");
		// Binding through the resource observable keeps the brush in step when the AccentBrush
		// resource changes, for example on a theme switch.
		placeholder.Bind(TextBlock.ForegroundProperty, placeholder.GetResourceObservable("AccentBrush"));
		// The binding reads Source from the thumbnail control, not from the DataContext, so the
		// icon shows only while no image is loaded.
		placeholder.Bind(Visual.IsVisibleProperty,
			new Binding("Source") { Source = thumbnail, Converter = ObjectConverters.IsNull });
		thumbnailArea.Children.Add(placeholder);
		// A Panel draws later children on top, so the thumbnail covers the placeholder and the
		// badge added next covers both.
		thumbnailArea.Children.Add(thumbnail);

		var hotFolderIcon = new TextBlock { Text = "\uF07B" };
		hotFolderIcon.Classes.Add("icon");
		var hotFolderBadge = new Border { Child = hotFolderIcon };
		hotFolderBadge.Classes.Add("hotFolderBadge");
		hotFolderBadge.Bind(Visual.IsVisibleProperty, new Binding("Job.FromHotFolder"));
		thumbnailArea.Children.Add(hotFolderBadge);

		// Text and progress rows below the thumbnail.
		var details = new Grid
		{
			Margin = new Thickness(0, 8, 0, 0),
			RowDefinitions = new RowDefinitions("Auto,Auto,16,30"),
			RowSpacing = 2
		};
		Grid.SetRow(details, 1);
		layout.Children.Add(details);

		var title = new TextBlock
		{
			FontWeight = FontWeight.SemiBold,
			FontSize = 13,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		title.Bind(TextBlock.TextProperty, new Binding("FileName"));
		title.Bind(ToolTip.TipProperty, new Binding("FileName"));
		details.Children.Add(title);

		var statusLine = new DockPanel();
		Grid.SetRow(statusLine, 1);
		statusLine.Bind(ToolTip.TipProperty, new Binding("StateAndPagesText"));
		details.Children.Add(statusLine);

		var state = new TextBlock
		{
			Name = "JobState",
			FontSize = 12,
			Opacity = 0.7,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		names.Register("JobState", state);
		// In a DockPanel the children docked left come first, and the last child, the pages text,
		// fills the rest of the width.
		DockPanel.SetDock(state, Dock.Left);
		state.Bind(TextBlock.TextProperty, new Binding("StateOnlyText"));
		state.Bind(Visual.IsVisibleProperty, new Binding("ShowsState"));
		statusLine.Children.Add(state);

		var check = new StackPanel { Name = "JobCheck", Orientation = Orientation.Horizontal, Spacing = 4 };
		names.Register("JobCheck", check);
		DockPanel.SetDock(check, Dock.Left);
		check.Bind(Visual.IsVisibleProperty, new Binding("HasCheckWords"));
		statusLine.Children.Add(check);

		var separator = new TextBlock
		{
			Text = "·",
			FontSize = 12,
			Opacity = 0.7,
			Margin = new Thickness(4, 0, 0, 0)
		};
		// The dot follows the same flag as the state text, so it appears only when there is a
		// state for the check words to follow.
		separator.Bind(Visual.IsVisibleProperty, new Binding("ShowsState"));
		check.Children.Add(separator);

		var warningIcon = new TextBlock { Text = "\uF071", FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
		warningIcon.Classes.Add("icon");
		warningIcon.Bind(TextBlock.ForegroundProperty, warningIcon.GetResourceObservable("WarningBrush"));
		check.Children.Add(warningIcon);

		var checkText = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
		checkText.Bind(TextBlock.TextProperty, new Binding("CheckText"));
		check.Children.Add(checkText);

		var detail = new TextBlock
		{
			FontSize = 12,
			Opacity = 0.7,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		detail.Bind(TextBlock.TextProperty, new Binding("CardPagesText"));
		statusLine.Children.Add(detail);

		var progressText = new TextBlock
		{
			Name = "JobProgressText",
			VerticalAlignment = VerticalAlignment.Center,
			FontSize = 11.5,
			Opacity = 0.7,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		names.Register("JobProgressText", progressText);
		Grid.SetRow(progressText, 2);
		progressText.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
		progressText.Bind(ToolTip.TipProperty, new Binding("ProgressText"));
		progressText.Bind(Visual.IsVisibleProperty, new Binding("IsProcessing"));
		details.Children.Add(progressText);

		var error = new TextBlock
		{
			VerticalAlignment = VerticalAlignment.Center,
			FontSize = 11.5,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		Grid.SetRow(error, 2);
		error.Bind(TextBlock.TextProperty, new Binding("FailureText"));
		error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("DangerTextBrush"));
		error.Bind(ToolTip.TipProperty, new Binding("FailureText"));
		// An empty or null FailureText hides the error line, so it takes no space in the shared
		// row.
		error.Bind(Visual.IsVisibleProperty,
			new Binding("FailureText") { Converter = StringConverters.IsNotNullOrEmpty });
		details.Children.Add(error);

		var markerLine = new DockPanel { VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true };
		// The progress text, the error and this marker line all share row 2 and overlap there;
		// only the first two have visibility bindings.
		Grid.SetRow(markerLine, 2);
		details.Children.Add(markerLine);

		var markers = new JobMarkers { Margin = new Thickness(0, 0, 10, 0) };
		DockPanel.SetDock(markers, Dock.Left);
		markers.Bind(JobMarkers.JobProperty, new Binding("Job"));
		markers.Bind(JobMarkers.NotFilingSafeProperty, new Binding("NotFilingSafeText"));
		markers.Bind(JobMarkers.OversizeProperty, new Binding("OversizeText"));
		markers.Bind(JobMarkers.ExportsProperty, new Binding("ExportsText"));
		markers.Bind(JobMarkers.CanShrinkProperty, new Binding("CanShrinkToFit"));
		// The card's DataContext is the job item, so the command is looked up on the DataContext
		// of the enclosing HomeView.
		markers.Bind(JobMarkers.ShrinkCommandProperty, new Binding("DataContext.ShrinkToFitCommand")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(HomeView) }
		});
		// A card is too narrow for the markers' labels, so it shows their icons only.
		markers.Compact = true;
		markerLine.Children.Add(markers);

		// If the resource is missing or is not a data template, the cast gives null and the
		// control has no template.
		var watermark = new ContentControl { ContentTemplate = this.FindResource("WatermarkMarker") as IDataTemplate };
		// An empty binding passes the whole job item as content, so the template binds against the
		// same item as the card.
		watermark.Bind(ContentControl.ContentProperty, new Binding());
		markerLine.Children.Add(watermark);

		var progressArea = new Panel();
		Grid.SetRow(progressArea, 3);
		details.Children.Add(progressArea);

		var progress = new ProgressBar
		{
			Name = "JobProgress",
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 38, 0)
		};
		names.Register("JobProgress", progress);
		progress.Classes.Add("job");
		progress.Bind(RangeBase.ValueProperty, new Binding("ProgressPercent"));
		progress.Bind(Visual.IsVisibleProperty, new Binding("IsProcessing"));
		progressArea.Children.Add(progress);

		var actions = new ContentControl { ContentTemplate = this.FindResource("JobActions") as IDataTemplate };
		actions.Bind(ContentControl.ContentProperty, new Binding());
		progressArea.Children.Add(actions);

		return card;
	}
}
