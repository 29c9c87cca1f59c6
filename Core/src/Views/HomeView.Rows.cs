using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;

namespace Core.Views;

public partial class HomeView : ContentPage
{
    /// <summary>Marks a key press as handled when it is the space bar, so
    /// the control it is attached to never reacts to it.</summary>
    private static readonly EventHandler<KeyEventArgs> SwallowSpaceKey =
        (_, e) => e.Handled |= e.Key == Key.Space;

    /// <summary>True for the list entry or styled container that hosts a
    /// job card.</summary>
    private static readonly Func<Control, bool> IsJobCardContainer =
        c => c is ListBoxItem || c.Classes.Contains("jobCard");

    /// <summary>Rows whose bottom edge lies below <paramref name="offset"/>.</summary>
    private static IEnumerable<Control> RowsEndingBelow(IEnumerable<Control> rows, double offset)
        => rows.Where(row => row.Bounds.Bottom > offset);
}
