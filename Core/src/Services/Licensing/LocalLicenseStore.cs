using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Core.Platform;
using NLog;

namespace Core.Services.Licensing;

/// <summary>
/// Keeps the activated licence (key, machine id, signed machine file) and the trial operation id
/// in one JSON file readable only by the user. Nothing read here is trusted: the machine file is
/// checked by the proof validator each time the licence is loaded.
/// </summary>
internal sealed partial class LocalLicenseStore : ILocalLicenseStore
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>What <see cref="LoadAsync"/> returns when no licence is stored.</summary>
    internal static readonly LocalLicense None = new(string.Empty, string.Empty, string.Empty);
    private readonly string _path;
    private readonly IFileSystemPlatform? _fileSystem;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalLicenseStore(string path, IFileSystemPlatform? fileSystem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        _fileSystem = fileSystem;
    }

    public async Task<LocalLicense> LoadAsync(CancellationToken ct)
    {
        StoredLicense stored = await ReadAsync(ct).ConfigureAwait(false);
        return string.IsNullOrEmpty(stored.LicenseKey)
            ? None
            : new LocalLicense(stored.LicenseKey, stored.MachineId ?? string.Empty, stored.ProofCertificate ?? string.Empty);
    }

    public Task SaveAsync(LocalLicense license, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(license);
        return UpdateAsync(stored => stored with
        {
            LicenseKey = license.LicenseKey,
            MachineId = license.MachineId,
            ProofCertificate = license.ProofCertificate
        }, ct);
    }

    /// <summary>Forgets the licence but keeps the trial operation id, so a trial is never started twice.</summary>
    public Task ClearAsync(CancellationToken ct) =>
        UpdateAsync(stored => stored with { LicenseKey = null, MachineId = null, ProofCertificate = null }, ct);

    public async Task<Guid?> LoadTrialOperationAsync(CancellationToken ct) =>
        (await ReadAsync(ct).ConfigureAwait(false)).TrialOperationId;

    public Task SaveTrialOperationAsync(Guid operationId, CancellationToken ct) =>
        UpdateAsync(stored => stored with { TrialOperationId = operationId }, ct);

    private async Task UpdateAsync(Func<StoredLicense, StoredLicense> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            StoredLicense stored = change(await ReadCoreAsync(ct).ConfigureAwait(false));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Written beside the file and moved over it, so a crash never leaves half a licence.
            string temporary = _path + ".tmp";
            await File.WriteAllBytesAsync(
                temporary,
                JsonSerializer.SerializeToUtf8Bytes(stored, LocalLicenseJsonContext.Default.StoredLicense),
                ct).ConfigureAwait(false);
            _fileSystem?.RestrictToOwner(temporary);
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<StoredLicense> ReadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ReadCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<StoredLicense> ReadCoreAsync(CancellationToken ct)
    {
        if (!File.Exists(_path))
            return new StoredLicense();
        try
        {
            await using FileStream stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync(stream, LocalLicenseJsonContext.Default.StoredLicense, ct).ConfigureAwait(false)
                   ?? new StoredLicense();
        }
        catch (JsonException exception)
        {
            // An unreadable file holds no licence; the next save replaces it.
            Log.Warn("The stored licence could not be read; exceptionType={0}", exception.GetType().Name);
            return new StoredLicense();
        }
    }

    internal sealed record StoredLicense(
        string? LicenseKey = null,
        string? MachineId = null,
        string? ProofCertificate = null,
        Guid? TrialOperationId = null);

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(StoredLicense))]
    private sealed partial class LocalLicenseJsonContext : JsonSerializerContext;
}
