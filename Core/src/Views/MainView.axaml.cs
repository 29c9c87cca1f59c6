/*
 * Builds the queue page once and pushes it as the navigation root, then, on each data context
 * change, registers handlers for the MainViewModel's interactions, disposing any earlier set
 * first; they are disposed again when the view leaves the visual tree. Each handler either runs a
 * queue command or opens a dialog modally on the owning window, and every handler sets its output,
 * even when it shows nothing. Services are fetched from the Splat locator when the request comes
 * in. A missing owner window or reporter skips the dialog but still answers the interaction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Core.Localization;
using Core.Platform;
using Core.Queue;
using Core.Services;
using Core.Services.AI;
using Core.Services.Feedback;
using Core.Services.Licensing;
using Core.Services.Recognition;
using Core.Services.Recognition.Selection;
using Core.ViewModels;
using NLog;
using ReactiveUI.Primitives;
using Splat;

namespace Core.Views;

/// <summary>
/// The main window's content: the licence banner above the page navigation, whose root is the queue
/// (<see cref="HomeView"/>), and the screens the menu opens.
/// </summary>
public partial class MainView : UserControl
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Kept so that open-files and scan requests run the queue's commands directly, whatever page
    /// is on top.
    /// </summary>
    private readonly HomeViewModel _home;
    private readonly HomeView _homeView;
    private List<IDisposable>? _interactionHandlers;
    /// <summary>
    /// Set only while the preferences dialog is shown, so a second request reuses that window.
    /// </summary>
    private PreferencesDialog? _preferences;

    public MainView()
    {
        InitializeComponent();
        _home = new HomeViewModel();
        _homeView = new HomeView { DataContext = _home };
        // Not awaited; the constructor cannot await.
        _ = Navigation.PushAsync(_homeView);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The old handlers are disposed first, so a replaced view model no longer reaches this
        // view.
        RegisterInteractionHandlers();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Handlers come back only with a data context change, not when the view is attached again.
        DisposeHandlers();
    }

    /// <summary>
    /// Null when the top level is not a Window or the view is detached; every dialog is then
    /// skipped.
    /// </summary>
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    private void DisposeHandlers()
    {
        foreach (var handler in _interactionHandlers ?? [])
        {
            handler.Dispose();
        }

        _interactionHandlers = null;
    }

    private void RegisterInteractionHandlers()
    {
        DisposeHandlers();
        if (DataContext is not MainViewModel main)
        {
            return;
        }

        _interactionHandlers =
        [
            // Files and scans go to the queue, whose page picks the files and opens the scanner.
            main.OpenFilesInteraction.RegisterHandler(async context =>
            {
                await RunAsync(_home.ProcessFilesCommand);
                // The output is set after the command finishes, so whoever raised the interaction
                // waits until then.
                context.SetOutput(RxVoid.Default);
            }),
            main.ScanInteraction.RegisterHandler(async context =>
            {
                await RunAsync(_home.ScanCommand);
                context.SetOutput(RxVoid.Default);
            }),
            main.ShowAboutInteraction.RegisterHandler(async context =>
            {
                if (Owner is { } owner)
                {
                    await new AboutDialog().ShowDialog(owner);
                }

                context.SetOutput(RxVoid.Default);
            }),
            main.ShowKeyboardShortcutsInteraction.RegisterHandler(async context =>
            {
                if (Owner is { } owner)
                {
                    await new KeyboardShortcutsDialog().ShowDialog(owner);
                }

                context.SetOutput(RxVoid.Default);
            }),
            main.ShowTrialWelcomeInteraction.RegisterHandler(async context =>
            {
                if (Owner is { } owner)
                {
                    var localizer = LocalizationService.Current;
                    await DialogWindow.Info(
                        localizer.GetString("Trial.Welcome.Title"),
                        localizer.GetString("Trial.Welcome.Message")).ShowDialog<bool>(owner);
                }

                context.SetOutput(RxVoid.Default);
            }),
            main.ShowPreferencesInteraction.RegisterHandler(async context =>
            {
                await ShowPreferencesAsync(main, context.Input);
                context.SetOutput(RxVoid.Default);
            }),
            main.ShowReportProblemInteraction.RegisterHandler(async context =>
            {
                if (Owner is { } owner && Locator.Current.GetService<IFeedbackReporterService>() is { } reporter)
                {
                    // Disposed when the handler ends, after the dialog has closed.
                    using var viewModel = new ProblemReportViewModel(
                        reporter,
                        Screenshot(owner),
                        Navigation.NavigationStack.LastOrDefault()?.GetType() ?? typeof(HomeView),
                        Locator.Current.GetService<ILocalizationService>());
                    await new ProblemReportDialog(viewModel).ShowDialog(owner);
                }

                context.SetOutput(RxVoid.Default);
            }),
            main.ShowSendFeedbackInteraction.RegisterHandler(async context =>
            {
                if (Owner is { } owner && Locator.Current.GetService<IFeedbackReporterService>() is { } reporter)
                {
                    using var viewModel = new SendFeedbackViewModel(
                        reporter,
                        Screenshot(owner),
                        Locator.Current.GetService<ILocalizationService>());
                    await new SendFeedbackDialog(viewModel).ShowDialog(owner);
                }

                context.SetOutput(RxVoid.Default);
            }),
        ];
    }

    /// <summary>Opens the preferences at a section; an open preferences window only moves to it.</summary>
    private async Task ShowPreferencesAsync(MainViewModel main, PreferencesSection? section)
    {
        if (Owner is not { } owner)
        {
            return;
        }

        // The second request returns at once, without waiting for the open dialog to close; with a
        // null section it only brings the window forward.
        if (_preferences is { DataContext: PreferencesViewModel open } shown)
        {
            if (section is not null)
            {
                open.SelectedCategory = open.CategoryFor(section);
            }

            shown.Activate();
            return;
        }

        // Disposed when this method returns, after the dialog closes.
        using var viewModel = new PreferencesViewModel(
            main,
            Locator.Current.GetService<IUserPreferencesService>(),
            Locator.Current.GetService<ILocalizationService>(),
            aiConfiguration: Locator.Current.GetService<IOpenAiCompatibleConfigurationService>(),
            aiOnboardingWizard: Locator.Current.GetService<IAiOnboardingWizard>(),
            licenses: Locator.Current.GetService<ILicenseService>(),
            upsell: Locator.Current.GetService<IProUpsellService>(),
            initialSection: section,
            recognition: Locator.Current.GetService<RecognitionActivator>(),
            speedProbe: Locator.Current.GetService<SpeedProbeService>(),
            hotFolders: Locator.Current.GetService<HotFolderWatcher>(),
            startAtLogin: Locator.Current.GetService<IStartAtLogin>());
        _preferences = new PreferencesDialog(viewModel);
        try
        {
            await _preferences.ShowDialog(owner);
        }
        finally
        {
            // Cleared even when ShowDialog throws, so the next request opens a new window.
            _preferences = null;
        }
    }

    /// <summary>The window as it looks now, offered with a report; none when it cannot be drawn.</summary>
    private static FeedbackAttachment? Screenshot(Window owner)
    {
        try
        {
            return WindowScreenshotCapture.Capture(owner);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Log.Warn(exception, "The window could not be captured for the report");
            return null;
        }
    }

    private static async Task RunAsync(System.Windows.Input.ICommand command)
    {
        // A reactive command is awaited to its end; any other command runs only when CanExecute
        // allows it, and is not awaited.
        if (command is ReactiveUI.ReactiveCommand<RxVoid, RxVoid> reactive)
        {
            await reactive.Execute(RxVoid.Default).ToTask();
        }
        else if (command.CanExecute(null))
        {
            command.Execute(null);
        }
    }
}
