/*
 * Builds, in code, the row templates for the onboarding wizard's two lists: detection checks and
 * models. Each row binds by path to properties on its data-context item, so a check item must
 * expose Label, IsWaiting, IsPending, IsHealthy and IsProblem, and a model item must expose
 * DisplayName, IsRecommended and IsExcludedFromSelection. Status and notes are all built up front
 * and only shown or hidden by boolean bindings. Colours and note text come from resource keys, not
 * literal values.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Core.Services.AI;
using Core.ViewModels;

namespace Core.Views;

public partial class AiOnboardingWizardDialog : Window
{
	// Row template for a single detection check: status glyph plus label.
	private static Control BuildCheckRow()
	{
		StackPanel row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8.0,
			Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
		};

		// All four glyphs are always added and each has its own visibility flag, so two true flags
		// show two glyphs side by side, and no true flag leaves only the label.
		row.Children.Add(CreateStatusIcon("○", "IsWaiting", null));
		row.Children.Add(CreateStatusIcon("…", "IsPending", null));
		row.Children.Add(CreateStatusIcon("✓", "IsHealthy", "SuccessBrush"));
		row.Children.Add(CreateStatusIcon("✕", "IsProblem", "DangerBrush"));

		TextBlock label = new TextBlock();
		label.Bind(TextBlock.TextProperty, new Binding("Label"));
		row.Children.Add(label);

		return row;
	}

	private static TextBlock CreateStatusIcon(string glyph, string visibilityPath, string? brushKey)
	{
		TextBlock icon = new TextBlock
		{
			Width = 16.0,
			Text = glyph
		};
		if (brushKey != null)
		{
			// A resource observable re-reads the brush whenever the resource changes, such as on a
			// theme switch, instead of taking it once; icons without a key keep the inherited
			// foreground.
			icon.Bind(TextBlock.ForegroundProperty, icon.GetResourceObservable(brushKey));
		}
		icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
		// The Raw view keeps the bare glyph out of the accessibility tree, so the label alone
		// describes the row.
		AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
		return icon;
	}

	// Row template for a model entry: name plus recommendation / exclusion notes.
	private static Control BuildModelRow()
	{
		Border row = new Border();
		row.Classes.Add("modelRow");

		StackPanel content = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8.0
		};
		row.Child = content;

		TextBlock name = new TextBlock
		{
			VerticalAlignment = VerticalAlignment.Center
		};
		name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
		content.Children.Add(name);

		// The two notes are bound independently, so a model flagged both recommended and excluded
		// shows both.
		content.Children.Add(CreateModelNote("recommended", "IsRecommended", "Loc.AiOnboarding.Model.Recommended"));
		content.Children.Add(CreateModelNote("excluded", "IsExcludedFromSelection", "Loc.AiOnboarding.Model.NotSuitedForChat"));

		return row;
	}

	private static TextBlock CreateModelNote(string noteClass, string visibilityPath, string textKey)
	{
		TextBlock note = new TextBlock();
		note.Classes.Add("modelRowNote");
		// modelRowNote gives all notes a shared style, and noteClass adds a per-note class for
		// styling.
		note.Classes.Add(noteClass);
		note.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
		note.Bind(TextBlock.TextProperty, note.GetResourceObservable(textKey));
		return note;
	}
}
