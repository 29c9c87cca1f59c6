using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using ReactiveUI;
using Core.Services;
using Core.ViewModels;

namespace Core.Views;

public partial class HomeView : ContentPage
{
    /// <summary>
    /// A clickable action button used in the queue row action stack, styled
    /// by the `.rowAction` class.
    /// </summary>
    public static Button CreateRowActionButton() => new()
    {
        Classes = { "rowAction" },
    };

    /// <summary>
    /// Builds the queue row's action stack: cancel, retry, reveal output and remove.
    /// </summary>
    private static StackPanel BuildQueueRowActions(INameScope nameScope)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        // The order of these calls is the left-to-right order of the buttons in the row.
        panel.Children.Add(CreateQueueRowAction(nameScope, "CancelButton", "CancelCommand", "CanCancel", "Loc.Queue.Job.Cancel", "\uF00D"));
        panel.Children.Add(CreateQueueRowAction(nameScope, "RetryButton", "RetryCommand", "CanRetry", "Loc.Queue.Job.Retry", "\uF01E"));
        panel.Children.Add(CreateQueueRowAction(nameScope, "RevealOutputButton", "RevealOutputCommand", "CanReveal", "Loc.Queue.Job.RevealOutput", "\uF07C"));
        panel.Children.Add(CreateQueueRowAction(nameScope, "RemoveButton", "RemoveCommand", "CanRemove", "Loc.Queue.Job.Remove", "\uF1F8"));

        return panel;
    }

    /// <summary>
    /// One icon button of the queue row: its command comes from the page's view model,
    /// its parameter and visibility from the row's job.
    /// </summary>
    private static Button CreateQueueRowAction(
        INameScope nameScope,
        string name,
        string commandName,
        string visibilityProperty,
        string labelKey,
        string glyph)
    {
        var button = CreateRowActionButton();
        button.Name = name;
        // The name is registered in the row template's scope so it can be looked up by name within
        // that row.
        nameScope.Register(name, button);

        // The command lives on the page's view model, not on the job, so the binding climbs out of
        // the row's data context to the enclosing HomeView and reads its DataContext.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(HomeView) },
        });
        // An empty binding passes the row's own JobViewModel as the parameter, which tells the
        // shared page command which job to act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // Each button is hidden unless the job's flag for that action is true, so a row shows only
        // the actions that apply to its job.
        button.Bind(Visual.IsVisibleProperty, new Binding(visibilityProperty));
        button.Bind(ToolTip.TipProperty, button.GetResourceObservable(labelKey));
        // Icon-only buttons have no readable text, so the same localized resource feeds both the
        // tooltip and the accessible name, and both follow resource changes.
        button.Bind(AutomationProperties.NameProperty, button.GetResourceObservable(labelKey));

        var icon = new TextBlock
        {
            Text = glyph,
            FontSize = 13,
        };
        icon.Classes.Add("icon");
        button.Content = icon;

        return button;
    }

    /// <summary>
    /// The template that renders a queued job.
    /// </summary>
    private static IDataTemplate CreateJobTemplate() =>
        new FuncDataTemplate<JobViewModel>((_, nameScope) => BuildJobRow(nameScope));
}
