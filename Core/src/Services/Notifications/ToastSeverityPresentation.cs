using Avalonia.Controls.Notifications;

namespace Core.Services.Notifications;

/// <summary>
/// Maps <see cref="ToastSeverity"/> to an Avalonia <see cref="NotificationType"/> + the
/// resource key, glyph and brush key used to present it.
/// </summary>
internal sealed record ToastSeverityPresentation(
    NotificationType NotificationType,
    string ResourceKey,
    string Glyph,
    string BrushKey,
    bool IsAssertiveByDefault)
{
    /// <summary>Severity → presentation table.</summary>
    public static ToastSeverityPresentation For(ToastSeverity severity) => severity switch
    {
        // Paired non-color glyphs survive grayscale / color-blind / high-contrast modes
        // (WCAG 1.4.1): a check circle for success, a triangle for warning, an exclamation circle for error.
        ToastSeverity.Success => new(NotificationType.Success, "Toast.Severity.Success", "\uF058", "SuccessBrush", IsAssertiveByDefault: false),
        ToastSeverity.Warning => new(NotificationType.Warning, "Toast.Severity.Warning", "\uF071", "WarningBrush", IsAssertiveByDefault: false),
        ToastSeverity.Error => new(NotificationType.Error, "Toast.Severity.Error", "\uF06A", "DangerBrush", IsAssertiveByDefault: true),
        _ => new(NotificationType.Information, "Toast.Severity.Information", "\uF05A", "AccentBrush", IsAssertiveByDefault: false)
    };
}
