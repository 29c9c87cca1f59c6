/*
 * Groups the commands a menu can bind to, covering file opening, scanning, quitting, preferences,
 * shortcuts, problem reports, feedback, about, updates and theme selection, plus the current
 * ThemeMode.
 */
using System.Windows.Input;

namespace Core.Platform;

public interface IMenuCommandSource
{
    ICommand OpenFilesCommand { get; }
    ICommand ScanCommand { get; }
    ICommand QuitCommand { get; }
    ICommand PreferencesCommand { get; }
    ICommand KeyboardShortcutsCommand { get; }
    ICommand ReportProblemCommand { get; }
    ICommand SendFeedbackCommand { get; }
    ICommand AboutCommand { get; }
    ICommand CheckForUpdatesCommand { get; }
    ICommand SetThemeCommand { get; }
    ThemeMode ThemeMode { get; }
}
