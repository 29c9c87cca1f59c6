/*
 * Code-behind for a job-state marker control that registers seven Avalonia styled properties and
 * exposes each through a CLR property. Each wrapper only forwards to GetValue or SetValue, so a
 * value set from code, markup, a binding or a style all land in the same property store. The
 * constructor loads the paired markup.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Core.Queue;

namespace Core.Controls;

/// <summary>
/// Icon chips that show the state of a <see cref="Job"/>. Each chip is
/// hidden when its bound value is null, and the whole control hides when
/// no chip applies. In <see cref="Compact"/> mode only the icons are shown.
/// </summary>
public partial class JobMarkers : UserControl
{
    /// <summary>
    /// Registered with this control as owner and the CLR name, so markup and bindings can find it
    /// as "Job". No default is passed, so it starts null.
    /// </summary>
    public static readonly StyledProperty<Job?> JobProperty =
        AvaloniaProperty.Register<JobMarkers, Job?>(nameof(Job));

    /// <summary>
    /// Compact starts false because no default value is given.
    /// </summary>
    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<JobMarkers, bool>(nameof(Compact));

    public static readonly StyledProperty<string?> NotFilingSafeProperty =
        AvaloniaProperty.Register<JobMarkers, string?>(nameof(NotFilingSafe));

    public static readonly StyledProperty<string?> OversizeProperty =
        AvaloniaProperty.Register<JobMarkers, string?>(nameof(Oversize));

    /// <summary>
    /// CanShrink also starts false.
    /// </summary>
    public static readonly StyledProperty<bool> CanShrinkProperty =
        AvaloniaProperty.Register<JobMarkers, bool>(nameof(CanShrink));

    /// <summary>
    /// ShrinkCommand starts null.
    /// </summary>
    public static readonly StyledProperty<ICommand?> ShrinkCommandProperty =
        AvaloniaProperty.Register<JobMarkers, ICommand?>(nameof(ShrinkCommand));

    public static readonly StyledProperty<string?> ExportsProperty =
        AvaloniaProperty.Register<JobMarkers, string?>(nameof(Exports));

    public JobMarkers()
    {
        // Loads the paired .axaml markup and builds the control's visual children.
        InitializeComponent();
    }

    public Job? Job
    {
        // Returns the current value from Avalonia's property store, whichever source set it.
        get => this.GetValue(JobProperty);
        set => this.SetValue(JobProperty, value);
    }

    public bool Compact
    {
        get => this.GetValue(CompactProperty);
        set => this.SetValue(CompactProperty, value);
    }

    public string? NotFilingSafe
    {
        get => this.GetValue(NotFilingSafeProperty);
        set => this.SetValue(NotFilingSafeProperty, value);
    }

    public string? Oversize
    {
        get => this.GetValue(OversizeProperty);
        set => this.SetValue(OversizeProperty, value);
    }

    public bool CanShrink
    {
        get => this.GetValue(CanShrinkProperty);
        set => this.SetValue(CanShrinkProperty, value);
    }

    public ICommand? ShrinkCommand
    {
        get => this.GetValue(ShrinkCommandProperty);
        set => this.SetValue(ShrinkCommandProperty, value);
    }

    public string? Exports
    {
        get => this.GetValue(ExportsProperty);
        set => this.SetValue(ExportsProperty, value);
    }
}
