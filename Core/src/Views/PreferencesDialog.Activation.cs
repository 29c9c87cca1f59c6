/*
 * Wires the preferences window to its view model each time the window is activated, and releases
 * that wiring when it deactivates. Changes to the license or category selection queue focus onto
 * the license key box, and the view model's notification and confirmation requests are answered
 * with dialogs.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Core.ViewModels;
using ReactiveUI;

namespace Core.Views;

public partial class PreferencesDialog : Window
{
    public PreferencesDialog()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            // If the DataContext is not this view model at activation, nothing is subscribed for
            // that activation.
            if (DataContext is not PreferencesViewModel viewModel)
            {
                return;
            }

            void HandleLicenseSelectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName is nameof(PreferencesViewModel.IsLicenseSelected) or nameof(PreferencesViewModel.SelectedCategory))
                {
                    QueueLicenseKeyFocus();
                }
            }

            viewModel.PropertyChanged += HandleLicenseSelectionChanged;
            // Unsubscribing on deactivation stops handlers piling up across repeated activations.
            Disposable.Create(() => viewModel.PropertyChanged -= HandleLicenseSelectionChanged).DisposeWith(disposables);

            viewModel.NotificationInteraction.RegisterHandler(async interaction =>
            {
                await ShowNotificationDialog(interaction.Input);
            }).DisposeWith(disposables);

            viewModel.ConfirmationInteraction.RegisterHandler(async interaction =>
            {
                var result = await ShowConfirmationDialog(interaction.Input);
                // Hands the dialog's answer back to the view model awaiting the confirmation.
                interaction.SetOutput(result);
            }).DisposeWith(disposables);
        });
    }

    private void QueueLicenseKeyFocus()
    {
        // Queued at Background priority, behind pending higher-priority dispatcher work; the
        // returned task is discarded.
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (FindControl<TextBox>("PreferencesSettingsLicenseKey") is not { } licenseKeyTextBox)
            {
                return;
            }

            licenseKeyTextBox.Focus();
            licenseKeyTextBox.SelectAll();
            // Focus and selection are applied again after a 25 ms pause.
            await Task.Delay(25);
            licenseKeyTextBox.Focus();
            licenseKeyTextBox.SelectAll();
        }, DispatcherPriority.Background);
    }
}
