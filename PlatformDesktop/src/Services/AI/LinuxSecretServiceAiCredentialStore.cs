using System.Diagnostics;
using Core;
using Core.Services.AI;

namespace Platform.Desktop.Services.AI;

/// <summary>
/// Keeps AI provider keys in the desktop's Secret Service (GNOME Keyring, KWallet) over the session
/// D-Bus, through libsecret's <c>secret-tool</c>. Each key is an item with the attributes
/// <c>application</c> and <c>credential</c> and the given label. Without a session bus or without
/// secret-tool the store reports itself unavailable and every operation fails with
/// <see cref="AiCredentialStoreUnavailableException"/>.
/// </summary>
internal sealed class LinuxSecretServiceAiCredentialStore(string label) : IAiCredentialStore
{
    private const string Tool = "secret-tool";

    public async ValueTask<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        if (!HasSessionBus())
        {
            return false;
        }

        // The service answers a search with its matches, or with a plain exit code 1 when there is
        // none; anything it prints on the error stream means it could not be reached.
        try
        {
            var result = await RunAsync(["search", "application", AppConstants.StorageFolderName], null, ct).ConfigureAwait(false);
            return result.ExitCode == 0 || (result.ExitCode == 1 && result.Error.Length == 0);
        }
        catch (AiCredentialStoreUnavailableException)
        {
            return false;
        }
    }

    public async ValueTask StoreAsync(string credentialId, string secret, CancellationToken ct = default)
    {
        var result = await RunAsync(["store", "--label=" + label, .. Attributes(credentialId)], secret, ct).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new AiCredentialStoreUnavailableException($"The Secret Service did not store the key: {result.Error}");
        }
    }

    /// <summary>The stored key, or an empty string when there is none under that id.</summary>
    public async ValueTask<string> GetAsync(string credentialId, CancellationToken ct = default)
    {
        var result = await RunAsync(["lookup", .. Attributes(credentialId)], null, ct).ConfigureAwait(false);
        if (result.ExitCode == 0)
        {
            return result.Output;
        }

        // secret-tool exits 1 without output for a key that is not there.
        return result.Error.Length == 0
            ? string.Empty
            : throw new AiCredentialStoreUnavailableException($"The Secret Service could not be read: {result.Error}");
    }

    public async ValueTask DeleteAsync(string credentialId, CancellationToken ct = default)
    {
        var result = await RunAsync(["clear", .. Attributes(credentialId)], null, ct).ConfigureAwait(false);
        if (result.ExitCode != 0 && result.Error.Length > 0)
        {
            throw new AiCredentialStoreUnavailableException($"The Secret Service did not delete the key: {result.Error}");
        }
    }

    private static string[] Attributes(string credentialId) =>
        ["application", AppConstants.StorageFolderName, "credential", credentialId];

    private static bool HasSessionBus()
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS")))
        {
            return true;
        }

        // Without the variable, the bus of a systemd user session sits at a fixed place.
        string? runtimeDirectory = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        return !string.IsNullOrWhiteSpace(runtimeDirectory) && File.Exists(Path.Combine(runtimeDirectory, "bus"));
    }

    private static async Task<(int ExitCode, string Output, string Error)> RunAsync(string[] arguments, string? input, CancellationToken ct)
    {
        if (!HasSessionBus())
        {
            throw new AiCredentialStoreUnavailableException("There is no D-Bus session, so the Secret Service cannot be reached.");
        }

        Process? process;
        try
        {
            process = Process.Start(new ProcessStartInfo(Tool, arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new AiCredentialStoreUnavailableException($"{Tool} is not installed: {exception.Message}");
        }

        if (process is null)
        {
            throw new AiCredentialStoreUnavailableException($"{Tool} could not be started.");
        }

        using (process)
        {
            if (input is not null)
            {
                await process.StandardInput.WriteAsync(input.AsMemory(), ct).ConfigureAwait(false);
            }

            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync(ct);
            var error = process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            return (process.ExitCode, await output.ConfigureAwait(false), (await error.ConfigureAwait(false)).Trim());
        }
    }
}
