/*
 * Maps IDialogService onto DialogWindow's confirm, info and error dialogs, each shown modally over
 * the window given at construction.
 */
using Avalonia.Controls;

namespace Core.Views;

public sealed class AvaloniaDialogService : IDialogService
{
	private Window owner;

	public AvaloniaDialogService(Window owner)
	{
		this.owner = owner;
	}

	public async Task<bool> ConfirmAsync(string title, string message)
	{
		return await DialogWindow.Confirm(title, message).ShowDialog<bool>(owner);
	}

	public async Task ShowInfoAsync(string title, string message)
	{
		// The boolean result is only awaited so the call returns after the dialog closes.
		await DialogWindow.Info(title, message).ShowDialog<bool>(owner);
	}

	public async Task ShowErrorAsync(string title, string message)
	{
		await DialogWindow.Error(title, message).ShowDialog<bool>(owner);
	}
}
