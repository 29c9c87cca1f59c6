/*
 * Wraps a window's existing content in a DockPanel with a menu docked at the top, built from the
 * window's DataContext command source. It also adds the menu's key bindings and a tunneling key
 * handler for the keyboard shortcuts command. When the culture changes, it rebuilds the menu on
 * the UI thread and swaps it in. A shared disposable set removes these subscriptions when the
 * window closes.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Core.Localization;
using Core.Platform;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using Splat;

namespace Platform.Desktop;

/// <summary>Hosts the window menu as an Avalonia <see cref="Menu"/> docked above window content.</summary>
internal static class InWindowMenuHelper
{
	public static void AttachInWindowMenu(Window window)
	{
		// DataContext is read once here, so a later DataContext change does not rebuild the menu.
		var commands = (window.DataContext as IMenuCommandSource) ?? NullMenuCommandSource.Instance;
		Menu menu = CreateMenu(window, commands);
		Control? content = window.Content as Control;

		// Collects the unsubscribe actions so that a single Dispose on window close removes them
		// together.
		MultipleDisposable lifetime = new();

		var keyBindings = MenuDefinition.BuildKeyBindings(window, commands);
		foreach (KeyBinding binding in keyBindings)
			window.KeyBindings.Add(binding);

		AttachLayoutAwareKeyBindings(window, commands);

		DockPanel panel = new() { LastChildFill = true };
		DockPanel.SetDock(menu, Dock.Top);
		panel.Children.Add(menu);
		if (content is not null)
		{
			// The content is detached from the window first because a control cannot join the
			// panel while the window still holds it.
			window.Content = null;
			panel.Children.Add(content);
		}

		window.Content = panel;

		var localizer = Locator.Current.GetService<ILocalizationService>();
		if (localizer is not null)
		{
			void OnCultureChanged(object? _, EventArgs __)
			{
				Dispatcher.UIThread.Post(() =>
				{
					// Posted work can run after the window has closed, so it stops here once the
					// lifetime is disposed.
					if (lifetime.IsDisposed) return;
					var newMenu = CreateMenu(window, commands);
					DockPanel.SetDock(newMenu, Dock.Top);
					// The menu was added first, so it is always child 0 and the content at index 1
					// is left in place.
					panel.Children.RemoveAt(0);
					panel.Children.Insert(0, newMenu);
				});
			}

			localizer.CultureChanged += OnCultureChanged;
			lifetime.Add(Scope.Create(() => localizer.CultureChanged -= OnCultureChanged));
		}

		// Disposing the lifetime also removes this Closed handler itself.
		void OnClosed(object? _, EventArgs __) => lifetime.Dispose();
		window.Closed += OnClosed;
		lifetime.Add(Scope.Create(() => window.Closed -= OnClosed));
	}

	private static Menu CreateMenu(Window window, IMenuCommandSource commands)
	{
		Menu menu = MenuDefinition.BuildAvaloniaMenu(window, commands);
		// Binding the background to the WindowBackground resource lets the menu follow theme
		// changes, and a value that is not a brush becomes null.
		menu.Bind(
			TemplatedControl.BackgroundProperty,
			menu.GetResourceObservable("WindowBackground")
				.Select(v => v as IBrush),
			BindingPriority.LocalValue);
		return menu;
	}

	/// <summary>
	/// Bind keyboard shortcuts with <see cref="AppKeyboardShortcuts"/> so active keyboard layout changes still dispatch.
	/// </summary>
	private static void AttachLayoutAwareKeyBindings(
		Window window,
		IMenuCommandSource commands)
	{
		var shortcuts = commands.KeyboardShortcutsCommand;
		if (shortcuts is null)
			return;

		// Tunnel routing runs this before child controls see the key, and marking the event
		// handled stops them from acting on the shortcut.
		window.AddHandler(InputElement.KeyDownEvent, (_, e) =>
		{
			if (!AppKeyboardShortcuts.Current.MatchesKeyboardShortcutsGesture(
					e.Key,
					e.KeyModifiers,
					e.KeySymbol) ||
				!shortcuts.CanExecute(null))
			{
				return;
			}

			shortcuts.Execute(null);
			e.Handled = true;
		}, RoutingStrategies.Tunnel, handledEventsToo: false);
	}
}
