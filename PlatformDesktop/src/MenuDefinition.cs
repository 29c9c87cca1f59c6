/*
 * Describes the application menu once, as a static tree of nodes, and turns it into a native menu
 * bar, an in-window menu and a list of key bindings. Each builder walks the same tree and asks
 * ResolveCommand for each item's command. That command comes first from the command source and
 * otherwise from a window-bound factory. Visibility predicates are checked against the command
 * source only when children are added, so a hidden child and its subtree are left out of both
 * menus.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Core.Platform;
using NLog;
using ReactiveUI;
using Splat;
using System.Windows.Input;

namespace Platform.Desktop;

/// <summary>
/// The application menu expressed once, built twice: as a native menu bar and as an
/// in-window <see cref="Avalonia.Controls.Menu"/>.
/// </summary>
internal static class MenuDefinition
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Targets of the two external-link Help items, opened through OpenUri.
    /// </summary>
    private static readonly Uri SupportEmailUri = new("mailto:support@scanapp.example");
    private static readonly Uri WebsiteUri = new("https://scanapp.example");

    /// <summary>
    /// The tree is built once when the class initializes, so the accelerator gestures read from
    /// AppKeyboardShortcuts.Current are captured at that moment and reused by every later build.
    /// The check-for-updates item and the separator after it share one predicate, so without an
    /// update command both disappear together.
    /// </summary>
    private static readonly MenuNode[] Roots =
    [
        new(
            "Menu.File",
            Children:
            [
                new("Menu.OpenFiles", c => c.OpenFilesCommand, AcceleratorGesture: AppKeyboardShortcuts.Current.OpenFilesGesture),
                new("Menu.Scan", c => c.ScanCommand, AcceleratorGesture: AppKeyboardShortcuts.Current.ScanGesture),
                Separator(),
                new("Menu.Preferences", c => c.PreferencesCommand, AcceleratorGesture: AppKeyboardShortcuts.Current.PreferencesGesture),
                Separator(),
                new("Menu.Quit", c => c.QuitCommand, AcceleratorGesture: AppKeyboardShortcuts.Current.QuitGesture),
            ]),
        new(
            "Menu.Help",
            Children:
            [
                new("Menu.KeyboardShortcuts", c => c.KeyboardShortcutsCommand, AcceleratorGesture: AppKeyboardShortcuts.Current.KeyboardShortcutsGesture),
                Separator(),
                new("Menu.CheckForUpdates", c => c.CheckForUpdatesCommand, IsVisible: c => c.CheckForUpdatesCommand is not null),
                Separator(c => c.CheckForUpdatesCommand is not null),
                new("Menu.ReportProblem", c => c.ReportProblemCommand),
                new("Menu.SendFeedback", c => c.SendFeedbackCommand),
                Separator(),
                new("Menu.EmailSupport", ViewCommand: OpenUri(SupportEmailUri)),
                new("Menu.Website", ViewCommand: OpenUri(WebsiteUri)),
                Separator(),
                new("Menu.About", c => c.AboutCommand),
            ]),
    ];

    /// <summary>
    /// Separators use the header "-" and get no command; a null predicate counts as visible in the
    /// builders.
    /// </summary>
    private static MenuNode Separator(Func<IMenuCommandSource, bool>? isVisible = null) =>
        new("-", IsSeparator: true, IsVisible: isVisible);

    /// <summary>
    /// The factory ignores the window and creates a new command on each call, so each built menu or
    /// binding holds its own command instance.
    /// </summary>
    private static Func<Window, ICommand?> OpenUri(Uri uri) =>
        _ => ReactiveCommand.CreateFromTask(() => LaunchUriAsync(uri));

    private static async Task LaunchUriAsync(Uri uri)
    {
        // Any exception from resolving or calling the launcher is logged as a warning and not
        // rethrown, so the command's task completes normally.
        try
        {
            await Locator.Current.GetService<IFileLauncher>()!.OpenUriAsync(uri);
        }
        catch (Exception e)
        {
            Log.Warn(e, "Opening external link failed");
        }
    }

    /// <summary>The native menu bar.</summary>
    public static NativeMenu BuildNativeMenu(Window window, IMenuCommandSource commands)
    {
        var menu = new NativeMenu();
        // Top-level nodes are added without checking IsVisible; only children are filtered.
        foreach (MenuNode node in Roots)
        {
            menu.Add(ToNativeItem(node, window, commands));
        }
        return menu;
    }

    /// <summary>A fresh in-window menu; an <see cref="Avalonia.Controls.Control"/> can live in only one place at a time.</summary>
    public static Menu BuildAvaloniaMenu(Window window, IMenuCommandSource commands)
    {
        var menu = new Menu();
        foreach (MenuNode node in Roots)
        {
            menu.Items.Add(ToMenuItem(node, window, commands));
        }
        return menu;
    }

    /// <summary>Key bindings for the menu's accelerators.</summary>
    public static IEnumerable<KeyBinding> BuildKeyBindings(Window window, IMenuCommandSource commands)
    {
        // Flatten visits every node regardless of IsVisible, so a binding needs only a gesture and
        // a resolvable command. The sequence is lazy, so commands are resolved during enumeration.
        foreach (MenuNode node in Flatten(Roots))
        {
            KeyGesture? gesture = node.AcceleratorGesture;
            if (gesture is null)
            {
                continue;
            }

            // With NullMenuCommandSource, for example, Quit resolves to null and its gesture
            // produces no binding.
            ICommand? command = ResolveCommand(node, window, commands);
            if (command is null)
            {
                continue;
            }

            yield return new KeyBinding
            {
                Gesture = gesture,
                Command = command,
                CommandParameter = node.CommandParameter,
            };
        }
    }

    /// <summary>
    /// Depth-first pre-order: a parent comes before its children, giving File, OpenFiles, Scan, and
    /// so on.
    /// </summary>
    private static IEnumerable<MenuNode> Flatten(IEnumerable<MenuNode> nodes)
    {
        foreach (MenuNode node in nodes)
        {
            yield return node;
            if (node.Children?.Count is > 0)
            {
                foreach (MenuNode child in Flatten(node.Children))
                {
                    yield return child;
                }
            }
        }
    }

    /// <summary>
    /// The source's command takes precedence; the window-bound ViewCommand is used only when
    /// Command is absent or returns null.
    /// </summary>
    private static ICommand? ResolveCommand(MenuNode node, Window window, IMenuCommandSource commands) =>
        node.IsSeparator ? null : (node.Command?.Invoke(commands) ?? node.ViewCommand?.Invoke(window));

    private static NativeMenuItemBase ToNativeItem(MenuNode node, Window window, IMenuCommandSource commands)
    {
        if (node.IsSeparator)
        {
            return new NativeMenuItemSeparator();
        }

        // Underscores are removed for the native header, while the in-window MenuItem keeps the
        // header unchanged.
        var item = new NativeMenuItem(StripMnemonic(node.Header))
        {
            Command = ResolveCommand(node, window, commands),
            CommandParameter = node.CommandParameter,
        };
        KeyGesture? gesture = node.AcceleratorGesture;
        if (gesture is not null)
        {
            item.Gesture = gesture;
        }

        if (node.Children?.Count is > 0)
        {
            var submenu = new NativeMenu();
            // Visibility is evaluated once, at build time, so a command that appears later does
            // not reveal a hidden item until the menu is rebuilt.
            foreach (MenuNode child in node.Children.Where(child => child.IsVisible?.Invoke(commands) ?? true))
            {
                submenu.Add(ToNativeItem(child, window, commands));
            }
            item.Menu = submenu;
        }
        return item;
    }

    private static Avalonia.Controls.Control ToMenuItem(MenuNode node, Window window, IMenuCommandSource commands)
    {
        if (node.IsSeparator)
        {
            return new Separator();
        }

        var item = new Avalonia.Controls.MenuItem
        {
            Header = node.Header,
            Command = ResolveCommand(node, window, commands),
            CommandParameter = node.CommandParameter,
        };
        KeyGesture? gesture = node.AcceleratorGesture;
        if (gesture is not null)
        {
            item.InputGesture = gesture;
        }

        if (node.Children?.Count is > 0)
        {
            foreach (MenuNode child in node.Children.Where(child => child.IsVisible?.Invoke(commands) ?? true))
            {
                item.Items.Add(ToMenuItem(child, window, commands));
            }
        }
        return item;
    }

    /// <summary>Removes access-key underscores from a header.</summary>
    private static string StripMnemonic(string header) => header.Replace("_", "");
}
