/*
 * Decides which licence tier applies on this machine, exposes it as an observable state and
 * performs every licence-server operation. With a transport, construction starts a background
 * refresh that does one of three things: retries a pending key, starts a trial when no licence is
 * stored, or evaluates the stored machine proof and renews it. FirstStatePublished completes once
 * that attempt ends, whether it worked or not. Every operation that reads the store or calls the
 * server waits on one semaphore, so activation, renewal, trial start and deactivation never
 * interleave. EvaluateAsync alone turns a proof certificate into a state, and every resulting
 * state reaches subscribers through Publish.
 */
using System.Net.Http;
using System.Text.Json;
using Core.Platform;
using NLog;
using ReactiveUI.Primitives.Signals;

namespace Core.Services.Licensing;

/// <summary>
/// The licence the program runs under. Without a transport (no licensing configuration) it is the
/// Free-only service: it holds one state and refuses every licence operation as NotConfigured.
/// With one, the tier comes only from a machine file the proof validator accepts for this machine.
/// </summary>
public sealed class LicenseService : ILicenseService, IDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>How long an expired paid proof keeps its features while it cannot be renewed.</summary>
    private static readonly TimeSpan ProofGracePeriod = TimeSpan.FromDays(14);
    /// <summary>
    /// Null only in the two no-server constructors; the store and fingerprint provider are set
    /// together with it, which is why later code dereferences them with ! once the transport check
    /// has passed.
    /// </summary>
    private readonly ILicenseTransport? _transport;
    private readonly ILocalLicenseStore? _store;
    private readonly IMachineFingerprintProvider? _machine;
    /// <summary>
    /// May be null even when a transport exists; EvaluateAsync then always yields Free with
    /// ProofAuthenticityFailed, so no licence can be activated or kept.
    /// </summary>
    private readonly IMachineProofValidator? _validator;
    private readonly TimeProvider _time;
    /// <summary>
    /// Held as a delegate so CheckoutEndpoint is computed on each read; the no-server constructors
    /// build a new Uri from the build configuration every time.
    /// </summary>
    private readonly Func<Uri?> _checkoutEndpoint;
    private readonly Uri? _upgradeEndpoint;
    private readonly BehaviorSignal<LicenseState> _state;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting FirstStatePublished from running inline
    /// inside PublishFirstStateAsync's finally block.
    /// </summary>
    private readonly TaskCompletionSource _firstState = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Allows one licence operation at a time; the public methods take it, and the private Core
    /// methods assume it is already held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>The key whose activation found every seat taken; freeing a seat retries it.</summary>
    private string? _pendingKey;
    /// <summary>
    /// Set by OpenUpgradeAsync and consumed once by PickUpUpgradeIfLinkOpenedAsync.
    /// </summary>
    private bool _upgradeLinkOpened;
    /// <summary>
    /// Kept only in memory, so a new instance asks for a trial again; the trial operation id, by
    /// contrast, persists in the store.
    /// </summary>
    private bool _trialRefused;

    /// <summary>The Free-only service.</summary>
    public LicenseService()
        : this(LicenseState.Free)
    {
    }

    /// <summary>A service that holds <paramref name="state"/> and has no licence server.</summary>
    public LicenseService(LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        _time = TimeProvider.System;
        _checkoutEndpoint = () => new Uri(LicenseBuildConfiguration.CheckoutEndpoint);
        _state = new BehaviorSignal<LicenseState>(state);
        // The state is known at construction, so FirstStatePublished is already complete.
        _firstState.SetResult();
    }

    internal LicenseService(
        ILicenseTransport transport,
        ILocalLicenseStore store,
        IMachineFingerprintProvider machine,
        IMachineProofValidator? validator,
        TimeProvider? time,
        Func<Uri?> checkoutEndpoint,
        Uri? upgradeEndpoint)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(checkoutEndpoint);
        _transport = transport;
        _store = store;
        _machine = machine;
        _validator = validator;
        _time = time ?? TimeProvider.System;
        _checkoutEndpoint = checkoutEndpoint;
        _upgradeEndpoint = upgradeEndpoint;
        _state = new BehaviorSignal<LicenseState>(LicenseState.Free);
        // Started without awaiting; PublishFirstStateAsync catches its own failures, and State
        // reads Free until the first refresh publishes.
        _ = PublishFirstStateAsync();
    }

    public LicenseState State => _state.Value;
    public IObservable<LicenseState> StateChanged => _state;
    public Task FirstStatePublished => _firstState.Task;
    public Uri? CheckoutEndpoint => _checkoutEndpoint();

    /// <summary>
    /// Throws when the production licensing configuration (fixed endpoints, pinned public key)
    /// cannot be loaded.
    /// </summary>
    public static void VerifyProductionConfiguration() => _ = LicenseBuildConfiguration.Load();

    public static Task<LicenseService> CreateConfiguredAsync(
        IPlatformMachineIdentitySource machineIdentitySource,
        IHttpClientFactory httpClientFactory,
        CancellationToken ct = default)
        => LicenseServiceFactory.CreateAsync(machineIdentitySource, httpClientFactory, ct);

    /// <summary>
    /// Reads the current state, so a proof in its grace period still unlocks its tier's features.
    /// </summary>
    public bool CanUse(GatedFeature feature) => EntitlementRegistry.IsAllowed(State.Tier, feature);

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (_transport is null)
            return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A key waiting for a free seat takes precedence over the stored licence; the refresh
            // only retries it. Example: an activation fails with ActivationLimitReached, the user
            // frees a seat through DeactivateMachineAsync, and the next refresh activates the key.
            if (_pendingKey is { } pendingKey)
            {
                LicenseOperationResult retried = await ActivateCoreAsync(pendingKey, ct).ConfigureAwait(false);
                if (!retried.Succeeded)
                    Publish(State with { ActivationFailure = retried.Failure });
                return;
            }

            LocalLicense license = await _store!.LoadAsync(ct).ConfigureAwait(false);
            // LoadAsync returns a licence with an empty key when nothing is stored, so the only
            // path here is a trial request.
            if (license.LicenseKey.Length == 0)
            {
                await StartTrialCoreAsync(ct).ConfigureAwait(false);
                return;
            }

            LicenseState state = await EvaluateAsync(license, ct).ConfigureAwait(false);
            // Only an expired proof goes to the server; a valid one is trusted until it expires.
            if (state.ProofState is LicenseProofState.GracePeriod or LicenseProofState.Lapsed)
                state = await RenewCoreAsync(license, state, ct).ConfigureAwait(false);
            Publish(state);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Unlike RefreshAsync, this asks the server for a fresh proof even while the stored one is
    /// valid, which is how a tier changed on the server reaches this machine before expiry.
    /// </summary>
    public async Task CheckOutProofAsync(CancellationToken ct = default)
    {
        if (_transport is null)
            return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            LocalLicense license = await _store!.LoadAsync(ct).ConfigureAwait(false);
            if (license.LicenseKey.Length == 0)
                return;
            LicenseState current = await EvaluateAsync(license, ct).ConfigureAwait(false);
            // When renewal fails, the evaluated state is published with the failure attached, so
            // the tier already held stays in force.
            Publish(await RenewCoreAsync(license, current, ct).ConfigureAwait(false));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task PickUpUpgradeIfLinkOpenedAsync(CancellationToken ct = default)
    {
        if (!_upgradeLinkOpened)
            return;
        // Cleared before the checkout, so a failed or cancelled checkout is not repeated by the
        // next call.
        _upgradeLinkOpened = false;
        await CheckOutProofAsync(ct).ConfigureAwait(false);
    }

    public async Task<bool> OpenUpgradeAsync(Func<Uri, Task<bool>> launchUri, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(launchUri);
        // Returns false without launching anything when no upgrade endpoint is configured or the
        // current state does not allow an upgrade.
        if (_upgradeEndpoint is null || !State.CanUpgradeToBusiness)
            return false;
        ct.ThrowIfCancellationRequested();
        bool opened = await launchUri(_upgradeEndpoint).ConfigureAwait(false);
        // The upgraded licence arrives with the next proof, fetched when the user comes back.
        _upgradeLinkOpened |= opened;
        // The |= keeps the flag set when an earlier launch succeeded and this one did not.
        return opened;
    }

    public async Task<LicenseOperationResult> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        if (_transport is null)
            return LicenseOperationResult.NotConfigured;
        // A blank key is rejected before waiting for the gate; surrounding whitespace is trimmed
        // before activation.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new LicenseOperationResult(LicenseFailure.InvalidKey);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ActivateCoreAsync(licenseKey.Trim(), ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LicenseOperationResult> DeactivateCurrentMachineAsync(CancellationToken ct = default)
    {
        if (_transport is null)
            return LicenseOperationResult.NotConfigured;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            LocalLicense license = await _store!.LoadAsync(ct).ConfigureAwait(false);
            if (license.LicenseKey.Length == 0)
                return new LicenseOperationResult(LicenseFailure.InvalidKey);
            // The server seat is released first; the local licence is cleared only after the
            // server reports success, so a failed call leaves this machine licensed.
            LicenseOperationResult result = await _transport
                .DeactivateMachineAsync(license.LicenseKey, license.MachineId, ct).ConfigureAwait(false);
            if (result.Succeeded)
                await ForgetAsync(ct).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LicenseMachineListResult> ListMachinesAsync(CancellationToken ct = default)
    {
        if (_transport is null)
            return LicenseMachineListResult.NotConfigured;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Prefers the pending key, so the machines of a key whose seats are all taken can be
            // listed and one of them freed.
            string? key = await CurrentKeyAsync(ct).ConfigureAwait(false);
            // With no key there is nothing to list: an empty list and no failure.
            if (key is null)
                return new LicenseMachineListResult([], LicenseFailure.None);
            MachineIdentity machine = await _machine!.GetAsync(ct).ConfigureAwait(false);
            return await _transport.ListMachinesAsync(key, machine.Fingerprint, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LicenseOperationResult> DeactivateMachineAsync(string machineId, CancellationToken ct = default)
    {
        if (_transport is null)
            return LicenseOperationResult.NotConfigured;
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string? key = await CurrentKeyAsync(ct).ConfigureAwait(false);
            if (key is null)
                return new LicenseOperationResult(LicenseFailure.InvalidKey);
            LicenseOperationResult result = await _transport.DeactivateMachineAsync(key, machineId, ct).ConfigureAwait(false);
            // Freeing this machine's own seat also forgets the local licence, while freeing
            // another machine keeps it; with only a pending key the stored machine id is empty and
            // cannot match the non-blank id.
            LocalLicense stored = await _store!.LoadAsync(ct).ConfigureAwait(false);
            if (result.Succeeded && stored.MachineId == machineId)
                await ForgetAsync(ct).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _state.Dispose();
        (_transport as IDisposable)?.Dispose();
        _gate.Dispose();
    }

    private async Task PublishFirstStateAsync()
    {
        try
        {
            // Runs without a cancellation token, so only a failure ends it early.
            await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any exception except OutOfMemoryException is logged and the initial Free state stays
            // published.
            Log.Warn(exception, "The first licence state could not be read; staying on Free");
        }
        finally
        {
            // Completes on every path, so nothing awaiting FirstStatePublished can wait forever.
            _firstState.TrySetResult();
        }
    }

    private async Task<LicenseOperationResult> ActivateCoreAsync(string key, CancellationToken ct)
    {
        MachineIdentity machine = await _machine!.GetAsync(ct).ConfigureAwait(false);
        LicenseTransportActivation activation = await _transport!.ActivateAsync(key, machine, ct).ConfigureAwait(false);
        if (!activation.Succeeded)
        {
            // Only a full activation limit remembers the key for a retry; any other failure also
            // drops an earlier pending key.
            _pendingKey = activation.Failure == LicenseFailure.ActivationLimitReached ? key : null;
            return new LicenseOperationResult(activation.Failure);
        }

        // Cleared before the proof request, so a later proof failure leaves the key neither
        // pending nor stored.
        _pendingKey = null;
        LicenseTransportProof proof = await _transport.RenewProofAsync(key, activation.MachineId!, ct).ConfigureAwait(false);
        if (!proof.Succeeded)
            return new LicenseOperationResult(proof.Failure);
        var license = new LocalLicense(key, activation.MachineId!, proof.Certificate!);
        LicenseState state = await EvaluateAsync(license, ct).ConfigureAwait(false);
        // A proof this machine cannot verify is never stored, whatever the server said.
        if (state.ProofState != LicenseProofState.Valid)
            return new LicenseOperationResult(LicenseFailure.ProofAuthenticityFailed);
        // Saved before publishing, so subscribers learn of the new tier only after its licence is
        // on disk.
        await _store!.SaveAsync(license, ct).ConfigureAwait(false);
        Publish(state);
        return LicenseOperationResult.Success;
    }

    private async Task StartTrialCoreAsync(CancellationToken ct)
    {
        // Once a trial has been refused in this instance, later refreshes publish Free without
        // asking the server.
        if (_trialRefused)
        {
            Publish(LicenseState.Free);
            return;
        }

        MachineIdentity machine = await _machine!.GetAsync(ct).ConfigureAwait(false);
        // The operation id is saved before the request, so a retry after a lost answer asks for
        // the same trial instead of a second one.
        Guid operationId = await _store!.LoadTrialOperationAsync(ct).ConfigureAwait(false) ?? Guid.NewGuid();
        await _store.SaveTrialOperationAsync(operationId, ct).ConfigureAwait(false);
        TrialStartResult result;
        // Network errors, unreadable answers and a TaskCanceledException the caller did not
        // request publish Free without setting _trialRefused, so the next refresh retries with the
        // same operation id; cancellation by the caller propagates.
        try
        {
            result = await _transport!.StartTrialAsync(operationId, machine, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or InvalidOperationException
                                              || exception is TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log.Warn(exception, "Starting the trial failed");
            Publish(LicenseState.Free);
            return;
        }

        if (result.Grant is { } grant)
        {
            var license = new LocalLicense(grant.LicenseKey, grant.MachineId, grant.MachineProof);
            LicenseState state = await EvaluateAsync(license, ct).ConfigureAwait(false);
            // A grant is kept only if its proof verifies on this machine and carries a trial end
            // date.
            if (state.ProofState == LicenseProofState.Valid && state.IsTrial)
            {
                await _store.SaveAsync(license, ct).ConfigureAwait(false);
                Publish(state);
                return;
            }
            Log.Warn("The trial grant's machine proof was refused");
        }
        else
        {
            Log.Info("No trial was granted; failure={0}", result.Failure);
        }

        // A failure value of Unavailable leaves the trial open to a retry on the next refresh; any
        // other value reaching here blocks trial requests for the life of this instance, including
        // when a grant's proof was refused.
        _trialRefused = result.Failure is not TrialStartFailure.Unavailable;
        Publish(LicenseState.Free);
    }

    private async Task<LicenseState> RenewCoreAsync(LocalLicense license, LicenseState current, CancellationToken ct)
    {
        LicenseTransportProof proof = await _transport!
            .RenewProofAsync(license.LicenseKey, license.MachineId, ct).ConfigureAwait(false);
        if (!proof.Succeeded)
            return current with { ActivationFailure = proof.Failure };
        LocalLicense renewed = license with { ProofCertificate = proof.Certificate! };
        LicenseState state = await EvaluateAsync(renewed, ct).ConfigureAwait(false);
        // A renewed proof that evaluation refuses carries a failure and is not saved, leaving the
        // previous proof on disk.
        if (state.ActivationFailure == LicenseFailure.None)
            await _store!.SaveAsync(renewed, ct).ConfigureAwait(false);
        return state;
    }

    /// <summary>
    /// The state a stored licence gives on this machine, decided by the validator alone.
    /// </summary>
    private async Task<LicenseState> EvaluateAsync(LocalLicense license, CancellationToken ct)
    {
        // Without a validator no proof can be trusted.
        if (_validator is null)
            return LicenseState.Free with { ActivationFailure = LicenseFailure.ProofAuthenticityFailed };
        DateTimeOffset now = _time.GetUtcNow();
        MachineIdentity machine = await _machine!.GetAsync(ct).ConfigureAwait(false);
        MachineProofValidation proof = _validator.Validate(license.ProofCertificate, machine.Fingerprint, now);
        // A licence activated under the older identifier still belongs to this machine.
        if (proof.Status == MachineProofStatus.WrongMachine
            && await _machine.GetLegacyFingerprintAsync(ct).ConfigureAwait(false) is { } legacy)
            proof = _validator.Validate(license.ProofCertificate, legacy, now);

        switch (proof.Status)
        {
            case MachineProofStatus.Valid:
                // TrialLicenseId is filled only for trial proofs, because it is null whenever the
                // proof has no trial end.
                return new LicenseState(proof.Tier, LicenseProofState.Valid, proof.ExpiresAt)
                {
                    TrialExpiresAt = proof.TrialExpiresAt,
                    TrialLicenseId = proof.TrialExpiresAt is null ? null : proof.LicenseId
                };
            // Checked before the grace cases, so an ended trial never gets a grace period; it
            // falls to Free but keeps its end date, with TrialEnded set.
            case MachineProofStatus.Expired when proof.TrialExpiresAt is { } trialEnd && now >= trialEnd:
                return LicenseState.Free with { TrialExpiresAt = trialEnd, TrialEnded = true };
            // Example: a proof that expired 3 days ago is still within the 14 days, so it keeps
            // its tier as GracePeriod; at 15 days the next case makes it Lapsed.
            case MachineProofStatus.Expired when now < proof.ExpiresAt + ProofGracePeriod:
                return new LicenseState(proof.Tier, LicenseProofState.GracePeriod, proof.ExpiresAt)
                {
                    TrialExpiresAt = proof.TrialExpiresAt,
                    TrialLicenseId = proof.TrialExpiresAt is null ? null : proof.LicenseId
                };
            case MachineProofStatus.Expired:
                return LicenseState.Lapsed with { ProofExpiresAt = proof.ExpiresAt };
            default:
                // Every other status ends up here, including WrongMachine after the legacy
                // fingerprint has also failed.
                Log.Warn("The stored machine proof was refused; status={0}", proof.Status);
                return LicenseState.Free with { ActivationFailure = LicenseFailure.ProofAuthenticityFailed };
        }
    }

    private async Task<string?> CurrentKeyAsync(CancellationToken ct)
    {
        // Matches RefreshAsync: a key waiting for a free seat comes before the stored one.
        if (_pendingKey is not null)
            return _pendingKey;
        LocalLicense license = await _store!.LoadAsync(ct).ConfigureAwait(false);
        return license.LicenseKey.Length == 0 ? null : license.LicenseKey;
    }

    private async Task ForgetAsync(CancellationToken ct)
    {
        // The store keeps the trial operation id when it clears the licence, so forgetting a
        // licence does not allow a second trial.
        await _store!.ClearAsync(ct).ConfigureAwait(false);
        Publish(LicenseState.Free);
    }

    /// <summary>
    /// Every state change in this class passes through here.
    /// </summary>
    private void Publish(LicenseState state) => _state.OnNext(state);
}
