using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Core.Localization;
using Core.Platform;
using Core.Services.Licensing;
using Core.Services.Notifications;
using Core.ViewModels;
using ReactiveUI.Primitives;
using Splat;

namespace Core.Views
{
    /// <summary>
    /// Avalonia <see cref="IProUpsellService"/> that resolves the currently-active main window
    /// from <c>Application.ApplicationLifetime</c> and opens a modal
    /// <see cref="ProUpsellDialog"/> over it. Only one dialog is shown at a time; a request made
    /// while one is open, or for a feature whose licence is already held, is ignored.
    /// </summary>
    /// <remarks>
    /// The "unlock Pro" and "buy a licence" actions both land on the same checkout endpoint with a
    /// <c>tier</c> parameter (see <c>CheckoutUri(Uri, LicenseTier)</c>).
    /// </remarks>
    /// <remarks>
    /// Creates the upsell service.
    /// <paramref name="checkoutEndpointProvider"/> is a factory rather than a captured <see cref="Uri"/>,
    /// so the endpoint is resolved per invocation.
    /// </remarks>
    public sealed class AvaloniaProUpsellService(
        ILocalizationService localizer,
        ILicenseService licenses,
        IToastService? toasts = null,
        Func<Uri?>? checkoutEndpointProvider = null) : IProUpsellService
    {

        private bool _isShowing;

        /// <inheritdoc />
        public async Task ShowAsync(GatedFeature feature)
        {
            // The dialog must be shown on the UI thread regardless of caller thread.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Re-enters on the UI thread, so the ownership and _isShowing checks below only
                // ever run there and need no locking.
                await Dispatcher.UIThread.InvokeAsync(() => ShowAsync(feature));
                return;
            }

            // A trial that can use the feature does not count as owning it, so trial users still
            // see the offer; a second request while a dialog is open is dropped rather than
            // queued.
            if (Owns(licenses, feature) || _isShowing)
            {
                return;
            }

            var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            var owner = lifetime?.MainWindow;
            if (owner is null)
            {
                return;
            }

            // Set before the first await so a request arriving while the dialog is up sees it; the
            // finally clears it even when showing or handling throws.
            _isShowing = true;
            try
            {
                // Created before subscribing so the licence observer can close this exact
                // instance; a close triggered that way reports Cancel and opens nothing.
                var dialog = new ProUpsellDialog(feature, localizer);
                // Close the moment the store gains the licence.
                using var gained = licenses.StateChanged
                    .ObserveOn(ReactiveUI.RxSchedulers.MainThreadScheduler)
                    .Where(state => Owns(licenses, feature))
                    .Take(1)
                    .Subscribe(_ => dialog.Close(ProUpsellAction.Cancel));

                // The subscription above is disposed only after the chosen action has been
                // handled, so a licence gained during checkout still closes nothing further but
                // cannot fire twice because of Take(1).
                var action = await dialog.ShowDialog<ProUpsellAction>(owner);
                await HandleActionAsync(
                    action,
                    tier => OpenCheckoutAsync(tier),
                    () => OpenLicensePreferences(owner.DataContext as MainViewModel));
            }
            finally
            {
                _isShowing = false;
            }
        }

        /// <summary>Whether the store holds the licence this feature belongs to.</summary>
        internal static bool Owns(ILicenseService licenses, GatedFeature feature) =>
            licenses.CanUse(feature) && !licenses.State.IsTrial;

        /// <summary>
        /// Opens a paid checkout. A Business request from a holder who can upgrade goes through the
        /// licence service's upgrade; everything else goes to the checkout endpoint.
        /// </summary>
        /// <remarks>
        /// LemonSqueezy has no per-variant checkout page in this workspace, so personal and business
        /// purchases share the control-plane-owned checkout route with a tier query parameter.
        /// </remarks>
        public async Task OpenCheckoutAsync(LicenseTier tier = LicenseTier.Personal)
        {
            // Like ShowAsync, callers on other threads are marshalled so the launcher and toast
            // run on the UI thread.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                await Dispatcher.UIThread.InvokeAsync(() => OpenCheckoutAsync(tier));
                return;
            }

