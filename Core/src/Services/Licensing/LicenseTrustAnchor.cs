/*
 * Loads and checks the ECDSA public key used to verify licenses. ReadPinnedPublicKey reads a PEM
 * and a hex pin through a resource reader, which defaults to the assembly's embedded manifest
 * resources. It imports the PEM with ImportPublicP256, which requires a PUBLIC KEY label and a
 * 256-bit P-256 key. It then compares the SHA-256 of the key's SubjectPublicKeyInfo with the pin
 * and returns the trimmed PEM only when every check passes.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Core.Services.Licensing;

internal static class LicenseTrustAnchor
{
    internal const string P256ObjectIdentifier = "1.2.840.10045.3.1.7";

    internal static void ValidateP256(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);

        var curve = key.ExportParameters(false).Curve;
        // Size and curve OID are both required, so a 256-bit key on any other curve is rejected.
        if (key.KeySize != 256 ||
            !string.Equals(curve.Oid.Value, P256ObjectIdentifier, StringComparison.Ordinal))
        {
            throw new CryptographicException("The licensing public key is not ECDSA P-256.");
        }
    }

    internal static ECDsa ImportPublicP256(string pem)
    {
        if (string.IsNullOrWhiteSpace(pem))
            throw new InvalidDataException("The license public key is empty.");

        // Find throws when the text has no PEM block, and only the first block's label is
        // inspected.
        var field = PemEncoding.Find(pem.AsSpan());
        if (!string.Equals(pem[field.Label], "PUBLIC KEY", StringComparison.Ordinal))
            throw new CryptographicException("The license trust anchor is not a public key.");

        var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(pem.AsSpan());
            ValidateP256(key);
            return key;
        }
        catch
        {
            // The caller never receives the key on failure, so it is disposed here before the
            // exception is rethrown.
            key.Dispose();
            throw;
        }
    }

    internal static string ReadPinnedPublicKey(string publicKeyResource, string pinResource)
    {
        return ReadPinnedPublicKey(publicKeyResource, pinResource, ReadEmbeddedResource);
    }

    internal static string ReadPinnedPublicKey(
        string publicKeyResource,
        string pinResource,
        Func<string, string?> readResource)
    {
        ArgumentNullException.ThrowIfNull(readResource);
        var publicKeyPem = readResource(publicKeyResource)?.Trim()
            ?? throw new InvalidDataException("The license public key is missing.");
        using var key = ImportPublicP256(publicKeyPem);
        var expectedFingerprint = readResource(pinResource)?.Trim()
            ?? throw new InvalidDataException("The license public-key pin is missing.");
        // The hash covers the DER-encoded SubjectPublicKeyInfo, and ToHexString emits uppercase,
        // so the case-insensitive comparison also accepts a lowercase pin.
        var actualFingerprint = Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
        // A SHA-256 digest is 32 bytes, which is 64 hex characters, so a pin of any other length
        // fails.
        if (expectedFingerprint.Length != 64 ||
            !string.Equals(expectedFingerprint, actualFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("The license public key does not match its fingerprint pin.");
        }

        return publicKeyPem;
    }

    private static string? ReadEmbeddedResource(string resourceName)
    {
        using var stream = typeof(LicenseTrustAnchor).Assembly.GetManifestResourceStream(resourceName);
        // A missing resource yields null, which the caller turns into InvalidDataException.
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

}
