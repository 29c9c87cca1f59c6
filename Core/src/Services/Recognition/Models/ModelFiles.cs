using System.IO;
using Core.Services.Recognition.Catalog;

namespace Core.Services.Recognition.Models;

/// <summary>
/// Where the recognition model pack lives on disk.
///
/// <para>
/// Install layout, chosen so a third-party pack is auditable with <c>ls</c> and never needs
/// unpacking: <c>models/&lt;sha256&gt;/&lt;name&gt;</c>. The hash is the directory, so every real
/// migration of these pack files ships with a new hash (and therefore a new directory, old one
/// removable) while a declared-but-edited manifest can never collide with stale bytes — identity
/// is the same SHA-256 that <see cref="RecognitionCatalog.LoadPack"/> already requires and the
/// downloader already verifies. Flat <c>&lt;name&gt;</c> was the alternative and was rejected: it
/// half-extends today's "models next to the binary" layout while giving an unpacked pack no place
/// to sit.
/// </para>
///
/// <para>
/// This type is pure path policy — it knows nothing about the bundled flat layout or about where
/// the root itself comes from, which keeps both decisions with the code that owns them
/// (<see cref="ModelInstaller.BundledRoot"/> and the App wiring).
/// </para>
/// </summary>
public sealed class ModelFiles(string root)
{
    /// <summary>
    /// Partial downloads are staged here rather than inside the hash directory, so a half-written
    /// file can never be read as an installed model and never needs filtering out when
    /// enumerating installed packs. Keyed by the hash itself, which is what lets an interrupted
    /// download resume across runs: the bytes it fetches later are the same bytes by definition.
    /// </summary>
    internal const string PartialDirectory = ".partial";

    /// <summary>
    /// Directory the install and bundled layouts both hang off.
    /// </summary>
    public string Root { get; } = root;

    /// <summary>
    /// Resolves where a file belongs, from its name and its hash alone, exactly as needed to
    /// resume — the same "an hour-long download shouldn't discard hash-verified bytes" reasoning
    /// that governs the download cache.
    /// </summary>
    public string PathOf(PackFile file) => Path.Combine(Root, file.Sha256, file.Name);

    /// <summary>
    /// Whether <paramref name="file"/> is fully present. Size is checked rather than the hash,
    /// deliberately: <c>ModelDownloader</c> already verifies the hash in the single place it
    /// removes a corrupt file, and rehashing a 2.5 GB recognizer on every startup would defeat
    /// the point of checking cheaply. A truncated file still fails here.
    /// </summary>
    public bool IsInstalled(PackFile file)
    {
        // Building a FileInfo for a missing path does not throw, and a fresh instance per call
        // holds no stale cached state. The && order below matters because reading Length of a
        // missing file throws FileNotFoundException.
        var info = new FileInfo(PathOf(file));
        // The match must be exact, so an oversized file fails as well as a truncated one. A
        // declared Size of 2,000,000 with 1,999,000 bytes on disk reports not installed. Staged
        // downloads sit under the partial directory, never at this path, so a half-finished
        // download cannot pass here.
        return info.Exists && info.Length == file.Size;
    }

    /// <summary>
    /// Whether every file of the preset's engine is present.
    /// </summary>
    public bool IsInstalled(RecognitionPreset preset) => preset.Engine.Files.All(IsInstalled);

    /// <summary>
    /// Staging path for an in-flight download. Keyed by hash (see <see cref="PartialDirectory"/>)
    /// and lives outside the hash directories; promoting a finished file is just a move into
    /// <see cref="PathOf"/>, with no copy to overflow the very disk the install risks filling.
    /// </summary>
    internal string PartialPathOf(PackFile file) => Path.Combine(Root, PartialDirectory, file.Sha256);
}