            await RouteCheckoutAsync(
                licenses,
                checkoutEndpointProvider?.Invoke(),
                tier,
                LaunchUriAsync,
                ShowCheckoutOpenedToast);
        }

        // The shared file launcher owns the host-specific open call; without one nothing is opened.
        private static Task<bool> LaunchUriAsync(Uri uri) =>
            Locator.Current.GetService<IFileLauncher>()?.OpenUriAsync(uri)
            ?? Task.FromResult(false);

        internal static async Task RouteCheckoutAsync(
            ILicenseService licenses,
            Uri? checkoutEndpoint,
            LicenseTier tier,
            Func<Uri, Task<bool>> launch,
            Action opened)
        {
            // An upgrade always returns here, even when it fails to open, so it never falls back
            // to the plain checkout endpoint.
            if (RoutesToUpgrade(licenses.State, tier))
            {
                if (await licenses.OpenUpgradeAsync(launch))
                {
                    opened();
                }

                return;
            }

            // With no endpoint configured a non-upgrade request opens nothing and shows no notice.
            if (checkoutEndpoint is not null)
            {
                await LaunchCheckoutAsync(checkoutEndpoint, tier, launch, opened);
            }
        }

        /// <summary>
        /// The single predicate deciding whether a purchase request is an upgrade, routed through
        /// <see cref="ILicenseService.OpenUpgradeAsync"/>.
        /// </summary>
        internal static bool RoutesToUpgrade(LicenseState state, LicenseTier requested) =>
            requested == LicenseTier.Business && state.CanUpgradeToBusiness;

        /// <summary>
        /// Opens the preferences window on its License tab. A missing main view model or a command
        /// that is not wired is a successful no-op.
        /// </summary>
        internal static void OpenLicensePreferences(MainViewModel? main) =>
            main?.PreferencesCommand?.Execute(PreferencesSection.License);

        internal static async Task LaunchCheckoutAsync(
            Uri checkoutEndpoint,
            LicenseTier tier,
            Func<Uri, Task<bool>> launchCheckout,
            Action checkoutOpened)
        {
            // The success notice appears only when the launcher reports the page opened; a missing
            // launcher yields false.
            if (await launchCheckout(CheckoutUri(checkoutEndpoint, tier)))
            {
                checkoutOpened();
            }
        }

        internal static Uri CheckoutUri(Uri checkoutEndpoint, LicenseTier tier)
        {
            // Only paid tiers map to a query value; any other tier throws before anything is
            // launched.
            var tierValue = tier switch
            {
                LicenseTier.Personal => "personal",
                LicenseTier.Business => "business",
                _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, "Only paid tiers are sold.")
            };
            var existingQuery = checkoutEndpoint.Query.TrimStart('?');
            var tierQuery = $"tier={tierValue}";
            var builder = new UriBuilder(checkoutEndpoint)
            {
                Query = existingQuery.Length == 0
                    ? tierQuery
                    : $"{existingQuery}&{tierQuery}"
            };
            return builder.Uri;
        }

        private void ShowCheckoutOpenedToast() =>
            toasts?.Show(new ToastRequest
            {
                Title = localizer.GetString("Pro.Checkout.Toast.Title"),
                Message = localizer.GetString("Pro.Checkout.Toast.Message"),
                Severity = ToastSeverity.Success,
                Duration = null,
                Urgency = ToastUrgency.Polite
            });

        internal static async Task HandleActionAsync(
            ProUpsellAction action,
            Func<LicenseTier, Task> openCheckout,
            Action enterLicense)
        {
            // A paid-tier action wins over every other action; Cancel and other non-tier actions
            // other than EnterLicense do nothing.
            if (action.Tier() is { } tier)
            {
                await openCheckout(tier);
            }
            else if (action == ProUpsellAction.EnterLicense)
            {
                enterLicense();
            }
        }
    }
}
