using System.Collections.Generic;

namespace Core.Views;

/// <summary>
/// A titled group of shortcuts in the keyboard shortcuts dialog.
/// </summary>
/// <param name="Title">The localized group title.</param>
/// <param name="Items">The group's shortcuts, in display order.</param>
public sealed record ShortcutGroup(string Title, IReadOnlyList<ShortcutInfo> Items);

/// <summary>
/// One shortcut: what it does, where it works and the keys that do it.
/// </summary>
/// <param name="Action">The localized name of the action.</param>
/// <param name="Scope">The localized name of where the shortcut works.</param>
/// <param name="Gesture">The gesture text, as shown.</param>
public sealed record ShortcutInfo(string Action, string Scope, string Gesture);
