/*
 * Stores speed probe measurements for a single fingerprint as one indented camelCase JSON document
 * at the given path. Add reads the current document through Load, merges in one result and writes
 * the whole document back through Save. File-system failures in Save and Clear are logged as
 * warnings instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NLog;

namespace Core.Services.Recognition.Selection;

public sealed partial class SpeedProbeStore
{
	private static readonly Logger Log = LogManager.GetCurrentClassLogger();

	public static readonly string DefaultPath = Path.Combine(AppConstants.AppDataDirectory, "speed-probe.json");

	private readonly string path;

	public SpeedProbeStore(string path) => this.path = path;

	/// <summary>The stored document, or <c>null</c> when unsaved or unreadable. A corrupt file is
	/// treated as absent.</summary>
	public StoredSpeedProbe? Load()
	{
		try
		{
			// A file whose content is the JSON literal null also yields null.
			return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllText(path), JsonContext.Default.StoredSpeedProbe) : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
	}

	public void Save(StoredSpeedProbe probe)
	{
		try
		{
			// Resolving to a full path first means a bare file name still yields a directory to
			// create.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
			// Writing a sibling temp file and then moving it over the target keeps an interrupted
			// write from leaving a truncated document.
			var temp = path + ".tmp";
			File.WriteAllText(temp, JsonSerializer.Serialize(probe, JsonContext.Default.StoredSpeedProbe));
			File.Move(temp, path, overwrite: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Log.Warn(ex, "Speed probe results could not be stored in {Path:l}", path);
		}
	}

	/// <summary>Add one preset's result under a fingerprint, keeping the rest of that fingerprint's
	/// measurements. Measurements stored under a different fingerprint are discarded.</summary>
	public void Add(string fingerprint, SpeedProbeResult result)
	{
		var current = Load();
		// An absent document or a different stored fingerprint starts from an empty list.
		var results = current?.Fingerprint == fingerprint ? current.Results : [];
		// For example, if presets A and B are stored under this fingerprint, adding a new B keeps
		// A and appends the new B after it.
		Save(new StoredSpeedProbe(
			fingerprint,
			[.. results.Where(other => other.Preset != result.Preset), result]));
	}

	public void Clear()
	{
		// File.Delete does not throw for a missing file, so clearing twice is harmless.
		try { File.Delete(path); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Log.Warn(ex, "Speed probe results in {Path:l} could not be discarded", path);
		}
	}

	[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
	[JsonSerializable(typeof(StoredSpeedProbe))]
	private sealed partial class JsonContext : JsonSerializerContext;
}
