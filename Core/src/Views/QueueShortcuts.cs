/*
 * Maps queue key events to QueueAction values and turns those actions back into display text for
 * the shortcut tips and dialog. Match and Gesture both consult ZoomShortcuts first with the shared
 * Zoom list, then fall back to their own tables. Command-key shortcuts are read from
 * AppKeyboardShortcuts.Current on every call rather than stored, so each lookup uses the current
 * command key.
 */
using System;
using Avalonia.Input;
using Core.Platform;

namespace Core.Views;

/// <summary>
/// Shared queue keyboard shortcuts used by tips and the shortcuts dialog.
/// </summary>
internal static class QueueShortcuts
{
    /// <summary>
    /// The card-size actions handed to ZoomShortcuts by both Match and Gesture, where they are
    /// resolved before either method's own table is consulted.
    /// </summary>
    private static readonly QueueAction[] Zoom =
    [
        QueueAction.LargerCards,
        QueueAction.SmallerCards,
        QueueAction.DefaultCards
    ];

    /// <summary>
    /// Expression-bodied, so the gesture is rebuilt from the current command key plus K on every
    /// access.
    /// </summary>
    public static KeyGesture CombineGesture => AppKeyboardShortcuts.Current.CommandGesture(Key.K);

    public static QueueAction? Match(KeyEventArgs e)
    {
        QueueAction? zoom = ZoomShortcuts.Match(e, Zoom);
        if (zoom is not null) return zoom;

        // The command modifier is only known at run time, so it cannot appear in a constant tuple
        // pattern, and the command cases below use when guards instead.
        var cmd = AppKeyboardShortcuts.Current.CommandModifier;
        switch ((e.KeyModifiers, e.Key))
        {
            case (KeyModifiers.None, Key.F1): return QueueAction.ProcessFiles;
            case (KeyModifiers.None, Key.D1 or Key.NumPad1): return QueueAction.CardsView;
            case (KeyModifiers.None, Key.D2 or Key.NumPad2): return QueueAction.ListView;
            case (KeyModifiers.None, Key.Enter): return QueueAction.OpenJob;
            // With no modifiers the navigation keys move to a job, and with Shift alone they
            // extend the selection. Other modifier combinations on these keys are not matched by
            // either case.
            case (KeyModifiers.None, Key.Up or Key.Down or Key.PageUp or
                  Key.PageDown or Key.Home or Key.End or Key.Left or Key.Right):
                return QueueAction.MoveToJob;
            case (KeyModifiers.None, Key.Space): return QueueAction.ToggleSelection;
            case (KeyModifiers.None, Key.Escape): return QueueAction.ClearSelection;
            case (KeyModifiers.None, Key.Delete): return QueueAction.ClearSelected;
            case (KeyModifiers.Shift, Key.Up or Key.Down or Key.PageUp or
                  Key.PageDown or Key.Home or Key.End or Key.Left or Key.Right):
                return QueueAction.ExtendSelection;
            case var _ when e.KeyModifiers == cmd && e.Key == Key.Enter:
                return QueueAction.Check;
            case var _ when e.KeyModifiers == cmd && e.Key == Key.A:
                return QueueAction.SelectAll;
            case var _ when CombineGesture.Matches(e):
                return QueueAction.Combine;
            default:
                return null;
        }
    }

    /// <summary>
    /// Zoom actions get their text from ZoomShortcuts, and any other action without an arm here
    /// throws ArgumentOutOfRangeException. For example, ProcessFiles yields the platform's
    /// open-files text followed by ", F1".
    /// </summary>
    public static string Gesture(QueueAction action) =>
        ZoomShortcuts.Gesture(action, Zoom) ?? action switch
        {
            QueueAction.ProcessFiles => AppKeyboardShortcuts.Current.OpenFilesGestureText + ", F1",
            QueueAction.Scan => AppKeyboardShortcuts.Current.ScanGestureText,
            QueueAction.Check => AppKeyboardShortcuts.Current.CommandGestureText(ShortcutText.Key("Enter")),
            QueueAction.CardsView => "1",
            QueueAction.ListView => "2",
            QueueAction.OpenJob => ShortcutText.Key("Enter"),
            QueueAction.MoveToJob => string.Join(", ", ShortcutText.Key("Arrows"), ShortcutText.Key("Home"),
                ShortcutText.Key("End"), ShortcutText.Key("PageUp"), ShortcutText.Key("PageDown")),
            QueueAction.ToggleSelection => ShortcutText.Key("Space"),
            QueueAction.ExtendSelection => ShortcutText.Key("Shift") + "+" + ShortcutText.Key("Arrows"),
            QueueAction.SelectAll => AppKeyboardShortcuts.Current.CommandGestureText("A"),
            QueueAction.ClearSelection => ShortcutText.Key("Escape"),
            QueueAction.ClearSelected => ShortcutText.Key("Delete"),
            QueueAction.Combine => AppKeyboardShortcuts.Current.CommandGestureText("K"),
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
        };

    public static string WheelGesture =>
        AppKeyboardShortcuts.Current.CommandGestureText(ShortcutText.Key("Wheel"));

    /// <summary>
    /// Lists two alternatives separated by a comma: the command key with Click, then Shift+Click.
    /// </summary>
    public static string ClickGesture =>
        $"{AppKeyboardShortcuts.Current.CommandGestureText(ShortcutText.Key("Click"))}, " +
        $"{ShortcutText.Key("Shift")}+{ShortcutText.Key("Click")}";
}
