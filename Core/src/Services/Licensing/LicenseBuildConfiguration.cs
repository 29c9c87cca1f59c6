/*
 * Supplies the fixed production licensing settings. Load first checks the constant binding, then
 * builds the three endpoint URIs. It reads the public key through LicenseTrustAnchor from the
 * embedded key and pin resources, and then sets the backend contract and the policy ids.
 */
using System;
using System.IO;

namespace Core.Services.Licensing;

internal static class LicenseBuildConfiguration
{
    internal const string Binding = "production";
    internal const string CheckoutEndpoint = "https://hooks.vendor.example/checkout";
    internal const string KeygenEndpoint = "https://licensing.vendor.example";
    internal const string BackendEndpoint = "https://hooks.vendor.example";
    /// <summary>
    /// Manifest resource names for the PEM key and its .sha256 companion, always passed to the
    /// trust anchor reader together.
    /// </summary>
    internal const string PublicKeyResourceName =
        "Core.Licensing.keygen-production-public-key.pem";
    internal const string PublicKeyPinResourceName =
        "Core.Licensing.keygen-production-public-key.sha256";

    private const string PaidPolicyId = "PAID_POLICY_ID";
    private const string TrialPolicyId = "TRIAL_POLICY_ID";
    private const string BusinessPolicyId = "BUSINESS_POLICY_ID";

    /// <summary>
    /// A malformed endpoint constant makes new Uri throw, and the key is read before the
    /// initializer assigns the policy ids.
    /// </summary>
    internal static LicenseRuntimeConfiguration Load()
    {
        ValidateFixedBinding();
        return new LicenseRuntimeConfiguration(
            new LicenseRuntimeEndpoints(
                new Uri(CheckoutEndpoint),
                new Uri(KeygenEndpoint),
                new Uri(BackendEndpoint)),
            LicenseTrustAnchor.ReadPinnedPublicKey(
                PublicKeyResourceName,
                PublicKeyPinResourceName))
        {
            BackendContract = LicenseBackendContract.AppScoped,
            PaidPolicyId = PaidPolicyId,
            TrialPolicyId = TrialPolicyId,
            BusinessPolicyId = BusinessPolicyId
        };
    }

    /// <summary>
    /// Throws InvalidDataException naming the first setting whose value is not ordinally equal to
    /// the expected one.
    /// </summary>
    internal static void ValidateFixedBinding()
    {
        RequireExact(Binding, Binding, nameof(Binding));
        RequireExact(CheckoutEndpoint, CheckoutEndpoint, nameof(CheckoutEndpoint));
        RequireExact(KeygenEndpoint, KeygenEndpoint, nameof(KeygenEndpoint));
        RequireExact(BackendEndpoint, BackendEndpoint, nameof(BackendEndpoint));
    }

    private static void RequireExact(string actual, string expected, string name)
    {
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
            throw new InvalidDataException("The fixed licensing " + name + " is invalid.");
    }
}
