/*
 * Checks a text machine certificate: it strips the header and footer lines, base64-decodes a JSON
 * envelope, and verifies an ECDSA P-256 SHA-256 signature over "machine/" followed by the encoded
 * payload. Only then does it decode the payload and read the machine, its timestamps, the single
 * included license and that license's policy. Every JSON lookup goes through UniqueProperty, so a
 * duplicated property name reads as missing instead of letting either copy win. Checks run in a
 * fixed order: certificate window, then fingerprint, then license and policy. The policy decides
 * whether a trial expiry or a paid creation date is reported, and each call builds its own
 * verifier from the stored key.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Core.Services.Licensing;

/// <summary>
/// Validates a signed machine file and maps it to Valid, Expired, WrongMachine or Invalid;
/// malformed or unverifiable input yields Invalid rather than an exception.
/// </summary>
internal sealed class KeygenMachineProofValidator : IMachineProofValidator
{
    /// <summary>
    /// Tolerance for an issued time ahead of now: issued 4 minutes in the future passes, 6 minutes
    /// ahead is Invalid.
    /// </summary>
    private static readonly TimeSpan MaximumClockSkew = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Longest allowed span from issued to expiry; exactly 365 days still passes because the check
    /// is strictly greater.
    /// </summary>
    private static readonly TimeSpan MaximumProofDuration = TimeSpan.FromDays(365);
    /// <summary>
    /// Required value of the envelope's alg field, compared ordinally.
    /// </summary>
    private const string Algorithm = "base64+ecdsa-p256";
    private const string Header = "-----BEGIN MACHINE FILE-----";
    private const string Footer = "-----END MACHINE FILE-----";
    /// <summary>
    /// Dotted OID of the P-256 curve, compared with the curve of the imported key.
    /// </summary>
    private const string P256ObjectIdentifier = "1.2.840.10045.3.1.7";
    /// <summary>
    /// Input longer than this many characters is rejected before any splitting or decoding.
    /// </summary>
    private const int MaximumCertificateLength = 1024 * 1024;
    /// <summary>
    /// DER SubjectPublicKeyInfo, copied out of the caller's span so later changes to that span
    /// cannot reach it.
    /// </summary>
    private readonly byte[] _publicKey;
    /// <summary>
    /// Policy identifiers that select trial, paid or business handling; they are compared with
    /// plain string equality.
    /// </summary>
    private readonly string _paidPolicyId;
    private readonly string _trialPolicyId;
    private readonly string _businessPolicyId;

    /// <summary>
    /// Converts PEM text to DER SubjectPublicKeyInfo and delegates, so a malformed or non-P-256 PEM
    /// throws at construction rather than on validation.
    /// </summary>
    public KeygenMachineProofValidator(
        string subjectPublicKeyInfoPem,
        string paidPolicyId = "PAID_POLICY_ID",
        string trialPolicyId = "TRIAL_POLICY_ID",
        string businessPolicyId = "BUSINESS_POLICY_ID")
        : this(ReadSubjectPublicKeyInfo(subjectPublicKeyInfoPem), paidPolicyId, trialPolicyId, businessPolicyId)
    {
    }

    public KeygenMachineProofValidator(
        ReadOnlySpan<byte> subjectPublicKeyInfo,
        string paidPolicyId = "PAID_POLICY_ID",
        string trialPolicyId = "TRIAL_POLICY_ID",
        string businessPolicyId = "BUSINESS_POLICY_ID")
    {
        // An empty key is refused here; any other unusable key is caught by the verifier built
        // below.
        if (subjectPublicKeyInfo.IsEmpty)
            throw new ArgumentException("A public key is required.", nameof(subjectPublicKeyInfo));

        _publicKey = subjectPublicKeyInfo.ToArray();
        _paidPolicyId = paidPolicyId;
        _trialPolicyId = trialPolicyId;
        _businessPolicyId = businessPolicyId;
        // Builds and disposes a verifier once, so a key that is not a complete P-256
        // SubjectPublicKeyInfo makes the constructor throw.
        using var verifier = CreateVerifier();
    }

    public MachineProofValidation Validate(string certificate, string expectedMachineFingerprint, DateTimeOffset now)
    {
        // Cheap guards run before any decoding; a missing expected fingerprint can never match, so
        // it is Invalid rather than WrongMachine.
        if (string.IsNullOrWhiteSpace(certificate)
            || certificate.Length > MaximumCertificateLength
            || string.IsNullOrWhiteSpace(expectedMachineFingerprint))
        {
            return Invalid();
        }

        try
        {
            // Splitting on both CR and LF with trimming lets LF and CRLF files parse the same way
            // and drops blank lines.
            var lines = certificate.Split(
                ['\r', '\n'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Needs at least the header, one body line and the footer; the body lines are then
            // joined without separators and decoded as a single base64 string.
            if (lines.Length < 3
                || !string.Equals(lines[0], Header, StringComparison.Ordinal)
                || !string.Equals(lines[^1], Footer, StringComparison.Ordinal))
                return Invalid();

            var envelopeBytes = Convert.FromBase64String(string.Concat(lines[1..^1]));
            using var envelope = JsonDocument.Parse(envelopeBytes);
            var envelopeRoot = envelope.RootElement;
            if (!string.Equals(StringProperty(envelopeRoot, "alg"), Algorithm, StringComparison.Ordinal))
                return Invalid();

            var encodedPayload = StringProperty(envelopeRoot, "enc");
            var encodedSignature = StringProperty(envelopeRoot, "sig");
            if (string.IsNullOrEmpty(encodedPayload) || string.IsNullOrEmpty(encodedSignature))
                return Invalid();

            // The signature covers the literal prefix machine/ plus the still-encoded payload
            // text, so the payload is authenticated before it is decoded or parsed.
            var signedBytes = Encoding.UTF8.GetBytes("machine/" + encodedPayload);
            var signature = Convert.FromBase64String(encodedSignature);
            using var verifier = CreateVerifier();
            // Rfc3279DerSequence expects a DER-encoded (r, s) pair, not the raw 64-byte
            // concatenation.
            if (!verifier.VerifyData(
                    signedBytes,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence))
                return Invalid();

            var payloadBytes = Convert.FromBase64String(encodedPayload);
            using var payload = JsonDocument.Parse(payloadBytes);
            var root = payload.RootElement;
            var data = UniqueProperty(root, "data");
            var machineId = StringProperty(data, "id");
            // Using != against a possibly null type makes a missing type fail as well.
            if (StringProperty(data, "type") != "machines"
                || string.IsNullOrWhiteSpace(machineId))
                return Invalid();

            var attributes = UniqueProperty(data, "attributes");
            var machineFingerprint = StringProperty(attributes, "fingerprint");
            var meta = UniqueProperty(root, "meta");
            var issuedAt = ReadTimestamp(UniqueProperty(meta, "issued"));
            var expiresAt = ReadTimestamp(UniqueProperty(meta, "expiry"));
            // The patterns reject null timestamps and bind the values. Example: issued 10:00 with
            // now 09:57 is 3 minutes of skew and passes; an expiry before issued, or more than 365
            // days after it, fails.
            if (issuedAt is not { } certificateIssuedAt
                || expiresAt is not { } certificateExpiresAt
                || certificateIssuedAt - now > MaximumClockSkew
                || certificateExpiresAt < certificateIssuedAt
                || certificateExpiresAt - certificateIssuedAt > MaximumProofDuration)
                return Invalid();

            // A mismatch is reported as its own status and carries the certificate window, before
            // any license or policy is read.
            if (!string.Equals(machineFingerprint, expectedMachineFingerprint, StringComparison.Ordinal))
                return new MachineProofValidation(
                    MachineProofStatus.WrongMachine,
                    certificateIssuedAt,
                    certificateExpiresAt);

            // The license id comes from the machine's license relationship. ReadBoundLicense
            // returns default unless included holds exactly that one license, and a default
            // license then yields a null policy id.
            var licenseId = RelationshipId(data, "license", "licenses");
            var license = ReadBoundLicense(root, licenseId);
            var policyId = RelationshipId(license, "policy", "policies");
            // From here on, failures keep the verified certificate window in the result.
            if (string.IsNullOrWhiteSpace(policyId)
                || !PolicyRelationshipsMatch(root, data, policyId))
                return Invalid(certificateIssuedAt, certificateExpiresAt);

            var licenseAttributes = UniqueProperty(license, "attributes");
            var expiryElement = UniqueProperty(licenseAttributes, "expiry");

            DateTimeOffset? trialExpiresAt = null;
            DateTimeOffset? paidCreatedAt = null;
            // An id equal to both the trial and paid ids is not handled as a trial; a trial
            // license must carry a parseable expiry.
            if (policyId == _trialPolicyId && policyId != _paidPolicyId)
            {
                trialExpiresAt = ReadTimestamp(expiryElement);
                if (trialExpiresAt is null)
                    return Invalid(certificateIssuedAt, certificateExpiresAt);
            }
            else if ((policyId == _paidPolicyId || policyId == _businessPolicyId)
                && expiryElement.ValueKind == JsonValueKind.Null)
            {
                paidCreatedAt = ReadTimestamp(UniqueProperty(licenseAttributes, "created"));
            }
            else
            {
                return Invalid(certificateIssuedAt, certificateExpiresAt);
            }

            // Valid only while now is before the certificate expiry and, for trials, before the
            // license expiry. Example: trial expiry 12:00 with now 12:00 gives Expired.
            var status = now < certificateExpiresAt && !(trialExpiresAt is { } trustedTrialExpiry && now >= trustedTrialExpiry)
                ? MachineProofStatus.Valid
                : MachineProofStatus.Expired;
            // Only the business policy id maps to the Business tier; paid and trial both map to
            // Personal.
            return new MachineProofValidation(
                status,
                certificateIssuedAt,
                certificateExpiresAt,
                paidCreatedAt,
                trialExpiresAt,
                licenseId,
                machineId,
                policyId,
                policyId == _businessPolicyId ? LicenseTier.Business : LicenseTier.Personal);
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or CryptographicException
            or FormatException
            or InvalidOperationException
            or JsonException
            or KeyNotFoundException)
        {
            // Decoding, parsing and key errors of the listed kinds become Invalid with no window;
            // other exception types propagate to the caller.
            return Invalid();
        }
    }

    /// <summary>
    /// Every included resource needs a non-blank type and id, and no (type, id) pair may repeat.
    /// Exactly one licenses entry may exist, with the expected id. Any breach returns default, an
    /// Undefined element.
    /// </summary>
    private static JsonElement ReadBoundLicense(JsonElement root, string? licenseId)
    {
        var included = UniqueProperty(root, "included");
        if (string.IsNullOrWhiteSpace(licenseId) || included.ValueKind != JsonValueKind.Array)
            return default;

        JsonElement selected = default;
        var identities = new System.Collections.Generic.HashSet<(string Type, string Id)>();
        foreach (var resource in included.EnumerateArray())
        {
            var type = StringProperty(resource, "type");
            var id = StringProperty(resource, "id");
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(id)
                || !identities.Add((type!, id!)))
                return default;

            if (type != "licenses")
                continue;
            // A second licenses entry, or one with a different id, rejects the whole list.
            if (selected.ValueKind != JsonValueKind.Undefined || id != licenseId)
                return default;
            selected = resource;
        }

        return selected;
    }

    /// <summary>
    /// If the machine names a policy, it must match the license's policy, and every included
    /// policies resource must carry that same id.
    /// </summary>
    private static bool PolicyRelationshipsMatch(JsonElement root, JsonElement machine, string policyId)
    {
        var machineRelationships = UniqueProperty(machine, "relationships");
        // Relationships is known to be an object here, because the license id was already read
        // through it.
        if (machineRelationships.TryGetProperty("policy", out _)
            && RelationshipId(machine, "policy", "policies") != policyId)
            return false;

        // Reached only after ReadBoundLicense found an array, so enumerating it does not throw.
        var included = UniqueProperty(root, "included");
        return included.EnumerateArray().All(resource =>
            StringProperty(resource, "type") != "policies"
            || StringProperty(resource, "id") == policyId);
    }

    /// <summary>
    /// Only JSON strings ending in Z or in an explicit offset are accepted, so a value without a
    /// zone is never read in local time. A value ending in +02:00 passes because the sign is sixth
    /// from the end and the colon third.
    /// </summary>
    private static DateTimeOffset? ReadTimestamp(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
            return null;

        var text = value.GetString();
        // && binds tighter than ||, so this reads: ends in Z, or is long enough and has the offset
        // shape.
        if (text is null || !(text.EndsWith('Z') || text.Length >= 6
            && text[^6] is '+' or '-' && text[^3] == ':'))
            return null;
        return value.TryGetDateTimeOffset(out var timestamp) ? timestamp : null;
    }

    /// <summary>
    /// Follows relationships, then the named relationship, then data, and returns data's id only
    /// when its type equals expectedType; a missing or duplicated step gives null.
    /// </summary>
    private static string? RelationshipId(JsonElement resource, string relationship, string expectedType)
    {
        var data = UniqueProperty(
            UniqueProperty(UniqueProperty(resource, "relationships"), relationship),
            "data");
        return StringProperty(data, "type") == expectedType
            ? StringProperty(data, "id")
            : null;
    }

    /// <summary>
    /// Null for an absent, duplicated or non-string value.
    /// </summary>
    private static string? StringProperty(JsonElement element, string name)
    {
        var value = UniqueProperty(element, name);
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Returns default when element is not an object or name is absent or repeated. An Undefined
    /// input returns default again, which lets lookups be chained without null checks.
    /// </summary>
    private static JsonElement UniqueProperty(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return default;

        JsonElement result = default;
        foreach (var property in element.EnumerateObject())
        {
            if (!property.NameEquals(name))
                continue;
            if (result.ValueKind != JsonValueKind.Undefined)
                return default;
            result = property.Value;
        }
        return result;
    }

    /// <summary>
    /// The caller owns and must dispose the returned instance; on any failure it is disposed here
    /// before the exception is rethrown.
    /// </summary>
    private ECDsa CreateVerifier()
    {
        var verifier = ECDsa.Create();
        try
        {
            verifier.ImportSubjectPublicKeyInfo(_publicKey, out var bytesRead);
            var curve = verifier.ExportParameters(false).Curve;
            // Rejects trailing bytes after the key structure, and any curve other than P-256 even
            // when the key size is 256.
            if (bytesRead != _publicKey.Length || verifier.KeySize != 256
                || !string.Equals(curve.Oid.Value, P256ObjectIdentifier, StringComparison.Ordinal))
                throw new CryptographicException("The public key must use ECDSA P-256.");

            return verifier;
        }
        catch
        {
            verifier.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Default timestamps stand for a certificate window that was not established.
    /// </summary>
    private static MachineProofValidation Invalid(
        DateTimeOffset issuedAt = default,
        DateTimeOffset expiresAt = default)
        => new(MachineProofStatus.Invalid, issuedAt, expiresAt);

    /// <summary>
    /// Normalises whatever ECDSA PEM form ImportFromPem accepts into DER SubjectPublicKeyInfo; the
    /// P-256 check happens in the delegated constructor.
    /// </summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode",
        Justification = "The preserved Keygen P-256 API verifies the pinned built-in verification key.")]
    private static byte[] ReadSubjectPublicKeyInfo(string pem)
    {
        // A blank PEM fails with ArgumentException before any import is attempted.
        if (string.IsNullOrWhiteSpace(pem))
            throw new ArgumentException("A public key is required.", nameof(pem));

        using var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return key.ExportSubjectPublicKeyInfo();
    }
}
