/*
 * Lays out licensing. A public service exposes the current LicenseState, pushes later states
 * through an observable, checks gated features, and has members for activation, deactivation,
 * proof checkout and upgrade. Internal contracts split this into a remote transport, a local store
 * for the saved license and trial operation id, a proof validator and runtime configuration
 * loading.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Services.Licensing;

public enum GatedFeature
{
    StructuredExport = 0,
    CleanOutput = 1,
    HotFolders = 2,
    ReplaceOriginal = 3,
    Cli = 4,
    NameTokens = 5,
}

/// <summary>
/// Has the same signature as ILicenseRuntimeConfigurationSource, so one class can satisfy both
/// interfaces with a single LoadAsync.
/// </summary>
internal interface ILicenseRuntimeConfigurationProvider
{
    Task<LicenseRuntimeConfiguration> LoadAsync(CancellationToken ct = default);
}

internal interface ILicenseRuntimeConfigurationSource
{
    Task<LicenseRuntimeConfiguration> LoadAsync(CancellationToken ct = default);
}

public interface ILicenseService
{
    LicenseState State { get; }
    IObservable<LicenseState> StateChanged { get; }
    /// <summary>
    /// A Task rather than an event, so callers can await it, including after it has completed.
    /// </summary>
    Task FirstStatePublished { get; }
    bool CanUse(GatedFeature feature);
    Task RefreshAsync(CancellationToken ct = default);
    Task CheckOutProofAsync(CancellationToken ct = default);
    Task PickUpUpgradeIfLinkOpenedAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes the way to open a Uri as a delegate returning Task&lt;bool&gt;, so the caller decides
    /// how the link is launched.
    /// </summary>
    Task<bool> OpenUpgradeAsync(Func<Uri, Task<bool>> launchUri, CancellationToken ct = default);
    Task<LicenseOperationResult> ActivateAsync(string licenseKey, CancellationToken ct = default);
    Task<LicenseOperationResult> DeactivateCurrentMachineAsync(CancellationToken ct = default);
    Task<LicenseMachineListResult> ListMachinesAsync(CancellationToken ct = default);
    Task<LicenseOperationResult> DeactivateMachineAsync(string machineId, CancellationToken ct = default);
}

/// <summary>
/// Unlike ILicenseService, every method here requires an explicit CancellationToken, since none has
/// a default.
/// </summary>
internal interface ILicenseTransport
{
    bool IsConfigured { get; }
    Task<TrialStartResult> StartTrialAsync(Guid operationId, MachineIdentity machine, CancellationToken ct);
    Task<LicenseTransportActivation> ActivateAsync(string licenseKey, MachineIdentity machine, CancellationToken ct);
    Task<LicenseTransportProof> RenewProofAsync(string licenseKey, string machineId, CancellationToken ct);
    Task<LicenseMachineListResult> ListMachinesAsync(string licenseKey, string currentMachineFingerprint, CancellationToken ct);
    Task<LicenseOperationResult> DeactivateMachineAsync(string licenseKey, string machineId, CancellationToken ct);
}

internal interface ILocalLicenseStore
{
    Task<LocalLicense> LoadAsync(CancellationToken ct);
    Task SaveAsync(LocalLicense license, CancellationToken ct);
    Task ClearAsync(CancellationToken ct);
    /// <summary>
    /// Guid? lets the store report with null that no id is saved. The saved id has the same type as
    /// the operationId that StartTrialAsync takes.
    /// </summary>
    Task<Guid?> LoadTrialOperationAsync(CancellationToken ct);
    Task SaveTrialOperationAsync(Guid operationId, CancellationToken ct);
}

internal interface IMachineProofValidator
{
    /// <summary>
    /// The current time is passed in rather than read inside, so the caller fixes the instant the
    /// certificate is checked against.
    /// </summary>
    MachineProofValidation Validate(string certificate, string expectedMachineFingerprint, DateTimeOffset now);
}

public interface IProUpsellService
{
    Task ShowAsync(GatedFeature feature);
    /// <summary>
    /// Tier defaults to Personal when the caller omits it.
    /// </summary>
    Task OpenCheckoutAsync(LicenseTier tier = LicenseTier.Personal);
}

internal enum LicenseBackendContract
{
    Legacy = 0,
    AppScoped = 1,
}

public enum LicenseFailure
{
    None = 0,
    InvalidKey = 1,
    Suspended = 2,
    ActivationLimitReached = 3,
    ProofAuthenticityFailed = 4,
    ServerUnavailable = 5,
    DeactivationCooldown = 6,
    NotConfigured = 7,
}

public static class LicenseHttpClientNames
{
    public const string Keygen = "License.Keygen";
    public const string Backend = "License.Backend";
}

public enum LicenseProofState
{
    None = 0,
    Valid = 1,
    GracePeriod = 2,
    Lapsed = 3,
}

public enum LicenseTier
{
    Free = 0,
    Personal = 1,
    Business = 2,
}

internal enum MachineProofStatus
{
    Valid = 0,
    Expired = 1,
    WrongMachine = 2,
    Invalid = 3,
}

internal enum TrialStartFailure
{
    None = 0,
    Consumed = 1,
    Unavailable = 2,
    InvalidRequest = 3,
    InvalidGrant = 4,
}
