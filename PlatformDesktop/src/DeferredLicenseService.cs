/*
 * Stands in for the license service until Initialize supplies the real one, then forwards calls to
 * it. Until then, State reports Free, CheckoutEndpoint is null, PickUpUpgradeIfLinkOpenedAsync
 * completes at once, and the other operations throw InvalidOperationException. StateChanged
 * follows a signal that starts at Free and then mirrors the inner service, so subscribers keep one
 * stream across the handover.
 */
using Core.Services.Licensing;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;

namespace Platform.Desktop;

/// <summary>
/// A facade that becomes the real <see cref="ILicenseService"/> once <see cref="Initialize"/> is called.
/// </summary>
internal sealed class DeferredLicenseService : ILicenseService, IDisposable
{
    private readonly IObservable<LicenseState> _stateChanged;

    private ILicenseService? _inner;
    private IDisposable? _innerState;
    private readonly BehaviorSignal<LicenseState> _state = new(LicenseState.Free);
    /// <summary>
    /// Receives the inner service's own FirstStatePublished task; RunContinuationsAsynchronously
    /// keeps awaiters from running inline inside Initialize.
    /// </summary>
    private readonly TaskCompletionSource<Task> _innerFirstState =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public DeferredLicenseService()
    {
        // Repeats are dropped, so pushing a current state equal to the held one, such as Free then
        // Free, emits nothing.
        _stateChanged = _state.DistinctUntilChanged();
        // Unwrap completes only when the inner service's task completes, not merely when
        // Initialize runs.
        FirstStatePublished = _innerFirstState.Task.Unwrap();
    }

    public LicenseState State => Volatile.Read(ref _inner)?.State ?? LicenseState.Free;
    public IObservable<LicenseState> StateChanged => _stateChanged;
    public Task FirstStatePublished { get; }
    public Uri? CheckoutEndpoint => Volatile.Read(ref _inner) is LicenseService service
        ? service.CheckoutEndpoint
        : null;

    public bool CanUse(GatedFeature feature) => RequireInner().CanUse(feature);
    public Task RefreshAsync(CancellationToken ct = default) => RequireInner().RefreshAsync(ct);
    public Task CheckOutProofAsync(CancellationToken ct = default) =>
        RequireInner().CheckOutProofAsync(ct);
    public Task PickUpUpgradeIfLinkOpenedAsync(CancellationToken ct = default) =>
        Volatile.Read(ref _inner)?.PickUpUpgradeIfLinkOpenedAsync(ct) ?? Task.CompletedTask;
    public Task<bool> OpenUpgradeAsync(
        Func<Uri, Task<bool>> launchUri,
        CancellationToken ct = default) => RequireInner().OpenUpgradeAsync(launchUri, ct);
    public Task<LicenseOperationResult> ActivateAsync(
        string licenseKey,
        CancellationToken ct = default) => RequireInner().ActivateAsync(licenseKey, ct);
    public Task<LicenseOperationResult> DeactivateCurrentMachineAsync(CancellationToken ct = default) =>
        RequireInner().DeactivateCurrentMachineAsync(ct);
    public Task<LicenseMachineListResult> ListMachinesAsync(CancellationToken ct = default) =>
        RequireInner().ListMachinesAsync(ct);
    public Task<LicenseOperationResult> DeactivateMachineAsync(
        string machineId,
        CancellationToken ct = default) => RequireInner().DeactivateMachineAsync(machineId, ct);

    public void Initialize(ILicenseService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        // Sets the inner service only if none is set yet, so a second call, even a concurrent one,
        // throws instead of replacing it.
        if (Interlocked.CompareExchange(ref _inner, service, null) is not null)
        {
            throw new InvalidOperationException("The deferred license service is already initialized.");
        }

        _innerState?.Dispose();
        // Subscribing before pushing the current State means a change raised in between is not
        // lost; any duplicate is filtered above.
        _innerState = service.StateChanged.Subscribe(state => _state.OnNext(state));
        _state.OnNext(service.State);
        _innerFirstState.SetResult(service.FirstStatePublished);
    }

    public void Dispose()
    {
        // Unsubscribes before disposing the signal so nothing is pushed into it afterwards.
        _innerState?.Dispose();
        _state.Dispose();
        (Volatile.Read(ref _inner) as IDisposable)?.Dispose();
    }

    private ILicenseService RequireInner() =>
        Volatile.Read(ref _inner)
        ?? throw new InvalidOperationException("The desktop license service is not initialized.");
}
