using Avalonia.Input;
using Avalonia.Platform.Storage;
using Core.Localization;
using Core.Platform;
using System;
using System.Threading.Tasks;

namespace Core.Views;

// Localized text for keyboard shortcuts: a key's display name and a tooltip
// that pairs a command's text with its gesture
internal static class ShortcutText
{
    public static string Key(string name)
        => LocalizationService.Current.GetString("Shortcuts.Key." + name);

    public static string Tip(string text, string gesture)
        => LocalizationService.Current.Format("Shortcuts.Tip", new object[] { text, gesture });
}

internal static class StorageProviderExtensions
{
    // The storage provider's folder picker returns IStorageFolder items;
    // the plain string path most callers want is the item's local path,
    // null when the item isn't backed by a local folder
    public static async Task<string?> PickFolderAsync(this IStorageProvider storage, string title)
    {
        var result = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title });
        // A cancelled picker yields an empty list, which also gives null; only the first folder is
        // used.
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }
}

// The zoom keyboard shortcuts — zoom in/out, reset to 100 % — in one place,
// so adding or changing a shortcut updates every view at once instead of one
// copy per view.
public enum ZoomKey { In, Out, Reset }

internal static class ZoomShortcuts
{
    // The zoom shortcut the key event carries, or null when the event isn't
    // one: command + =/+ ("=" is the unshifted key with "+" above it, or the
    // keypad's +), command + - (main or keypad) and command + 0 (main or
    // keypad) to reset to 100 %. Command + Shift + = (typing "+") also zooms in.
    public static ZoomKey? Match(KeyEventArgs e)
    {
        var shortcuts = AppKeyboardShortcuts.Current;
        var command = shortcuts.CommandModifier;
        // Exact equality, so any extra modifier such as Alt means the event isn't a zoom shortcut.
        if (e.KeyModifiers == command)
            return e.Key switch
            {
                Key.OemPlus or Key.Add => ZoomKey.In,
                Key.OemMinus or Key.Subtract => ZoomKey.Out,
                Key.D0 or Key.NumPad0 => ZoomKey.Reset,
                _ => null
            };

        // Shift changes the modifiers, so the exact-match switch above misses it; only OemPlus is
        // accepted here, so Shift with minus or zero matches nothing.
        return e.KeyModifiers == (command | KeyModifiers.Shift) &&
               e.Key == Key.OemPlus
            ? ZoomKey.In
            : null;
    }

    // The value the matched zoom key resolves to in a consumer's own enum, in
    // ZoomKey's order
    public static T? Match<T>(KeyEventArgs e, T[] actions) where T : struct
        => Match(e) is { } key ? actions[(int)key] : null;

    // The display text of the zoom shortcut an action resolves to on the
    // current platform, null when the action isn't one of the zoom actions
    public static string? Gesture<T>(T action, T[] actions) where T : struct
        => Array.IndexOf(actions, action) is var at and >= 0 ? Gesture((ZoomKey)at) : null;

    public static string Gesture(ZoomKey key)
    {
        var shortcuts = AppKeyboardShortcuts.Current;
        // The key text is passed unlocalized; the platform's command text wraps it, so every view
        // shows the same gesture.
        return shortcuts.CommandGestureText(key switch
        {
            ZoomKey.In => "+",
            ZoomKey.Out => "-",
            ZoomKey.Reset => "0",
            _ => throw new ArgumentOutOfRangeException(nameof(key), key, null),
        });
    }

    // A trackpad reports very small scroll deltas. This accumulates
    // fractional notches (`rest`) and resets whenever direction flips so every
    // gesture starts from zero. Returns the whole-notch count to act on now
    // (positive = zoom in, negative = zoom out, 0 = not yet) and leaves the
    // remainder in `rest`.
    public static int WheelNotches(ref double rest, double delta)
    {
        // A sign flip (rest -0.6, delta +0.2) replaces rest with delta instead of cancelling, so
        // the new gesture starts fresh; zero rest or zero delta never counts as a flip.
        rest = Math.Sign(rest) == -Math.Sign(delta) ? delta : rest + delta;
        // Truncation rounds toward zero, so -1.7 gives -1 notch and leaves -0.7; small trackpad
        // deltas such as 0.3 + 0.4 + 0.5 yield one notch only on the third event.
        var notches = (int)Math.Truncate(rest);
        rest -= notches;
        return notches;
    }
}
