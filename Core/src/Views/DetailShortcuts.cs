using System;
using Avalonia.Controls;
using Avalonia.Input;
using Core.Platform;

namespace Core.Views;

/// Single source of truth for the Detail view's keyboard shortcuts: the key that triggers each
/// action and the gesture text shown for it.
internal static class DetailShortcuts
{
    /// Zoom commands, matched and described through the shared zoom shortcuts.
    private static readonly DetailAction[] Zoom =
    [
        DetailAction.ZoomIn,
        DetailAction.ZoomOut,
        DetailAction.FitWidth
    ];
    
    /// The action a key press maps to, or <c>null</c> when it isn't a shortcut.
    public static DetailAction? Match(KeyEventArgs e)
    {
        // Zoom keys are tried first, so they win over any Detail mapping that uses the same key
        // and modifiers.
        if (ZoomShortcuts.Match(e, Zoom) is { } zoom) return zoom;

        // Read on every press, so the platform's choice of command modifier is never cached.
        var command = AppKeyboardShortcuts.Current.CommandModifier;

        // Exact match on no modifiers: digits, T and R only fire bare, so typing them with Shift
        // or another modifier returns null here.
        if (e.KeyModifiers is KeyModifiers.None)
        {
            // A key with no arm gives null, so the press is left to other handlers.
            return e.Key switch
            {
                Key.Escape => DetailAction.Back,
                Key.D1 or Key.NumPad1 => DetailAction.ImageView,
                Key.D2 or Key.NumPad2 => DetailAction.TextView,
                Key.D3 or Key.NumPad3 => DetailAction.BothView,
                Key.T => DetailAction.ShowText,
                Key.R => DetailAction.PlainText,
                Key.F3 => DetailAction.FindNext,
                _ => null
            };
        }

        // Only Shift alone; Shift+F3 with any other modifier held is not a shortcut.
        if (e.KeyModifiers is KeyModifiers.Shift && e.Key is Key.F3)
            return DetailAction.FindPrevious;

        if (e.KeyModifiers == command)
        {
            return e.Key switch
            {
                Key.PageUp => DetailAction.PreviousPage,
                Key.PageDown => DetailAction.NextPage,
                Key.S => DetailAction.SaveAs,
                Key.C => DetailAction.CopyText,
                Key.Z => DetailAction.Undo,
                Key.Y => DetailAction.Redo,
                Key.F => DetailAction.Find,
                Key.H => DetailAction.Replace,
                Key.Enter => DetailAction.Check,
                _ => null
            };
        }

        // Matched by exact equality, so Shift with the command modifier never falls into the block
        // above; this is the only path to Redo by the command modifier plus Shift plus Z,
        // alongside the command modifier plus Y.
        if (e.KeyModifiers == (command | KeyModifiers.Shift))
        {
            return e.Key switch
            {
                Key.R => DetailAction.RevealOutput,
                Key.PageUp => DetailAction.MovePageUp,
                Key.PageDown => DetailAction.MovePageDown,
                Key.X => DetailAction.Cancel,
                Key.Z => DetailAction.Redo,
                _ => null
            };
        }

        return null;
    }
    
    /// The gesture a menu row or tooltip advertises for <paramref name="action"/>.
    public static string Gesture(DetailAction action)
    {
        // The command modifier's text comes from the current platform shortcuts, matching what
        // Match compares against.
        var shortcuts = AppKeyboardShortcuts.Current;

        // Zoom actions take their text from the shared zoom shortcuts. Every other action needs an
        // arm here or the call throws, so adding a DetailAction means adding its gesture text.
        return ZoomShortcuts.Gesture(action, Zoom) ?? action switch
        {
            DetailAction.Back => ShortcutText.Key("Escape"),
            DetailAction.PreviousPage => shortcuts.CommandGestureText(ShortcutText.Key("PageUp")),
            DetailAction.NextPage => shortcuts.CommandGestureText(ShortcutText.Key("PageDown")),
            DetailAction.MovePageUp => shortcuts.CommandGestureText("Shift+" + ShortcutText.Key("PageUp")),
            DetailAction.MovePageDown => shortcuts.CommandGestureText("Shift+" + ShortcutText.Key("PageDown")),
            DetailAction.ImageView => "1",
            DetailAction.TextView => "2",
            DetailAction.BothView => "3",
            DetailAction.ShowText => "T",
            DetailAction.PlainText => "R",
            DetailAction.SaveAs => shortcuts.CommandGestureText("S"),
            DetailAction.RevealOutput => shortcuts.CommandGestureText("Shift+R"),
            DetailAction.Cancel => shortcuts.CommandGestureText("Shift+X"),
            DetailAction.CopyText => shortcuts.CommandGestureText("C"),
            DetailAction.Undo => shortcuts.CommandGestureText("Z"),
            DetailAction.Redo => shortcuts.CommandGestureText("Y") + ", " + shortcuts.CommandGestureText("Shift+Z"),
            DetailAction.Find => shortcuts.CommandGestureText("F"),
            DetailAction.Replace => shortcuts.CommandGestureText("H"),
            DetailAction.FindNext => "F3",
            DetailAction.FindPrevious => "Shift+F3",
            DetailAction.CloseFind => ShortcutText.Key("Escape"),
            DetailAction.Check => shortcuts.CommandGestureText(ShortcutText.Key("Enter")),
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
        };
    }

    /// Whether the editor keeps its own handling of <paramref name="action"/>'s shortcut — Undo
    /// and Redo follow its state, so it keeps them only while there is something to
    /// reverse — rather than letting the Detail view handle it.
    public static bool KeptBy(TextBox field, DetailAction action) => action switch
    {
        _ when action is DetailAction.ImageView or DetailAction.TextView or DetailAction.BothView
            or DetailAction.ShowText or DetailAction.PlainText or DetailAction.CopyText => true,
        DetailAction.Undo => field.CanUndo,
        DetailAction.Redo => field.CanRedo,
        _ => false
    };
}
