/*
 * Code-behind for the preferences window. It binds to a PreferencesViewModel and answers the view
 * model's interactions with confirmation dialogs, folder pickers and a URI launcher. It also moves
 * keyboard focus to the license key box when the license page is shown. Every interaction
 * registration and the property subscription go into one disposable, which closing the window
 * releases, followed by the view model itself if it is disposable. The parameterless constructor
 * only builds the UI and row templates, so no handlers or focus tracking exist without a view
 * model.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Core.Localization;
using Core.Services.Licensing;
using Core.ViewModels;
using ReactiveUI.Primitives.Disposables;
using System.ComponentModel;

namespace Core.Views;

public partial class PreferencesDialog : Avalonia.Controls.Window
{
    /// <summary>
    /// Collects the handler registrations and the PropertyChanged unsubscription; OnClosed disposes
    /// it so the view model keeps no references back to this window.
    /// </summary>
    private readonly MultipleDisposable _onClosed = new();

    public PreferencesDialog()
    {
        InitializeComponent();
        AttachRowTemplates();
    }

    public PreferencesDialog(PreferencesViewModel viewModel)
    {
        DataContext = viewModel;
        RegisterPromptHandlers(viewModel);
        InitializeComponent();
        AttachRowTemplates();
        SubscribeLicenseKeyFocus(viewModel);
    }

    /// <summary>
    /// The preset, machine and chat model rows are built in code; each list gets its builder here.
    /// </summary>
    private void AttachRowTemplates()
    {
        RecognitionPresetList.ItemsPanel = new FuncTemplate<Panel?>(CreateRecognitionPresetsPanel);
        // The template lambdas ignore both arguments, so every row is built the same way
        // regardless of which item it will show.
        RecognitionPresetList.ItemTemplate = new FuncDataTemplate<RecognitionPresetRow>((_, _) => CreateRecognitionPresetRow());
        LicenseMachineList.ItemTemplate = new FuncDataTemplate<LicenseMachine>((_, _) => BuildMachineItem());
        ChatModelList.ItemTemplate = new FuncDataTemplate<ChatModelCatalogEntryViewModel>((_, _) => BuildChatModelItem());
    }

    /// <summary>
    /// The sidebar only reads the selection: a category outside the list (chat models) leaves the
    /// list unselected without clearing the view model's choice.
    /// </summary>
    private void OnCategorySelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is PreferencesViewModel viewModel && sender is ListBox { SelectedItem: PreferencesCategory category })
            viewModel.SelectedCategory = category;
    }

    private void OnDoneClick(object? sender, RoutedEventArgs e) => Close();

    private void SubscribeLicenseKeyFocus(PreferencesViewModel viewModel)
    {
        void OnVm(object? sender, PropertyChangedEventArgs e)
        {
            // Any change of IsLicenseSelected queues a focus attempt, including a change to false;
            // TryFocusLicenseKey then returns without acting.
            if (e.PropertyName == nameof(PreferencesViewModel.IsLicenseSelected))
                QueueLicenseKeyFocus();
        }
        viewModel.PropertyChanged += OnVm;
        // Scope.Create wraps the unsubscription as a disposable so it runs with the rest of the
        // cleanup when the window closes.
        _onClosed.Add(Scope.Create(() => viewModel.PropertyChanged -= OnVm));
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // The window can open directly on the license page, so focus is attempted here as well as
        // on later selection changes.
        QueueLicenseKeyFocus();
    }

    private void QueueLicenseKeyFocus()
    {
        // Posting at Loaded priority defers the attempt behind pending layout work, so the text
        // box's visibility reflects the page that was just selected.
        Dispatcher.UIThread.Post(TryFocusLicenseKey, DispatcherPriority.Loaded);
    }

    private void TryFocusLicenseKey()
    {
        // Focus moves only when the license page is selected and the license view model allows key
        // entry; otherwise the attempt is dropped silently.
        if (DataContext is not PreferencesViewModel { IsLicenseSelected: true, License: { CanEnterLicenseKey: true } })
            return;
        // Checked after the view model conditions because the box may not be visible or enabled
        // yet even when the view model allows entry.
        if (!LicenseKeyTextBox.IsEffectivelyVisible || !LicenseKeyTextBox.IsEnabled)
            return;
        LicenseKeyTextBox.Focus();
    }

    private void RegisterPromptHandlers(PreferencesViewModel viewModel)
    {
        ILocalizationService localizer = LocalizationService.Current;

        _onClosed.Add(viewModel.ConfirmUpgradePurchase.RegisterHandler(async context =>
        {
            var result = await new ProUpsellDialog().ShowDialog<ProUpsellAction>(this);
            if (result == ProUpsellAction.EnterLicense)
            {
                // Called directly rather than queued; it still succeeds only if the license page
                // is already selected and the box is visible and enabled.
                TryFocusLicenseKey();
            }
            // The output is derived from whichever action the upsell dialog returned, not only
            // from EnterLicense.
            context.SetOutput(result.Tier());
        }));

        _onClosed.Add(viewModel.ChatModels.ConfirmDeregistration.RegisterHandler(async context =>
        {
            bool confirmed = await DialogWindow.Confirm(
                localizer.GetString("Preferences.ChatModels.Deregister.Title"),
                localizer.Format("Preferences.ChatModels.Deregister.Message", context.Input.ModelId),
                localizer.GetString("Preferences.ChatModels.Deregister"))
                .ShowDialog<bool>(this);
            context.SetOutput(confirmed);
        }));

        _onClosed.Add(viewModel.License.ConfirmDeactivateMachine.RegisterHandler(async context =>
        {
            bool confirmed = await DialogWindow.Confirm(
                localizer.Format("Preferences.License.Deactivate.Confirm.Title", context.Input.DisplayName),
                localizer.GetString("Preferences.License.Deactivate.Confirm.Message"),
                localizer.GetString("Preferences.License.Deactivate"))
                .ShowDialog<bool>(this);
            context.SetOutput(confirmed);
        }));

        _onClosed.Add(viewModel.License.LaunchUpgrade.RegisterHandler(async context =>
        {
            var launcher = Splat.Locator.Current.GetService<Platform.IFileLauncher>();
            // With no IFileLauncher registered, the interaction answers false without trying to
            // open the URI; otherwise the launcher's own result is passed back.
            context.SetOutput(launcher is not null && await launcher.OpenUriAsync(context.Input));
        }));

        _onClosed.Add(viewModel.PickOutputFolder.RegisterHandler(async context =>
        {
            string? folder = await StorageProvider.PickFolderAsync(localizer.GetString("Preferences.Output.Folder.PickerTitle"));
            context.SetOutput(folder);
        }));

        _onClosed.Add(viewModel.PickScansFolder.RegisterHandler(async context =>
        {
            string? folder = await StorageProvider.PickFolderAsync(localizer.GetString("Preferences.Scan.Folder.PickerTitle"));
            context.SetOutput(folder);
        }));

        _onClosed.Add(viewModel.ConfirmReplaceOriginal.RegisterHandler(async context =>
        {
            bool confirmed = await DialogWindow.ConfirmDestructive(
                localizer.GetString("Preferences.Output.ReplaceOriginal.Confirm.Title"),
                localizer.GetString("Preferences.Output.ReplaceOriginal.Confirm.Message"),
                localizer.GetString("Preferences.Output.ReplaceOriginal.Confirm.Primary")).ShowDialog<bool>(this);
            context.SetOutput(confirmed);
        }));

        // Both hot folder handlers are registered only when the view model exposes a HotFolders
        // section; the early return skips them.
        if (viewModel.HotFolders is not { } hotFolders)
            return;

        _onClosed.Add(hotFolders.PickFolder.RegisterHandler(async context =>
        {
            string? folder = await StorageProvider.PickFolderAsync(localizer.GetString("Preferences.HotFolders.PickerTitle"));
            context.SetOutput(folder);
        }));

        _onClosed.Add(hotFolders.EditSettings.RegisterHandler(async context =>
        {
            // The dialog gets the interaction's input, and its boolean result is passed back as
            // whether the settings were saved.
            var dialog = new HotFolderDialog(context.Input);
            bool saved = await dialog.ShowDialog<bool>(this);
            context.SetOutput(saved);
        }));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Escape closes the window and marks the key handled; the base handler still runs
            // afterwards.
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Handlers and the subscription are released before the view model is disposed, so nothing
        // from this window is still attached while it is torn down.
        _onClosed.Dispose();
        if (DataContext is IDisposable disposable)
            disposable.Dispose();
        base.OnClosed(e);
    }
}
