/*
 * Supplies a command source whose every command is null and whose theme mode is System, shared
 * through one static Instance.
 */
using Core.Platform;
using System.Windows.Input;

namespace Platform.Desktop;

/// <summary>
/// A menu-command source that offers no commands.
/// </summary>
internal sealed class NullMenuCommandSource : IMenuCommandSource
{
    public static readonly NullMenuCommandSource Instance = new();

    /// <summary>
    /// Null commands make the menu builders create items with no command, skip their key bindings
    /// and hide the check-for-updates item.
    /// </summary>
    public ICommand? OpenFilesCommand => null;
    public ICommand? ScanCommand => null;
    public ICommand? QuitCommand => null;
    public ICommand? PreferencesCommand => null;
    public ICommand? KeyboardShortcutsCommand => null;
    public ICommand? ReportProblemCommand => null;
    public ICommand? SendFeedbackCommand => null;
    public ICommand? AboutCommand => null;
    public ICommand? CheckForUpdatesCommand => null;
    public ICommand? SetThemeCommand => null;
    public ThemeMode ThemeMode => ThemeMode.System;
}
