using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Core.Queue;

/// <summary>
/// A watched directory with its own output settings.
/// <see cref="Enabled"/> switches the watcher on or off.
/// </summary>
public sealed record HotFolder
(
	long Id,
	string Path,
	bool Enabled,
	HotFolderOutput Output
);

/// <summary>
/// A file a hot folder has seen, recorded with its length and last
/// write time.
/// </summary>
public sealed record HotFolderFile
(
	long HotFolderId,
	string Path,
	long Length,
	DateTime LastWriteUtc
);

/// <summary>
/// Where a hot folder's sorted PDFs go, how they are named, what
/// happens to the source after success and whether blank separator
/// pages are written.
/// </summary>
public sealed record HotFolderOutput
(
	HotFolderPlacement Placement,
	string Folder = null,
	string NamePattern = null,
	HotFolderAfterSuccess AfterSuccess = HotFolderAfterSuccess.Keep,
	bool BlankSeparators = false
)
{
	/// <summary>
	/// Shared by every caller; records are immutable, so reuse cannot leak changes between folders.
	/// </summary>
	public static readonly HotFolderOutput Global = new(HotFolderPlacement.Global);

	/// <summary>
	/// The name pattern used when the output sets none: the source's
	/// name for folder placement, otherwise the global pattern.
	/// </summary>
	public string DefaultNamePattern(string global)
		=> Placement != HotFolderPlacement.Folder
			? global
			: "{name}";

	/// <summary>
	/// Name pattern and folder for a run: the global settings for
	/// global placement, otherwise the output's own, with the name
	/// pattern falling back to <see cref="DefaultNamePattern"/>.
	/// </summary>
	public (string NamePattern, string Folder) Resolve
	(
		string globalNamePattern,
		string globalFolder
	) => Placement == HotFolderPlacement.Global
		? (globalNamePattern, globalFolder)
		: (NamePattern ?? DefaultNamePattern(globalNamePattern), Folder);

	/// <summary>
	/// Placement and naming columns as HotFolderRepository selects
	/// them.
	/// </summary>
	internal static HotFolderOutput Read(SqliteDataReader reader, int at)
		=> new
		(
			Enum.Parse<HotFolderPlacement>(reader.GetString(at)),
			reader.IsDBNull(at + 1) ? null : reader.GetString(at + 1),
			reader.IsDBNull(at + 2) ? null : reader.GetString(at + 2),
			Enum.Parse<HotFolderAfterSuccess>(reader.GetString(at + 3)),
			reader.GetBoolean(at + 4)
		);
}
