/*
 * Holds a license key together with the machine id and the signed machine certificate stored for
 * it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Core.Services.Licensing;

internal sealed record LocalLicense(
    string LicenseKey,
    string MachineId,
    string ProofCertificate);
