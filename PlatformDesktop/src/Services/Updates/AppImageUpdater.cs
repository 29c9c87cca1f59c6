using System.Diagnostics;
using System.Text;

namespace Platform.Desktop;

/// <summary>
/// The external AppImage updater (AppImageUpdate's <c>appimageupdatetool</c>) that checks for and fetches
/// a new AppImage from the update information embedded in the running one, and the update information itself.
/// </summary>
internal static class AppImageUpdater
{
    private static readonly string[] ToolNames = ["appimageupdatetool", "appimageupdatetool-x86_64.AppImage", "appimageupdatetool-aarch64.AppImage"];

    /// <summary>The updater: the configured one, else one beside the AppImage, else one on the PATH; null when there is none.</summary>
    public static string? Find(string? configured, string? appImagePath)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return File.Exists(configured) ? configured : null;
        }

        var folders = new List<string>();
        if (appImagePath is not null && Path.GetDirectoryName(appImagePath) is { } beside)
        {
            folders.Add(beside);
        }

        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        return folders
            .SelectMany(folder => ToolNames.Select(name => Path.Combine(folder, name)))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>Runs the updater and reports each line it prints; killing it on cancellation.</summary>
    public static async Task<AppImageUpdateProcessResult> RunAsync(ProcessStartInfo start, Action<string>? line, CancellationToken ct)
    {
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        using var process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => { if (e.Data is { } text) line?.Invoke(text); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is { } text) line?.Invoke(text); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            return new AppImageUpdateProcessResult(process.ExitCode, false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            return new AppImageUpdateProcessResult(process.ExitCode, true);
        }
    }

    /// <summary>
    /// The update information the AppImage carries in its ELF section <c>.upd_info</c> (e.g.
    /// <c>zsync|https://host/app.AppImage.zsync</c>); null when it has none.
    /// </summary>
    public static string? ReadUpdateInformation(string appImagePath)
    {
        using var file = File.OpenRead(appImagePath);
        using var reader = new BinaryReader(file);
        // ELF64, little-endian: the section header table's offset, entry size, count and name table index.
        if (reader.ReadUInt32() != 0x464C457F || reader.ReadByte() != 2 || reader.ReadByte() != 1)
        {
            return null;
        }

        file.Position = 0x28;
        long tableOffset = reader.ReadInt64();
        file.Position = 0x3A;
        int entrySize = reader.ReadUInt16();
        int count = reader.ReadUInt16();
        int namesIndex = reader.ReadUInt16();
        if (tableOffset <= 0 || namesIndex >= count)
        {
            return null;
        }

        (long Offset, long Size, uint Name) Section(int index)
        {
            file.Position = tableOffset + (long)index * entrySize;
            uint name = reader.ReadUInt32();
            file.Position = tableOffset + (long)index * entrySize + 0x18;
            return (reader.ReadInt64(), reader.ReadInt64(), name);
        }

        var names = Section(namesIndex);
        for (int index = 0; index < count; index++)
        {
            var section = Section(index);
            file.Position = names.Offset + section.Name;
            if (ReadString(reader, 64) != ".upd_info" || section.Size <= 0 || section.Size > 4096)
            {
                continue;
            }

            file.Position = section.Offset;
            string information = Encoding.UTF8.GetString(reader.ReadBytes((int)section.Size)).TrimEnd('\0').Trim();
            return information.Length > 0 ? information : null;
        }

        return null;
    }

    private static string ReadString(BinaryReader reader, int limit)
    {
        var bytes = new List<byte>();
        for (byte next; bytes.Count < limit && (next = reader.ReadByte()) != 0;)
        {
            bytes.Add(next);
        }

        return Encoding.ASCII.GetString(bytes.ToArray());
    }
}
