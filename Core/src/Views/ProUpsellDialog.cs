/*
 * Builds the upgrade prompt entirely in code. The private constructor sets up the window, takes
 * benefit rows for Personal and Business from ProUpsellCatalog, and stacks a heading, a message,
 * one section per tier and a row of buttons. The optional feature drives three things: which
 * catalog rows come back marked as current, whether Buy Personal is offered, and which buy button
 * carries the "primary" class. Each button, and Escape, closes the window with its ProUpsellAction
 * as the result.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Core.Controls;
using Core.Localization;
using Core.Services.Licensing;

namespace Core.Views;

/// <summary>
/// The upgrade prompt: what Personal and Business add over Free, with the tool the user hit the wall
/// on marked, and the ways on. It closes with the <see cref="ProUpsellAction"/> chosen; closing it any
/// other way is <see cref="ProUpsellAction.Cancel"/>.
/// </summary>
public sealed class ProUpsellDialog : Window
{
    /// <summary>The prompt for the Upgrade button, tied to no tool.</summary>
    public ProUpsellDialog()
        : this(null, LocalizationService.Current)
    {
    }

    /// <summary>The prompt for a gated tool.</summary>
    public ProUpsellDialog(GatedFeature feature, ILocalizationService localizer)
        : this((GatedFeature?)feature, localizer)
    {
    }

    /// <summary>
    /// Both public constructors end here. A null feature is the plain Upgrade prompt: the catalog
    /// is given no tool to mark, and personalUnlocks is true, so Buy Personal is shown.
    /// </summary>
    private ProUpsellDialog(GatedFeature? feature, ILocalizationService localizer)
    {
        Feature = feature;
        Title = localizer.GetString("Pro.Upsell.Title");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Bound rather than read once, so a change of the "Loc.FlowDirection" resource, such as a
        // switch to a right-to-left language, mirrors the layout while the prompt is open.
        this.Bind(FlowDirectionProperty, this.GetResourceObservable("Loc.FlowDirection"));

        // Personal rows come first in the catalog, so Business adds the rows after them.
        var personal = ProUpsellCatalog.Benefits(LicenseTier.Personal, feature, localizer);
        // Example: if the Personal list has 4 rows and the Business list has 7, Skip(4) leaves the
        // last 3, so the Business section shows only what it adds.
        var business = ProUpsellCatalog.Benefits(LicenseTier.Business, feature, localizer).Skip(personal.Count).ToList();
        // A tool that only Business unlocks is not sold with Personal.
        bool personalUnlocks = feature is not { } gated || EntitlementRegistry.RequiredTier(gated) == LicenseTier.Personal;

        var content = new StackPanel { Margin = new Thickness(22), Spacing = 14 };
        content.Children.Add(new TextBlock
        {
            Text = localizer.GetString("Pro.Upsell.Heading"),
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(new TextBlock
        {
            Text = localizer.GetString("Pro.Upsell.Message"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
        });
        content.Children.Add(Section(localizer.GetString("License.Tier.Personal"), personal));
        content.Children.Add(Section(localizer.GetString("License.Tier.Business"), business));

        // A WrapPanel lets the buttons break onto a second right-aligned line when the localized
        // labels are too wide for the fixed 460 width.
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, ItemsAlignment = WrapPanelItemsAlignment.End, ItemSpacing = 8, LineSpacing = 8 };
        buttons.Children.Add(ActionButton(localizer.GetString("Pro.Upsell.EnterLicense"), ProUpsellAction.EnterLicense, null));
        if (personalUnlocks)
            buttons.Children.Add(ActionButton(localizer.GetString("Pro.Upsell.BuyPersonal"), ProUpsellAction.BuyPersonal, "primary"));
        // Exactly one buy button is primary: Personal when it is shown, otherwise Business, which
        // is then the only way to unlock the tool.
        buttons.Children.Add(ActionButton(localizer.GetString("Pro.Upsell.BuyBusiness"), ProUpsellAction.BuyBusiness, personalUnlocks ? null : "primary"));
        buttons.Children.Add(ActionButton(localizer.GetString("Common.Cancel"), ProUpsellAction.Cancel, null));
        content.Children.Add(buttons);

        var border = new Border { Child = content };
        // The background is looked up from the border's own resources, so it follows the theme
        // that is in effect.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("WindowBackground"));
        Content = border;
    }

    /// <summary>The tool the prompt was opened for, if any.</summary>
    public GatedFeature? Feature { get; }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The base handler runs first; the key is marked handled only after the window has been
        // asked to close.
        if (e.Key == Key.Escape)
        {
            Close(ProUpsellAction.Cancel);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Adds a tier pill followed by one row per benefit, with the glyph docked left and the text
    /// filling the rest of the row. An empty list leaves only the pill.
    /// </summary>
    private static Control Section(string tier, IReadOnlyList<ProUpsellBenefit> benefits)
    {
        var section = new StackPanel { Spacing = 6 };
        section.Children.Add(new TierPill { Text = tier, HorizontalAlignment = HorizontalAlignment.Left });
        foreach (var benefit in benefits)
        {
            var glyph = new TextBlock { Text = benefit.Glyph, FontSize = 13, Width = 22, VerticalAlignment = VerticalAlignment.Center };
            glyph.Classes.Add("icon");
            // The glyph is kept out of the accessibility tree, so a screen reader reads only the
            // benefit text.
            AutomationProperties.SetAccessibilityView(glyph, AccessibilityView.Raw);
            var text = new TextBlock
            {
                Text = benefit.Text,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = benefit.IsCurrent ? FontWeight.SemiBold : FontWeight.Normal,
            };
            // The "benefit" class, and "current" on the marked row, are hooks for styles defined
            // elsewhere.
            var row = new DockPanel { Classes = { "benefit" } };
            // The row of the tool the user hit the wall on stands out.
            if (benefit.IsCurrent)
            {
                row.Classes.Add("current");
                glyph.Bind(TextBlock.ForegroundProperty, glyph.GetResourceObservable("AccentBrush"));
            }

            DockPanel.SetDock(glyph, Dock.Left);
            row.Children.Add(glyph);
            row.Children.Add(text);
            section.Children.Add(row);
        }

        return section;
    }

    private Button ActionButton(string text, ProUpsellAction action, string? style)
    {
        // Tag carries the action, so the button's purpose can be read without the click handler.
        var button = new Button
        {
            Content = text,
            MinWidth = 84,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Tag = action,
        };
        if (style is not null)
            button.Classes.Add(style);
        // The action captured here becomes the dialog's result.
        button.Click += (_, _) => Close(action);
        return button;
    }
}
