/*
 * Holds the results of license transport calls: a snapshot of a validated machine proof, plus
 * activation and proof outcomes that pair a value with a LicenseFailure. The Success factories set
 * Failure to None, and the Failed factories set the value to null, which keeps each pair
 * consistent.
 */
namespace Core.Services.Licensing;

internal sealed record MachineProofValidation(
    MachineProofStatus Status,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? OriginalPaidLicenseCreatedAt = null,
    DateTimeOffset? TrialExpiresAt = null,
    string? LicenseId = null,
    string? MachineId = null,
    string? PolicyId = null,
    LicenseTier Tier = LicenseTier.Personal);

internal sealed record LicenseTransportActivation(
    string? MachineId,
    LicenseFailure Failure)
{
    /// <summary>
    /// Both checks are needed, because a record built directly with None but a null id must still
    /// report false.
    /// </summary>
    public bool Succeeded => Failure == LicenseFailure.None && MachineId is not null;

    public static LicenseTransportActivation Success(string machineId) =>
        new(machineId, LicenseFailure.None);

    public static LicenseTransportActivation Failed(LicenseFailure failure) =>
        new(null, failure);
}

internal sealed record LicenseTransportProof(
    string? Certificate,
    LicenseFailure Failure)
{
    public bool Succeeded => Failure == LicenseFailure.None && Certificate is not null;

    public static LicenseTransportProof Success(string certificate) =>
        new(certificate, LicenseFailure.None);

    public static LicenseTransportProof Failed(LicenseFailure failure) =>
        new(null, failure);
}
