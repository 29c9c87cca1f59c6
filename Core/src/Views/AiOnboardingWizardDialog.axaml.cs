/*
 * Builds the visual tree for a provider card in code: a three-row grid with an icon chip at the
 * top, a wrapped description in the middle and an optional custom-endpoint hint at the bottom.
 * Brand icons and a text glyph share one cell. Each one's visibility binds ProviderIcon through
 * the ProviderIconEquals converter, with that element's own icon value as the parameter.
 * Geometries and the converter are resolved with FindStaticResource, which tries the XAML parent
 * stack from the service provider and then the application. All text and visibility come from
 * bindings on the data context.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Core.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Core.Views;

public partial class AiOnboardingWizardDialog : Window
{
    private partial class ProviderCardTemplate
    {
        /// <summary>
        /// The serviceProvider is only passed on for resource lookups. The returned grid is the
        /// template's root.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            // The middle Star row gives the description all space left over after the Auto chip
            // and hint rows.
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1, GridUnitType.Star)),
                    new RowDefinition(GridLength.Auto)
                }
            };

            var glyphChip = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left
            };
            glyphChip.Classes.Add("providerGlyphChip");
            // Raw access keeps the purely decorative chip out of the control and content views
            // that assistive tools walk.
            AutomationProperties.SetAccessibilityView(glyphChip, AccessibilityView.Raw);
            root.Children.Add(glyphChip);

            var glyphGrid = new Grid();
            glyphChip.Child = glyphGrid;

            // All six paths and the glyph land in the same grid cell and overlap, so the
            // visibility bindings alone decide what appears.
            glyphGrid.Children.Add(CreateBrandIcon(serviceProvider, "OpenAiIconGeometry", AiProviderIcon.OpenAi));
            glyphGrid.Children.Add(CreateBrandIcon(serviceProvider, "GrokIconGeometry", AiProviderIcon.Grok));
            glyphGrid.Children.Add(CreateBrandIcon(serviceProvider, "AnthropicIconGeometry", AiProviderIcon.Anthropic));
            glyphGrid.Children.Add(CreateBrandIcon(serviceProvider, "OpenRouterIconGeometry", AiProviderIcon.OpenRouter));
            glyphGrid.Children.Add(CreateBrandIcon(serviceProvider, "MistralIconGeometry", AiProviderIcon.Mistral));
            glyphGrid.Children.Add(CreateBrandIcon(serviceProvider, "GroqIconGeometry", AiProviderIcon.Groq));

            var glyph = new TextBlock();
            glyph.Classes.Add("providerGlyph");
            glyphGrid.Children.Add(glyph);
            // The glyph covers the Fallback icon value, showing ProviderGlyph text where no brand
            // geometry is used.
            glyph.Bind(Visual.IsVisibleProperty, CreateIconVisibilityBinding(serviceProvider, AiProviderIcon.Fallback));
            glyph.Bind(TextBlock.TextProperty, new Binding("ProviderGlyph"));

            var description = new TextBlock
            {
                Margin = new Thickness(0, 10, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            root.Children.Add(description);
            Grid.SetRow(description, 1);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));

            var customEndpointHint = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.65
            };
            root.Children.Add(customEndpointHint);
            Grid.SetRow(customEndpointHint, 2);
            customEndpointHint.Bind(Visual.IsVisibleProperty, new Binding("ShowCustomEndpointHint"));
            // A resource observable rather than a one-time lookup, so the text follows the
            // resource if it is replaced.
            customEndpointHint.Bind(TextBlock.TextProperty, customEndpointHint.GetResourceObservable("Loc.AiOnboarding.Cloud.CustomEndpointHint"));

            return root;
        }

        private static Path CreateBrandIcon(IServiceProvider serviceProvider, string geometryKey, AiProviderIcon icon)
        {
            var path = new Path();
            path.Classes.Add("providerBrandIcon");
            // A missing key or a non-Geometry resource leaves Data null, and the path draws
            // nothing.
            path.Data = FindStaticResource(serviceProvider, geometryKey) as Geometry;
            path.Bind(Visual.IsVisibleProperty, CreateIconVisibilityBinding(serviceProvider, icon));
            return path;
        }

        private static Binding CreateIconVisibilityBinding(IServiceProvider serviceProvider, AiProviderIcon icon)
        {
            // These bindings differ only in ConverterParameter, which carries the icon value the
            // card is checked against.
            return new Binding("ProviderIcon")
            {
                Converter = FindStaticResource(serviceProvider, "ProviderIconEquals") as IValueConverter,
                ConverterParameter = icon
            };
        }

        private static object? FindStaticResource(IServiceProvider serviceProvider, string key)
        {
            // The stack is only available while XAML is loading. Parents are searched in the order
            // it yields them, and the first hit wins.
            if (serviceProvider.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) is IAvaloniaXamlIlParentStackProvider parentStack)
            {
                foreach (var parent in parentStack.Parents)
                {
                    // The null theme variant asks for the resource without naming a specific light
                    // or dark variant.
                    if (parent is IResourceNode node && node.TryGetResource(key, null, out var value))
                    {
                        return value;
                    }
                }
            }

            // With no current application or no match, null is returned.
            object? applicationValue = null;
            Application.Current?.TryGetResource(key, null, out applicationValue);
            return applicationValue;
        }
    }
}
