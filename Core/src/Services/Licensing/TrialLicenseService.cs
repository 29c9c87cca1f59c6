/*
 * Holds the outcome of starting a trial: an optional grant with license, machine, expiry and proof
 * details, plus a failure value.
 */
namespace Core.Services.Licensing;

internal sealed record TrialLicenseGrant(
    string LicenseId,
    string LicenseKey,
    string MachineId,
    string PolicyId,
    DateTimeOffset ActivatedAt,
    DateTimeOffset ExpiresAt,
    string MachineProof);

internal sealed record TrialStartResult(
    TrialLicenseGrant? Grant,
    TrialStartFailure Failure);
