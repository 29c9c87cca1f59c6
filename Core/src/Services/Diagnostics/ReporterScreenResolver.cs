using Core.Views;

namespace Core.Services.Diagnostics;

/// <summary>
/// Translates the authenticated shell's active leaf view into the minimal
/// screen category allowed in diagnostics reports.
/// </summary>
internal static class ReporterScreenResolver
{
    /// <summary>
    /// Checks run in order and match subclasses, so a view deriving from more than one listed base
    /// gets the first match.
    /// </summary>
    public static ReporterScreen FromActiveViewType(Type activeViewType)
    {
        ArgumentNullException.ThrowIfNull(activeViewType);

        if (typeof(HomeView).IsAssignableFrom(activeViewType))
        {
            return ReporterScreen.Home;
        }

        if (typeof(DocumentDetailView).IsAssignableFrom(activeViewType))
        {
            return ReporterScreen.Detail;
        }

        if (typeof(CheckView).IsAssignableFrom(activeViewType))
        {
            return ReporterScreen.Check;
        }

        // Any other view type throws rather than falling back to a category, so new views must be
        // added here explicitly.
        throw new ArgumentException(
            $"Unsupported active view type: {activeViewType.Name}.",
            nameof(activeViewType));
    }
}
