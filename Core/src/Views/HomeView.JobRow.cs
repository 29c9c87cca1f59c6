/*
 * Builds in code the visual row that displays one job in a list, wrapped in a shared data template
 * that creates a fresh control tree for each item. The row is a four-column grid: a thumbnail
 * tile, the name with error, markers and progress, a status strip, and per-job actions. Every
 * piece binds by path to the item set as the row's DataContext. The one exception is the shrink
 * command, which is read from the hosting HomeView's DataContext. Several controls are registered
 * by name in the template's scope so they can be looked up on a built row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Core.Controls;
using Core.ViewModels;

namespace Core.Views;

public partial class HomeView : ContentPage
{
	/// <summary>
	/// The data argument is ignored; each call builds a new tree, and the bindings resolve later
	/// against whatever item becomes the row's DataContext.
	/// </summary>
	private static readonly FuncDataTemplate<object> JobRowTemplate = new((_, scope) => BuildJobRow(scope));

	/// <summary>
	/// Children of the tile panel stack in the order they are added, so the thumbnail draws over
	/// the placeholder and the badge draws over both.
	/// </summary>
	private static Control BuildJobRow(INameScope scope)
	{
		// Only the second column is star-sized, so the details column takes the leftover width;
		// that bounded width is what lets its text trim with an ellipsis.
		var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };

		// Thumbnail tile: placeholder icon, thumbnail and hot folder badge
		var tile = new Border
		{
			Width = 44,
			Height = 44,
			Margin = new Thickness(0, 0, 14, 0),
			CornerRadius = new CornerRadius(8),
			VerticalAlignment = VerticalAlignment.Center,
			ClipToBounds = true
		};
		Grid.SetColumn(tile, 0);
		// Reading the brush through a resource observable keeps the tile's background in step if
		// the resource changes after the row is built.
		tile.Bind(Border.BackgroundProperty, tile.GetResourceObservable("TileBackground"));
		row.Children.Add(tile);

		var tilePanel = new Panel();
		tile.Child = tilePanel;

		var placeholderIcon = new TextBlock { Text = "\uF15C", FontSize = 28, Opacity = 0.85 };
		placeholderIcon.Classes.Add("icon");
		placeholderIcon.Bind(TextBlock.ForegroundProperty, placeholderIcon.GetResourceObservable("AccentBrush"));
		tilePanel.Children.Add(placeholderIcon);

		var thumbnail = new ThumbnailImage { Name = "JobThumbnail", DecodeWidth = 96, Stretch = Stretch.Uniform };
		// Setting Name does not by itself add a code-built control to the template's name scope;
		// the explicit Register makes it findable by name on the built row.
		scope.Register("JobThumbnail", thumbnail);
		thumbnail.Bind(ThumbnailImage.FilePathProperty, new Binding("ThumbnailPath"));
		tilePanel.Children.Add(thumbnail);

		// This binding's source is the thumbnail control itself, not the item. The placeholder
		// shows while the thumbnail's Source is null, for example before an image is loaded, and
		// hides once one is set.
		placeholderIcon.Bind(Visual.IsVisibleProperty, new Binding("Source") { Source = thumbnail, Converter = ObjectConverters.IsNull });

		var hotFolderBadge = new Border { Margin = new Thickness(2) };
		hotFolderBadge.Classes.Add("hotFolderBadge");
		// The path goes through the Job property, so the badge follows Job.FromHotFolder.
		hotFolderBadge.Bind(Visual.IsVisibleProperty, new Binding("Job.FromHotFolder"));
		var badgeIcon = new TextBlock { Text = "\uF07B" };
		badgeIcon.Classes.Add("icon");
		hotFolderBadge.Child = badgeIcon;
		tilePanel.Children.Add(hotFolderBadge);

		// Name, error, markers and progress
		var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 3 };
		Grid.SetColumn(details, 1);
		row.Children.Add(details);

		var nameText = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis };
		nameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
		details.Children.Add(nameText);

		var errorText = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
		errorText.Bind(TextBlock.TextProperty, new Binding("FailureText"));
		errorText.Bind(TextBlock.ForegroundProperty, errorText.GetResourceObservable("DangerTextBrush"));
		// The error line is hidden when FailureText is null or empty, so a job without a failure
		// shows no blank line.
		errorText.Bind(Visual.IsVisibleProperty, new Binding("FailureText") { Converter = StringConverters.IsNotNullOrEmpty });
		details.Children.Add(errorText);

		// The markers are docked left; with the panel's default last-child fill, the watermark
		// marker takes the remaining width.
		var markersPanel = new DockPanel();
		markersPanel.Bind(Visual.IsVisibleProperty, new Binding("ShowsMarkers"));
		details.Children.Add(markersPanel);

		var markers = new JobMarkers { Margin = new Thickness(0, 0, 10, 0) };
		DockPanel.SetDock(markers, Dock.Left);
		markers.Bind(JobMarkers.JobProperty, new Binding("Job"));
		markers.Bind(JobMarkers.NotFilingSafeProperty, new Binding("NotFilingSafeText"));
		markers.Bind(JobMarkers.OversizeProperty, new Binding("OversizeText"));
		markers.Bind(JobMarkers.ExportsProperty, new Binding("ExportsText"));
		markers.Bind(JobMarkers.CanShrinkProperty, new Binding("CanShrinkToFit"));
		// The command is not on the row's item, so the binding climbs to the nearest HomeView
		// ancestor and reads ShrinkToFitCommand from that view's DataContext.
		markers.Bind(JobMarkers.ShrinkCommandProperty, new Binding("DataContext.ShrinkToFitCommand")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(HomeView) }
		});
		markersPanel.Children.Add(markers);

		var watermarkMarker = new ContentControl();
		// A path-less binding passes the whole row item as Content; the WatermarkMarker resource
		// template decides how it is shown.
		watermarkMarker.Bind(ContentControl.ContentProperty, new Binding());
		watermarkMarker.Bind(ContentControl.ContentTemplateProperty, watermarkMarker.GetResourceObservable("WatermarkMarker"));
		markersPanel.Children.Add(watermarkMarker);

		// The bar takes the star column and stretches, while the progress text keeps its natural
		// width beside it.
		var progressGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
		progressGrid.Bind(Visual.IsVisibleProperty, new Binding("IsProcessing"));
		details.Children.Add(progressGrid);

		var progressBar = new ProgressBar { Name = "JobProgress", VerticalAlignment = VerticalAlignment.Center };
		scope.Register("JobProgress", progressBar);
		progressBar.Classes.Add("job");
		progressBar.Bind(ProgressBar.ValueProperty, new Binding("ProgressPercent"));
		progressGrid.Children.Add(progressBar);

		var progressText = new TextBlock { Name = "JobProgressText", FontSize = 12, Opacity = 0.7 };
		scope.Register("JobProgressText", progressText);
		Grid.SetColumn(progressText, 1);
		progressText.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
		progressGrid.Children.Add(progressText);

		// State, check result and timing
		var statusPanel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Margin = new Thickness(14, 0, 0, 0),
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(statusPanel, 2);
		// The tooltip sits on the whole status panel, so hovering any part of the state, check or
		// pages text shows it.
		statusPanel.Bind(ToolTip.TipProperty, new Binding("StateAndPagesText"));
		row.Children.Add(statusPanel);

		var stateText = new TextBlock { Name = "JobState", FontSize = 12, Opacity = 0.7 };
		scope.Register("JobState", stateText);
		stateText.Bind(TextBlock.TextProperty, new Binding("StateOnlyText"));
		stateText.Bind(Visual.IsVisibleProperty, new Binding("ShowsState"));
		statusPanel.Children.Add(stateText);

		var checkPanel = new StackPanel { Name = "JobCheck", Orientation = Orientation.Horizontal, Spacing = 4 };
		scope.Register("JobCheck", checkPanel);
		checkPanel.Bind(Visual.IsVisibleProperty, new Binding("HasCheckWords"));
		statusPanel.Children.Add(checkPanel);

		var separator = new TextBlock { Text = "·", FontSize = 12, Opacity = 0.7, Margin = new Thickness(4, 0, 0, 0) };
		// The dot lives inside checkPanel and shares ShowsState with stateText. It appears only
		// when HasCheckWords and ShowsState are both true, that is, when state text precedes the
		// check words.
		separator.Bind(Visual.IsVisibleProperty, new Binding("ShowsState"));
		checkPanel.Children.Add(separator);

		var warningIcon = new TextBlock { Text = "\uF071", FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
		warningIcon.Classes.Add("icon");
		warningIcon.Bind(TextBlock.ForegroundProperty, warningIcon.GetResourceObservable("WarningBrush"));
		checkPanel.Children.Add(warningIcon);

		var checkText = new TextBlock { FontSize = 12 };
		checkText.Bind(TextBlock.TextProperty, new Binding("CheckText"));
		checkPanel.Children.Add(checkText);

		var timeText = new TextBlock { FontSize = 12, Opacity = 0.55 };
		timeText.Bind(TextBlock.TextProperty, new Binding("CardPagesText"));
		// There is no visibility binding here, so this text always takes part in the status
		// layout.
		statusPanel.Children.Add(timeText);

		// Per-job actions
		var actions = new ContentControl { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(actions, 3);
		// As with the watermark marker, the whole item becomes Content and the JobActions resource
		// template supplies the buttons.
		actions.Bind(ContentControl.ContentProperty, new Binding());
		actions.Bind(ContentControl.ContentTemplateProperty, actions.GetResourceObservable("JobActions"));
		row.Children.Add(actions);

		return row;
	}
}
