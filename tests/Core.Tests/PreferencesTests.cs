/*
 * Tests for the preferences dialog and its view model. Each test builds a PreferencesViewModel
 * through the Preferences helper over a settings file in a temporary folder, with fake menu,
 * upsell and HTTP parts that record what reaches them. Some tests read the result back from the
 * settings service or a fresh service on the same file. Others read it from what the fakes
 * recorded, or from messages on the shared MessageBus. The last two tests show real Avalonia
 * windows on the headless UI thread through Session.Dispatch and drive them by their named
 * controls.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Core.Localization;
using Core.Platform;
using Core.Data;
using Core.Queue;
using Core.Services;
using Core.Services.AI;
using Core.Services.Licensing;
using Core.ViewModels;
using Core.Views;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Concurrency;
using Splat;
using Xunit;

namespace Core.Tests;

/// <summary>
/// Preferences apply the moment they change, are kept in the settings file and act where the
/// program reads them; the licence gates decide what the Free tier may switch on.
/// </summary>
public sealed class PreferencesTests : IDisposable
{
    /// <summary>
    /// Every test gets its own temporary folder, so the settings file, and the database of the
    /// hot-folder test, start empty.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("preferences-tests").FullName;
    /// <summary>
    /// The menu, upsell and bus are shared between the test and the view model, so the test can
    /// read what the view model did through them.
    /// </summary>
    private readonly Menu _menu = new();
    private readonly Upsell _upsell = new();
    private readonly MessageBus _bus = new();

    /// <summary>
    /// Services built on this path in one test read and write the same file, which is how the
    /// restart test sees the first session's values.
    /// </summary>
    private string SettingsPath => Path.Combine(_folder, "settings.json");

    /// <summary>
    /// Runs after each test, because xUnit makes a new instance of the class for each test.
    /// </summary>
    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task SettingsAreKeptAfterARestartAndTheNamePatternNamesTheNextOutput()
    {
        string outputFolder = Path.Combine(_folder, "out");
        // The first view model is disposed before a second service reads the same settings file,
        // so the assertions below see only what reached the file.
        using (PreferencesViewModel preferences = Preferences(new UserPreferencesService(SettingsPath)))
        {
            // Answers the folder-picker interaction with the prepared path, so the command below
            // completes without a real dialog.
            preferences.PickOutputFolder.RegisterHandler(context => context.SetOutput(outputFolder));
            preferences.OutputNamePattern = "{name}-searchable";
            await preferences.ChooseOutputFolderCommand.Execute().ToTask();
            preferences.WritesArchivalPdf = true;
            preferences.DropsBlankPages = true;
            preferences.AutomaticallyCheckForUpdates = false;
            preferences.FilingSizeLimitMb = 20;
            // Single requires exactly one option without a gate, and the last assertion expects
            // that option's id to be "txt".
            preferences.AlsoWriteFormats.Single(option => option.Format.Gate is null).IsChecked = true;
        }

        // A new service on the same path stands in for the program's next start.
        var restarted = new UserPreferencesService(SettingsPath);
        using PreferencesViewModel reopened = Preferences(restarted);

        // With tokens off, only {name} is filled: "/in/scan.pdf" gives "scan", and the pattern
        // turns that into "scan-searchable".
        Assert.Equal("scan-searchable", JobOutput.Name("/in/scan.pdf", restarted.OutputNamePattern, [], tokens: false));
        Assert.Equal(outputFolder, restarted.OutputFolder);
        // Choosing an output folder also moves the placement to the output folder.
        Assert.True(reopened.SavesToOutputFolder);
        Assert.True(reopened.WritesArchivalPdf);
        Assert.True(reopened.DropsBlankPages);
        Assert.False(reopened.AutomaticallyCheckForUpdates);
        // The cast makes both sides decimal? so Assert.Equal compares like types.
        Assert.Equal((decimal?)20, reopened.FilingSizeLimitMb);
        Assert.Equal(new[] { "txt" }, restarted.AlsoWrite);
    }

    [Fact]
    public void ChoosingAThemeAppliesItOnceThroughTheMenuCommand()
    {
        using PreferencesViewModel preferences = Preferences(new UserPreferencesService(SettingsPath));

        // Setting the selected option is what runs the menu's SetThemeCommand, which the fake Menu
        // records.
        preferences.SelectedThemeOption = preferences.ThemeModes.Single(option => option.Mode == ThemeMode.Dark);

        // A list with one entry shows the theme was applied exactly once, not once per property
        // that changed.
        Assert.Equal(new[] { ThemeMode.Dark }, _menu.AppliedThemes);
        Assert.Equal(ThemeMode.Dark, preferences.SelectedThemeMode);
    }

    [Fact]
    public void FilingSizeLimitIsCutToWholeMegabytesAndAnnouncedOnlyWhenItChanges()
    {
        // Delivered at once, not on the thread of a window test that may have run first.
        _bus.RegisterScheduler<FilingSizeLimitChanged>(ImmediateSequencer.Instance);
        // Collects each announced limit in order, so both the values and the count are checked.
        var announced = new List<int>();
        using IDisposable listening = _bus.Listen<FilingSizeLimitChanged>().Subscribe(change => announced.Add(change.LimitMb));
        using PreferencesViewModel preferences = Preferences(new UserPreferencesService(SettingsPath));

        // 12.7 is cut to 12, not rounded to 13, and 12 is announced.
        preferences.FilingSizeLimitMb = 12.7m;
        // 12.2 is also cut to 12, which equals the current limit, so nothing more is announced.
        preferences.FilingSizeLimitMb = 12.2m;
        // Null does not clear the limit: the property stays at 12 and nothing is announced.
        preferences.FilingSizeLimitMb = null;

        Assert.Equal(new[] { 12 }, announced);
        Assert.Equal((decimal?)12, preferences.FilingSizeLimitMb);
    }

    [Fact]
    public void OnTheFreeTierANameTokenShowsTheUpsellOnceAndIsNotStored()
    {
        var settings = new UserPreferencesService(SettingsPath);
        using PreferencesViewModel preferences = Preferences(settings);
        // Kept so the test can show the gated pattern never reached the settings.
        string before = settings.OutputNamePattern;

        // The {matter} token is gated on the Free tier, so this edit shows the upsell.
        preferences.OutputNamePattern = "{name}_{matter}";
        // A second edit that still holds the token adds no second upsell, as the single entry in
        // Shown proves.
        preferences.OutputNamePattern = "{name}_{matter}_";

        Assert.Equal(new[] { GatedFeature.NameTokens }, _upsell.Shown);
        Assert.Equal(before, settings.OutputNamePattern);
    }

    [Fact]
    public void OnTheFreeTierReplacingTheOriginalShowsTheUpsellAndKeepsThePlacement()
    {
        var settings = new UserPreferencesService(SettingsPath);
        using PreferencesViewModel preferences = Preferences(settings);

        // On the Free tier the request is refused: the placement stays beside the original and the
        // stored flag stays false.
        preferences.ReplacesOriginal = true;

        Assert.Equal(new[] { GatedFeature.ReplaceOriginal }, _upsell.Shown);
        Assert.True(preferences.SavesBesideOriginal);
        Assert.False(settings.ReplaceOriginal);
    }

    [Fact]
    public void WithALicenceReplacingTheOriginalIsStoredOnlyOnceConfirmed()
    {
        var settings = new UserPreferencesService(SettingsPath);
        using PreferencesViewModel preferences = Preferences(settings, new LicenseService(LicenseState.Personal));
        // The first confirmation is declined and the second accepted. A third request would throw,
        // because Dequeue on an empty queue throws.
        var answers = new Queue<bool>([false, true]);
        preferences.ConfirmReplaceOriginal.RegisterHandler(context => context.SetOutput(answers.Dequeue()));

        // Declined, so nothing is stored.
        preferences.ReplacesOriginal = true;
        bool storedAfterDecline = settings.ReplaceOriginal;
        // Accepted, so the flag and the confirmation are both stored.
        preferences.ReplacesOriginal = true;

        Assert.False(storedAfterDecline);
        Assert.True(settings.ReplaceOriginal);
        Assert.True(settings.HasConfirmedReplaceOriginal);
        // With a Personal licence the feature is not gated, so no upsell appears.
        Assert.Empty(_upsell.Shown);
    }

    [Fact]
    public void ALockedExportFormatIsKeptTickedAndShowsItsUpsell()
    {
        var settings = new UserPreferencesService(SettingsPath);
        using PreferencesViewModel preferences = Preferences(settings);
        // Takes the first gated format, which is locked on the Free tier.
        AlsoWriteOption structured = preferences.AlsoWriteFormats.First(option => option.Format.Gate is not null);

        structured.IsChecked = true;

        // The option shows as locked, yet the tick is kept and its id is stored, while the upsell
        // is shown.
        Assert.True(structured.IsLocked);
        Assert.Equal(new[] { structured.Format.Id }, settings.AlsoWrite);
        Assert.Equal(new[] { GatedFeature.StructuredExport }, _upsell.Shown);
    }

    [Fact]
    public void TheChatModelsPageIsInTheSidebarAndOpensAtItsSection()
    {
        using PreferencesViewModel preferences = Preferences(new UserPreferencesService(SettingsPath), section: PreferencesSection.ChatModels);

        Assert.True(preferences.IsChatModelsSelected);
        // Of the five categories, the chat models page is the second from the end (index 3).
        Assert.Equal(5, preferences.Categories.Count);
        Assert.Same(preferences.SelectedCategory, preferences.Categories[^2]);
    }

    [Fact]
    public async Task TheLicencePanelShowsTheFreeTierAndRefusesAnyKey()
    {
        // This localizer is built without the settings service, and it supplies the expected
        // strings.
        var localizer = new LocalizationService();
        using PreferencesViewModel preferences = Preferences(new UserPreferencesService(SettingsPath), localizer: localizer,
            section: PreferencesSection.License);

        // The key is not empty, yet activation is refused with the not-configured error.
        preferences.License.LicenseKey = "AAAA-BBBB-CCCC-DDDD";
        await preferences.License.ActivateCommand.Execute().ToTask();

        Assert.Equal(localizer.GetString("Preferences.License.State.Free"), preferences.License.StateText);
        Assert.Equal(localizer.GetString("License.Tier.Free"), preferences.License.TierName);
        Assert.True(preferences.License.CanEnterLicenseKey);
        Assert.Equal(localizer.GetString("Preferences.License.Error.NotConfigured"), preferences.License.ErrorMessage);
        // The entered key stays in the box after the refusal.
        Assert.Equal("AAAA-BBBB-CCCC-DDDD", preferences.License.LicenseKey);
    }

    [Fact]
    public async Task OnTheFreeTierAddingAHotFolderShowsTheUpsellInsteadOfThePicker()
    {
        var settings = new UserPreferencesService(SettingsPath);
        // A LicenseService built without arguments is on the Free tier here, so hot folders are
        // gated.
        var licenses = new LicenseService();
        string database = Path.Combine(_folder, "app.db");
        TranscriptionDatabase.Initialize(database);
        var connections = new SqliteConnectionFactory(database);
        // The recognition delegate throws if it is ever called, so this test does not depend on
        // recognizing anything.
        using var queue = new ProcessingQueue(connections, (_, _) => throw new InvalidOperationException("Nothing is recognized here."),
            settings, licenses);
        using var watcher = new HotFolderWatcher(connections, queue);
        using PreferencesViewModel preferences = Preferences(settings, licenses, section: PreferencesSection.HotFolders, hotFolders: watcher);
        // Records whether the folder picker was asked at all.
        bool picked = false;
        preferences.HotFolders!.PickFolder.RegisterHandler(context =>
        {
            picked = true;
            context.SetOutput(_folder);
        });

        await preferences.HotFolders.AddCommand.Execute().ToTask();

        Assert.True(preferences.IsHotFoldersSelected);
        Assert.True(preferences.HotFolders.IsLocked);
        Assert.False(picked);
        Assert.Equal(new[] { GatedFeature.HotFolders }, _upsell.Shown);
        // The watcher's database holds no folder, so the refused add stored nothing.
        Assert.Empty(await watcher.GetFoldersAsync());
    }

    [Fact]
    public async Task TheDialogOpensAtTheLicencePanelAndFollowsTheSidebar()
    {
        // The body runs on the headless UI thread. Returning true lets Assert.True confirm the
        // body ran to its end.
        Assert.True(await Session.Dispatch(async () =>
        {
            var settings = new UserPreferencesService(SettingsPath);
            var localizer = new LocalizationService(settings);
            // The dialog's texts are compared with this localizer's strings, so its resources are
            // refreshed before the dialog is built.
            localizer.RefreshApplicationResources();
            PreferencesViewModel preferences = Preferences(settings, localizer: localizer, section: PreferencesSection.License);
            var dialog = new PreferencesDialog(preferences);
            dialog.Show();
            // Runs the queued dispatcher work so bindings and layout settle before controls are
            // looked up.
            Dispatcher.UIThread.RunJobs();

            var key = dialog.FindControl<TextBox>("LicenseKeyTextBox")!;
            var categories = dialog.FindControl<ListBox>("CategoryList")!;
            Assert.True(key.IsEffectivelyVisible);
            Assert.Equal(localizer.GetString("Preferences.License.State.Free"), dialog.FindControl<TextBlock>("LicenseStateText")!.Text);
            Assert.Same(preferences.SelectedCategory, categories.SelectedItem);

            // Typing into the box feeds the view model through its binding. Even this shorter key
            // ends in the not-configured error.
            key.Text = "AAAA-BBBB";
            await preferences.License.ActivateCommand.Execute().ToTask();
            Dispatcher.UIThread.RunJobs();
            var error = dialog.FindControl<TextBlock>("LicenseErrorText")!;
            Assert.True(error.IsEffectivelyVisible);
            Assert.Equal(localizer.GetString("Preferences.License.Error.NotConfigured"), error.Text);

            // Choosing the second category in the list moves the view model to the Output section.
            // The licence key box then stops being visible.
            categories.SelectedItem = preferences.Categories[1];
            Dispatcher.UIThread.RunJobs();
            Assert.True(preferences.IsOutputSelected);
            Assert.True(dialog.FindControl<TextBox>("OutputNamePatternTextBox")!.IsEffectivelyVisible);
            Assert.False(key.IsEffectivelyVisible);
            dialog.Close();
            return true;
        }, CancellationToken.None));
    }

    [Fact]
    public async Task TheHotFolderDialogShowsAndEditsTheFoldersSettings()
    {
        Assert.True(await Session.Dispatch(() =>
        {
            // A folder placement with its own output folder and name pattern, so the dialog first
            // shows the folder choice.
            using var settings = new HotFolderSettingsViewModel("/in", null,
                new HotFolderOutput(HotFolderPlacement.Folder, "/out", "{name}_filed"), JobOutput.DefaultNamePattern);
            var dialog = new HotFolderDialog(settings);
            dialog.Show();
            Dispatcher.UIThread.RunJobs();

            Assert.True(dialog.FindControl<RadioButton>("HotFolderOutputFolderRadio")!.IsChecked);
            Assert.Equal("/out", dialog.FindControl<TextBlock>("HotFolderOutputFolderPath")!.Text);
            Assert.Equal("{name}_filed", dialog.FindControl<TextBox>("HotFolderNamePatternTextBox")!.Text);
            // Ticking the radio buttons writes through to the view model: Move after success, and
            // the global placement.
            dialog.FindControl<RadioButton>("HotFolderMoveRadio")!.IsChecked = true;
            dialog.FindControl<RadioButton>("HotFolderOutputGlobalRadio")!.IsChecked = true;
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(HotFolderAfterSuccess.Move, settings.Output.AfterSuccess);
            Assert.Equal(HotFolderPlacement.Global, settings.Output.Placement);
            // Under the global placement the dialog hides its own name-pattern box.
            Assert.False(dialog.FindControl<TextBox>("HotFolderNamePatternTextBox")!.IsEffectivelyVisible);
            dialog.Close();
            return true;
        }, CancellationToken.None));
    }

    /// <summary>
    /// One headless Avalonia session for the assembly, shared by every test that shows a window.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(PreferencesTests).Assembly);

    /// <summary>
    /// Builds the view model with the test's shared menu, bus and upsell. It defaults to a
    /// Free-tier LicenseService and to a localizer over the same settings. The chat-model
    /// configuration gets an empty capability catalog and the fake HTTP factory.
    /// </summary>
    private PreferencesViewModel Preferences(
        UserPreferencesService settings,
        ILicenseService? licenses = null,
        ILocalizationService? localizer = null,
        PreferencesSection? section = null,
        HotFolderWatcher? hotFolders = null) => new(
        _menu,
        settings,
        localizer ?? new LocalizationService(settings),
        _bus,
        new OpenAiCompatibleConfigurationService(settings, new LoopbackEndpointPolicy(), new ExternalModelCapabilityCatalog([]), new Http()),
        licenses: licenses ?? new LicenseService(),
        upsell: _upsell,
        initialSection: section,
        hotFolders: hotFolders);

    /// <summary>
    /// A menu whose commands do nothing, except SetThemeCommand, which records each theme it is
    /// given.
    /// </summary>
    private sealed class Menu : IMenuCommandSource
    {
        public List<ThemeMode> AppliedThemes { get; } = [];
        public ICommand OpenFilesCommand => Nothing;
        public ICommand ScanCommand => Nothing;
        public ICommand QuitCommand => Nothing;
        public ICommand PreferencesCommand => Nothing;
        public ICommand KeyboardShortcutsCommand => Nothing;
        public ICommand ReportProblemCommand => Nothing;
        public ICommand SendFeedbackCommand => Nothing;
        public ICommand AboutCommand => Nothing;
        public ICommand CheckForUpdatesCommand => Nothing;
        public ICommand SetThemeCommand => ReactiveCommand.Create<ThemeMode>(AppliedThemes.Add);
        public ThemeMode ThemeMode => ThemeMode.System;
        /// <summary>
        /// Each read builds a new no-op command.
        /// </summary>
        private static ICommand Nothing => ReactiveCommand.Create(() => { });
    }

    /// <summary>
    /// Records each feature the upsell is shown for. Checkout does nothing.
    /// </summary>
    private sealed class Upsell : IProUpsellService
    {
        public List<GatedFeature> Shown { get; } = [];

        public Task ShowAsync(GatedFeature feature)
        {
            Shown.Add(feature);
            return Task.CompletedTask;
        }

        public Task OpenCheckoutAsync(LicenseTier tier = LicenseTier.Personal) => Task.CompletedTask;
    }

    /// <summary>
    /// Hands out a new HttpClient on every call, whatever the name.
    /// </summary>
    private sealed class Http : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new();
    }
}
