/*
 * Builds parts of the wizard dialog's visuals in code. Tint brushes take a theme color resource
 * and show it at reduced opacity. A control template draws a selectable option card whose content
 * sits under a small round check badge that starts hidden. An items panel lays those cards out in
 * four equal columns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Core.Converters;

namespace Core.Views;

public partial class AiOnboardingWizardDialog : Window
{
    private static EnumEqualsConverter CreateEnumEqualsConverter()
    {
        // Each call returns a new converter instance rather than a shared one.
        return new EnumEqualsConverter();
    }

    private SolidColorBrush CreateAccentTintBrush()
    {
        // Opacity is kept apart from the color, so 0.14 draws the accent at 14 percent strength
        // while its own alpha is left as it is.
        return CreateTintBrush("SystemAccentColor", 0.14);
    }

    private SolidColorBrush CreateSuccessTintBrush()
    {
        return CreateTintBrush("SuccessColor", 0.12);
    }

    private SolidColorBrush CreateWarningTintBrush()
    {
        return CreateTintBrush("WarningColor", 0.12);
    }

    private SolidColorBrush CreateTintBrush(string colorKey, double opacity)
    {
        var brush = new SolidColorBrush();
        // Binding to the resource observable, rather than reading the resource once, lets the
        // brush update when the resource changes, for example on a theme switch.
        brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
        // Brush opacity multiplies with the color's alpha, so an already translucent resource ends
        // up fainter still.
        brush.Opacity = opacity;
        return brush;
    }

    /// <summary>
    /// Template for a selectable option card with a check badge in its top right corner.
    /// </summary>
    private static FuncControlTemplate CreatePathOptionTemplate()
    {
        return new FuncControlTemplate((parent, scope) =>
        {
            var root = new Border();
            // Template bindings pass the card's own Background, border and corner settings through
            // to the root border.
            root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            root.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            root.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            root.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

            // A single-cell grid stacks the presenter and the badge on top of each other, and the
            // badge is drawn last so it sits above the content.
            var grid = new Grid();
            root.Child = grid;

            var presenter = new ContentPresenter();
            grid.Children.Add(presenter);
            presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

            var badge = new Border { Name = "PathSelectedBadge" };
            grid.Children.Add(badge);
            // Registering the badge in the template name scope makes it findable by name from the
            // templated card.
            scope.Register("PathSelectedBadge", badge);
            // Template priority sits below local values, so a value set directly on the badge
            // replaces these defaults.
            badge.SetValue(Layoutable.WidthProperty, 18d, BindingPriority.Template);
            badge.SetValue(Layoutable.HeightProperty, 18d, BindingPriority.Template);
            badge.SetValue(Layoutable.MarginProperty, new Thickness(0d, 11d, 11d, 0d), BindingPriority.Template);
            badge.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
            badge.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
            // A radius of 9 is half the 18 pixel size, which makes the badge a circle.
            badge.SetValue(Border.CornerRadiusProperty, new CornerRadius(9d, 9d, 9d, 9d), BindingPriority.Template);
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("AccentBrush"), BindingPriority.Template);
            badge.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);

            var check = new Avalonia.Controls.Shapes.Path();
            badge.Child = check;
            check.SetValue(Layoutable.WidthProperty, 9d, BindingPriority.Template);
            check.SetValue(Layoutable.HeightProperty, 8d, BindingPriority.Template);
            // The check geometry spans 7 by 6 units and is scaled uniformly by min(9/7, 8/6),
            // about 1.29, to fit the 9 by 8 box.
            check.SetValue(Shape.StretchProperty, Stretch.Uniform, BindingPriority.Template);
            check.Bind(Shape.StrokeProperty, check.GetResourceObservable("OnPrimaryBrush"), BindingPriority.Template);
            check.SetValue(Shape.StrokeThicknessProperty, 1.8d, BindingPriority.Template);
            check.SetValue(Shape.StrokeLineCapProperty, PenLineCap.Round, BindingPriority.Template);
            check.SetValue(Shape.StrokeJoinProperty, PenLineJoin.Round, BindingPriority.Template);
            check.SetValue(Avalonia.Controls.Shapes.Path.DataProperty, Geometry.Parse("M1,4.5 L3.5,7 L8,1"), BindingPriority.Template);

            return root;
        });
    }

    private static FuncTemplate<Panel?> CreatePathOptionsPanel()
    {
        return new FuncTemplate<Panel?>(() =>
        {
            var panel = new UniformGrid();
            // With only Columns fixed, rows grow as needed, so six options fill two rows.
            panel.SetValue(UniformGrid.ColumnsProperty, 4, BindingPriority.Template);
            return panel;
        });
    }
}
