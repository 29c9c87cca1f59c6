/*
 * Opens the AI onboarding wizard as a modal dialog over the app's current window and returns
 * whether it ended with true. The whole call runs on the UI thread, and each call builds a new
 * view model from the injected services, disposed once the dialog closes. Cancelling the token
 * closes the dialog with false.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Core.Localization;
using Core.Services.AI;
using Core.ViewModels;

namespace Core.Views;

public sealed class AiOnboardingWizardLauncher : IAiOnboardingWizard
{
	private ILocalAiRuntimeDetector runtimeDetector;

	private IOpenAiCompatibleConfigurationService configurationService;

	private ILocalizationService localizationService;

	public AiOnboardingWizardLauncher(ILocalAiRuntimeDetector detector, IOpenAiCompatibleConfigurationService configuration, ILocalizationService localizer)
	{
		runtimeDetector = detector;
		configurationService = configuration;
		localizationService = localizer;
	}

	public async ValueTask<bool> ShowAsync(CancellationToken ct = default)
	{
		return await Dispatcher.UIThread.InvokeAsync(async () =>
		{
			Window window = FindOwnerWindow();
			if (window == null)
			{
				// Without a desktop lifetime or window there is no owner for a modal dialog, so
				// the call reports false without showing anything.
				return false;
			}
			using AiOnboardingWizardViewModel viewModel = new AiOnboardingWizardViewModel(runtimeDetector, configurationService, localizationService);
			AiOnboardingWizardDialog dialog = new AiOnboardingWizardDialog(viewModel);
			// The token can fire on any thread, so the close is posted to the UI thread; disposing
			// the registration in finally stops a later cancel from reaching this dialog.
			CancellationTokenRegistration cancellation = ct.Register(() =>
			{
				Dispatcher.UIThread.Post(() =>
				{
					dialog.Close(false);
				});
			});
			try
			{
				// A null result, as when the window is closed without a choice, counts as false.
				return (await dialog.ShowDialog<bool?>(window)) ?? false;
			}
			finally
			{
				await cancellation.DisposeAsync();
			}
		});
	}

	private static Window FindOwnerWindow()
	{
		IClassicDesktopStyleApplicationLifetime baseLifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
		if (baseLifetime == null)
		{
			return null;
		}
		// The active window is preferred; MainWindow is only the fallback and may itself be null.
		return baseLifetime.Windows.FirstOrDefault(window => window.IsActive) ?? baseLifetime.MainWindow;
	}
}
