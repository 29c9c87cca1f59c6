/*
 * Shows toast notifications through one WindowNotificationManager per attached top-level window.
 * Show validates a request on the caller's thread, returns a new handle and, when a ProgressId is
 * given, subscribes to progress messages. Display, dismissal and attachment are then run through
 * Dispatch on the UI thread. With no current window, requests wait in a pending list that
 * AttachCore replays once a window is attached. User close, Dismiss and window close all end in
 * RemoveActive, which disposes the toast's progress subscription.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using Core.Controls;
using Core.Localization;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;

namespace Core.Services.Notifications;

/// <summary>Displays Avalonia window notifications hosted by attached top-level windows.</summary>
public sealed class AvaloniaToastService : IToastService
{
    /// <summary>
    /// Applied as MaxItems to every window's manager.
    /// </summary>
    internal const int MaximumVisibleToasts = 3;

    /// <summary>
    /// Keeps the Closed handler beside the manager so DetachCore can unsubscribe the same delegate
    /// instance.
    /// </summary>
    private readonly Dictionary<TopLevel, HostedManager> _managers = [];
    /// <summary>
    /// Toasts shown on a manager, keyed by handle; removing an entry is what disposes its progress
    /// state.
    /// </summary>
    private readonly Dictionary<ToastHandle, ActiveToast> _active = [];
    /// <summary>
    /// Requests shown while no manager was current; replayed in insertion order.
    /// </summary>
    private readonly List<PendingToast> _pending = [];
    private ILocalizationService _localizer;
    /// <summary>
    /// Manager of the most recently attached host, which receives new toasts; reset to null when
    /// that host closes, so later toasts queue as pending.
    /// </summary>
    private WindowNotificationManager? _currentManager;
    private readonly IMessageBus _messageBus;

    public AvaloniaToastService(ILocalizationService localizer, IMessageBus? messageBus = null)
    {
        _localizer = localizer;
        _messageBus = messageBus ?? MessageBus.Current;
    }

    /// <summary>Attaches a host window and replays notifications emitted before its first visual tree exists.</summary>
    public void Attach(TopLevel host) => Dispatch(() => AttachCore(host));

    /// <summary>
    /// Used when a view may not yet be in a window; attaches at once if it is, otherwise waits.
    /// </summary>
    internal void Attach(Control host)
    {
        // A normal application window is already available when its view has joined the tree.
        if (TopLevel.GetTopLevel(host) is { } topLevel)
        {
            Attach(topLevel);
            return;
        }

        // The view model may load notifications while the view is initializing; wait for its existing visual tree root.
        void AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // If the view joins a tree without a top-level, the handler stays subscribed and tries
            // again on the next attachment.
            if (TopLevel.GetTopLevel(host) is not { } hostedTopLevel)
            {
                return;
            }

            // Unsubscribing first makes the deferred attach happen at most once per call.
            host.AttachedToVisualTree -= AttachedToVisualTree;
            Attach(hostedTopLevel);
        }

        host.AttachedToVisualTree += AttachedToVisualTree;
    }

    public ToastHandle Show(ToastRequest request)
    {
        // Validation throws synchronously on the caller's thread, before anything is dispatched or
        // subscribed.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Message);
        // A null duration means persistent; zero is accepted.
        if (request.Duration is { } duration && duration < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Toast duration cannot be negative.");
        }

        if (request.Actions.Any(action => string.IsNullOrWhiteSpace(action.Label) || action.Execute is null))
        {
            throw new ArgumentException("Toast actions require a label and callback.", nameof(request));
        }

        // The handle exists before the toast is displayed, so Dismiss can target a toast that is
        // still pending.
        var handle = ToastHandle.New();
        // Progress subscriptions are disposed with the card through the shared disposal state below.
        var progress = request.ProgressId is null ? null : new ProgressState();
        if (progress is not null)
        {
            // Drops updates for other ids and non-finite or out-of-range values: 42.7 is applied,
            // while 120 and NaN are ignored.
            progress.Subscription.Disposable = _messageBus.Listen<ToastProgressChanged>()
                .Where(update => update.ProgressId == request.ProgressId && double.IsFinite(update.Percentage)
                    && update.Percentage is >= 0 and <= 100)
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(update => Dispatch(() =>
                {
                    // Updates already queued when the toast closed must not touch the disposed
                    // state.
                    if (progress.IsClosed)
                    {
                        return;
                    }

                    // Stored even while the card does not exist yet, so ShowCore can apply the
                    // last value when the toast appears.
                    progress.Percentage = update.Percentage;
                    UpdateProgress(progress);
                }));
        }

        Dispatch(() => ShowCore(handle, request, progress));
        return handle;
    }

    public void Dismiss(ToastHandle handle) => Dispatch(() => DismissCore(handle));

    public void DismissPersistent() => Dispatch(DismissPersistentCore);

    /// <summary>
    /// Attaching a known host reuses its manager and only makes it current again.
    /// </summary>
    private void AttachCore(TopLevel host)
    {
        if (!_managers.TryGetValue(host, out var hosted))
        {
            var manager = new WindowNotificationManager(host);
            manager.MaxItems = MaximumVisibleToasts;
            manager.Position = NotificationPosition.TopRight;

            EventHandler closedHandler = (_, _) => DetachCore(host);
            host.Closed += closedHandler;

            hosted = new HostedManager(manager, closedHandler);
            _managers.Add(host, hosted);
        }

        _currentManager = hosted.Manager;
        // Snapshot before replay, because the posted action runs later at Background priority.
        var pendingToasts = _pending.ToArray();
        if (pendingToasts.Length > 0)
        {
            // Let Avalonia materialize a newly attached window before replaying toasts emitted while logged out.
            Dispatcher.UIThread.Post(() =>
            {
                // Remove acts as the filter: entries dismissed meanwhile are skipped, and each
                // entry is replayed once. If no manager is current by then, ShowCore queues it
                // again.
                foreach (var pending in pendingToasts.Where(_pending.Remove))
                {
                    ShowCore(pending.Handle, pending.Request, pending.Progress);
                }
            }, DispatcherPriority.Background);
        }
    }

    private void DetachCore(TopLevel host)
    {
        if (!_managers.Remove(host, out var hosted))
        {
            return;
        }

        host.Closed -= hosted.ClosedHandler;
        if (ReferenceEquals(_currentManager, hosted.Manager))
        {
            _currentManager = null;
        }

        // Copied to an array because RemoveActive changes the dictionary; progress subscriptions
        // are disposed before the cards are closed.
        foreach (var handle in _active.Where(pair => ReferenceEquals(pair.Value.Manager, hosted.Manager)).Select(pair => pair.Key).ToArray())
        {
            RemoveActive(handle);
        }

        hosted.Manager.CloseAll();
    }

    private void ShowCore(ToastHandle handle, ToastRequest request, ProgressState? progress)
    {
        // Notifications emitted before an application window exists must survive login and top-level replacement.
        if (_currentManager is not { } manager)
        {
            // The progress subscription stays live while pending, so percentages keep being
            // recorded.
            _pending.Add(new PendingToast(handle, request, progress));
            return;
        }

        manager.ApplyTemplate();

        // The severity text feeds the accessible name, so screen readers hear severity, title and
        // message together.
        var presentation = ToastSeverityPresentation.For(request.Severity);
        var severityText = _localizer.GetString(presentation.ResourceKey);
        var card = new ToastCard(
            request,
            presentation,
            _localizer.GetString("Common.Close"),
            _localizer.Format("Toast.AccessibleNameFormat", severityText, request.Title, request.Message),
            LiveSetting(request, presentation),
            () => DismissCore(handle));

        if (progress is not null)
        {
            progress.Card = card;
            UpdateProgress(progress);
        }

        // Registered before Show so the onClose callback finds the entry. Persistent toasts pass
        // TimeSpan.Zero, which Avalonia treats as no automatic expiry.
        _active.Add(handle, new ActiveToast(manager, card, request.Duration is null, progress));
        manager.Show(
            card,
            presentation.NotificationType,
            request.Duration ?? TimeSpan.Zero,
            onClick: null,
            onClose: () => RemoveActive(handle),
            ["app-toast"]);
    }

    private void DismissPersistentCore()
    {
        // Progress toasts are excluded even when they have no duration, so a running operation
        // keeps its card.
        foreach (var handle in _active.Where(pair => pair.Value.IsPersistent && pair.Value.Progress is null)
                     .Select(pair => pair.Key).ToArray())
        {
            DismissCore(handle);
        }

        // Copied to an array because DismissCore removes entries from the pending list.
        foreach (var pending in _pending.Where(pending => pending.Request.Duration is null && pending.Progress is null).ToArray())
        {
            DismissCore(pending.Handle);
        }
    }

    private void DismissCore(ToastHandle handle)
    {
        if (_active.TryGetValue(handle, out var active))
        {
            // Removing before Close makes the onClose callback's own RemoveActive a no-op.
            RemoveActive(handle);
            active.Manager.Close(active.Card);
            return;
        }

        // A handle that is neither active nor pending falls through without effect.
        foreach (var pending in _pending.Where(pending => pending.Handle == handle).ToArray())
        {
            pending.Progress?.Dispose();
            _ = _pending.Remove(pending);
        }
    }

    private void RemoveActive(ToastHandle handle)
    {
        if (_active.Remove(handle, out var active))
        {
            active.Progress?.Dispose();
        }
    }

    private void UpdateProgress(ProgressState progress)
    {
        if (progress.Percentage is { } percentage)
        {
            // The card gets the exact value, but the text gets a floored fraction: 42.7 becomes
            // 42, then 0.42.
            progress.Card?.SetProgress(percentage, _localizer.Format("Toast.ProgressPercentageFormat", Math.Floor(percentage) / 100));
        }
    }

    /// <summary>
    /// An explicit Polite or Assertive urgency wins; any other value uses the severity's default.
    /// </summary>
    private static AutomationLiveSetting LiveSetting(ToastRequest request, ToastSeverityPresentation presentation)
        => request.Urgency switch
        {
            ToastUrgency.Polite => AutomationLiveSetting.Polite,
            ToastUrgency.Assertive => AutomationLiveSetting.Assertive,
            _ => presentation.IsAssertiveByDefault ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite,
        };

    /// <summary>
    /// Runs inline on the UI thread, so calls made there take effect before returning; other
    /// threads post the action instead.
    /// </summary>
    private static void Dispatch(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.UIThread.Post(action);
        }
    }

    private sealed record HostedManager(WindowNotificationManager Manager, EventHandler ClosedHandler);

    private sealed record ActiveToast(
        WindowNotificationManager Manager,
        ToastCard Card,
        bool IsPersistent,
        ProgressState? Progress);

    private sealed record PendingToast(ToastHandle Handle, ToastRequest Request, ProgressState? Progress);

    /// <summary>
    /// Shared by the bus subscription, the pending entry and the active entry. Dispose sets
    /// IsClosed and clears Card, so later updates do nothing.
    /// </summary>
    private sealed class ProgressState : IDisposable
    {
        public ToastCard? Card { get; set; }
        public double? Percentage { get; set; }
        public MutableDisposable Subscription { get; } = new();
        public bool IsClosed { get; private set; }
        public void Dispose()
        {
            IsClosed = true;
            Subscription.Dispose();
            Card = null;
        }
    }
}
