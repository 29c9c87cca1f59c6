/*
 * Shows a window listing keyboard shortcuts in four groups, each row pairing a localized action
 * and scope label with gesture text. The constructor builds the list, subscribes to culture
 * changes so the list is rebuilt in the new language, and binds the window to itself. OnClosed
 * removes that subscription. Escape or the close button closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Core.Localization;
using Core.Platform;

namespace Core.Views;

public partial class KeyboardShortcutsDialog : Window
{
	/// <summary>
	/// Only a getter is registered, so bindings can read Groups but outside code cannot set it.
	/// </summary>
	public static readonly DirectProperty<KeyboardShortcutsDialog, IReadOnlyList<ShortcutGroup>> GroupsProperty =
		AvaloniaProperty.RegisterDirect<KeyboardShortcutsDialog, IReadOnlyList<ShortcutGroup>>(
			nameof(Groups),
			dialog => dialog.Groups);

	private readonly ILocalizationService _localizer = LocalizationService.Current;
	private IReadOnlyList<ShortcutGroup> _groups = Array.Empty<ShortcutGroup>();

	public KeyboardShortcutsDialog()
	{
		// Groups is filled before InitializeComponent, so the first binding pass already sees the
		// full list.
		RefreshGroups();
		_localizer.CultureChanged += OnCultureChanged;
		DataContext = this;
		InitializeComponent();
	}

	public IReadOnlyList<ShortcutGroup> Groups
	{
		get => _groups;
		private set => SetAndRaise(GroupsProperty, ref _groups, value);
	}

	protected override void OnClosed(EventArgs e)
	{
		// Without this, the shared localizer would keep the closed window reachable and keep
		// rebuilding its groups.
		_localizer.CultureChanged -= OnCultureChanged;
		base.OnClosed(e);
	}

	private void OnCultureChanged(object? sender, EventArgs e)
	{
		RefreshGroups();
	}

	private void RefreshGroups()
	{
		// The whole list is replaced rather than edited in place, so SetAndRaise fires a change
		// and the view redraws. Enum-driven rows appear in the enum's value order, and each label
		// key comes from the value's name, for example Shortcuts.Action.X for a value X.
		Groups =
		[
			new ShortcutGroup(
				_localizer.GetString("Shortcuts.Group.Home"),
				[
					Shortcut("Shortcuts.Action.FocusSearch", "Shortcuts.Scope.HomeScreen", AppKeyboardShortcuts.Current.CommandGestureText("F")),
					Shortcut("Shortcuts.Action.ClearSearch", "Shortcuts.Scope.SearchField", ShortcutText.Key("Escape")),
					.. Enum.GetValues<QueueAction>().Select(action =>
						Shortcut($"Shortcuts.Action.{action}", "Shortcuts.Scope.HomeScreen", QueueShortcuts.Gesture(action))),
					Shortcut("Shortcuts.Action.CardSizeWheel", "Shortcuts.Scope.HomeScreen", QueueShortcuts.WheelGesture),
					Shortcut("Shortcuts.Action.SelectByClick", "Shortcuts.Scope.HomeScreen", QueueShortcuts.ClickGesture),
				]),
			new ShortcutGroup(
				_localizer.GetString("Shortcuts.Group.Document"),
				[
					.. Enum.GetValues<DetailAction>().Select(action =>
						Shortcut($"Shortcuts.Action.{action}", "Shortcuts.Scope.DocumentPage", DetailShortcuts.Gesture(action))),
				]),
			new ShortcutGroup(
				_localizer.GetString("Shortcuts.Group.Dialogs"),
				[Shortcut("Shortcuts.Action.DismissDialog", "Shortcuts.Scope.DialogsAndAbout", ShortcutText.Key("Escape"))]),
			new ShortcutGroup(
				_localizer.GetString("Shortcuts.Group.Application"),
				[
					Shortcut("Shortcuts.Action.OpenKeyboardShortcuts", "Shortcuts.Scope.ApplicationMenu", AppKeyboardShortcuts.Current.KeyboardShortcutsGestureText),
					Shortcut("Shortcuts.Action.OpenPreferences", "Shortcuts.Scope.ApplicationMenu", AppKeyboardShortcuts.Current.PreferencesGestureText),
					Shortcut("Shortcuts.Action.Quit", "Shortcuts.Scope.ApplicationMenu", AppKeyboardShortcuts.Current.QuitGestureText),
				]),
		];
	}

	private ShortcutInfo Shortcut(string actionKey, string scopeKey, string gesture)
	{
		// Both keys are looked up again on each call, while the gesture text is used as given.
		return new ShortcutInfo(_localizer.GetString(actionKey), _localizer.GetString(scopeKey), gesture);
	}

	private void Close_Click(object? sender, RoutedEventArgs e)
	{
		Close();
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			Close();
			// Handled is set before base.OnKeyDown runs, so handlers further along can tell the
			// key was already used.
			e.Handled = true;
		}

		base.OnKeyDown(e);
	}
}
