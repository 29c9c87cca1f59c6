using System;
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Core.Localization;
using Core.Platform;

namespace Platform.Desktop;

/// <summary>
/// Menu tree node metadata (headers are localization keys).
/// </summary>
internal sealed record MenuNode(
	string HeaderKey,
	Func<IMenuCommandSource, ICommand>? Command = null,
	Func<Window, ICommand?>? ViewCommand = null,
	object? CommandParameter = null,
	KeyGesture? AcceleratorGesture = null,
	IReadOnlyList<MenuNode>? Children = null,
	bool IsSeparator = false,
	Func<IMenuCommandSource, bool>? IsVisible = null)
{
	/// <summary>Localized header text; translated on display.</summary>
	public string Header => IsSeparator
		? "-"
		: LocalizationService.Current.GetString(HeaderKey);
}
