/*
 * Builds the app's accelerator gestures and their display text from one command modifier, with
 * quitting optionally mapped to Alt+F4 instead. Each property builds a new gesture from the
 * constructor's two values. Current is a settable shared instance that starts as Control without
 * Alt+F4.
 */
using System;
using Avalonia.Input;

namespace Core.Platform;

/// <summary>
/// The app's command accelerators. macOS uses the platform's native command modifier;
/// every other desktop target currently uses Control.
/// </summary>
public sealed class AppKeyboardShortcuts(KeyModifiers commandModifier, bool quitsWithAltF4)
{
    public static AppKeyboardShortcuts Current { get; set; } = new(KeyModifiers.Control, quitsWithAltF4: false);

    public KeyModifiers CommandModifier => commandModifier;
    public KeyGesture OpenFilesGesture => CommandGesture(Key.O);
    public string OpenFilesGestureText => CommandGestureText("O");
    public KeyGesture ScanGesture => new(Key.S, commandModifier | KeyModifiers.Shift);
    public string ScanGestureText => CommandGestureText("Shift+S");
    public KeyGesture PreferencesGesture => CommandGesture(Key.OemComma);
    public string PreferencesGestureText => CommandGestureText(",");
    /// <summary>
    /// The quit gesture and QuitGestureText both follow quitsWithAltF4, so the shown text always
    /// names the gesture that is bound.
    /// </summary>
    public KeyGesture QuitGesture => quitsWithAltF4
        ? new KeyGesture(Key.F4, KeyModifiers.Alt)
        : CommandGesture(Key.Q);
    public string QuitGestureText => quitsWithAltF4 ? "Alt+F4" : CommandGestureText("Q");
    public KeyGesture KeyboardShortcutsGesture => CommandGesture(Key.OemQuestion);
    public string KeyboardShortcutsGestureText => CommandGestureText("/");

    /// <summary>
    /// Matches the standard platform gesture plus Shift when the key itself is
    /// Shift+Slash or "?" - the same key on US keyboards.
    /// </summary>
    public bool MatchesKeyboardShortcutsGesture(Key key, KeyModifiers keyModifiers, string? keySymbol)
    {
        var gesture = KeyboardShortcutsGesture;
        if (key == gesture.Key && keyModifiers == gesture.KeyModifiers)
        {
            return true;
        }

        // Fallback for layouts that report the key by its symbol: the command modifier must be
        // held, Shift may be, and no other modifier is allowed. With Control, Ctrl+Shift on "?"
        // matches, but Ctrl+Alt on "/" fails the second test.
        if (!IsKeyboardShortcutsSymbol(keySymbol))
        {
            return false;
        }

        var expected = commandModifier | KeyModifiers.Shift;
        return (keyModifiers & commandModifier) == commandModifier
               && (keyModifiers & ~expected) == KeyModifiers.None;
    }

    public KeyGesture CommandGesture(Key key) => new(key, commandModifier);
    /// <summary>
    /// Any modifier other than Meta, including a combination, is shown as "Ctrl".
    /// </summary>
    public string CommandGestureText(string key)
        => $"{(commandModifier == KeyModifiers.Meta ? "Cmd" : "Ctrl")}+{key}";

    private static bool IsKeyboardShortcutsSymbol(string? keySymbol)
        => string.Equals(keySymbol, "/", StringComparison.Ordinal)
           || string.Equals(keySymbol, "?", StringComparison.Ordinal);
}
