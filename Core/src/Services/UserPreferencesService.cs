/*
 * Keeps one Settings object in memory, read from the JSON file once by the constructor and
 * replaced by defaults when the file is missing or unreadable. Every property reads it through Get
 * and changes it through Set; both take one lock, and Set writes the whole object back before
 * releasing it, so writes go out one at a time in the order they were made. The file is written to
 * a temporary file beside it and moved over it. Failed reads and writes are logged, not thrown, so
 * the values in memory keep working when the disk does not.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Core.Platform;
using Core.Queue;
using Core.Services.AI;
using NLog;

namespace Core.Services;

/// <summary>
/// The user's settings, the AI provider catalog and the reporter's install id, kept in one JSON file
/// under the application data folder. Every change is written at once, so it is there after a restart;
/// a missing or unreadable file gives the defaults.
/// </summary>
public sealed partial class UserPreferencesService : IUserPreferencesService, IAiProviderConfigurationStore, IReporterIdentityStore
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public static string DefaultPath => Path.Combine(AppConstants.AppDataDirectory, "settings.json");

    /// <summary>
    /// Guards _settings and the file writes; every read and change apart from InstallId goes
    /// through Get or Set.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _path;
    /// <summary>
    /// The only copy that is read after construction; edits made to the file while the program runs
    /// are not seen and are overwritten by the next Save.
    /// </summary>
    private readonly Settings _settings;

    public UserPreferencesService()
        : this(DefaultPath)
    {
    }

    internal UserPreferencesService(string path)
    {
        _path = path;
        // A null from Load (no file, an unreadable one, or JSON holding null) gives a fresh
        // Settings with its initializer defaults.
        _settings = Load(path) ?? new Settings();
        // The install id is made once and kept, so reports from one install can be grouped.
        if (_settings.InstallId == Guid.Empty)
        {
            _settings.InstallId = Guid.NewGuid();
            // Saved at once so the same id comes back after a restart even if no setting changes;
            // if this write fails, the id lives only in memory until some later Set stores the
            // whole object.
            Save();
        }
    }

    /// <summary>
    /// Read without the lock, since the shown code sets it only in the constructor.
    /// </summary>
    public Guid InstallId => _settings.InstallId;

    /// <summary>
    /// Each assignment is one Set and so one full file write: setting five properties in a row
    /// writes the file five times.
    /// </summary>
    public string LanguagePreference { get => Get(s => s.LanguagePreference); set => Set(s => s.LanguagePreference = value); }
    public ThemeMode ThemeMode { get => Get(s => s.ThemeMode); set => Set(s => s.ThemeMode = value); }
    public bool HasShownTrialWelcome { get => Get(s => s.HasShownTrialWelcome); set => Set(s => s.HasShownTrialWelcome = value); }
    public bool HasShownTrialExpiryNotice { get => Get(s => s.HasShownTrialExpiryNotice); set => Set(s => s.HasShownTrialExpiryNotice = value); }
    public bool HasShownWatermarkNotice { get => Get(s => s.HasShownWatermarkNotice); set => Set(s => s.HasShownWatermarkNotice = value); }
    public bool HasShownTrialCapNotice { get => Get(s => s.HasShownTrialCapNotice); set => Set(s => s.HasShownTrialCapNotice = value); }
    public bool AutomaticallyCheckForUpdates { get => Get(s => s.AutomaticallyCheckForUpdates); set => Set(s => s.AutomaticallyCheckForUpdates = value); }
    public bool KeepInTray { get => Get(s => s.KeepInTray); set => Set(s => s.KeepInTray = value); }
    public DateTimeOffset? LastSuccessfulAutomaticUpdateCheck { get => Get(s => s.LastSuccessfulAutomaticUpdateCheck); set => Set(s => s.LastSuccessfulAutomaticUpdateCheck = value); }
    public string OutputNamePattern { get => Get(s => s.OutputNamePattern); set => Set(s => s.OutputNamePattern = value); }

    /// <summary>Null (no folder) writes each output beside its original.</summary>
    public string OutputFolder { get => Get(s => s.OutputFolder)!; set => Set(s => s.OutputFolder = value); }
    public string ScansFolder { get => Get(s => s.ScansFolder); set => Set(s => s.ScansFolder = value); }
    /// <summary>
    /// The setter copies into a new Dictionary, so later changes to the caller's dictionary never
    /// reach the stored one; the getter hands out the stored dictionary itself, and reading it
    /// after Get returns is outside the lock.
    /// </summary>
    public IReadOnlyDictionary<string, ScanSettings> ScannerSettings { get => Get(s => s.ScannerSettings); set => Set(s => s.ScannerSettings = new Dictionary<string, ScanSettings>(value)); }
    public string LastScannerId { get => Get(s => s.LastScannerId); set => Set(s => s.LastScannerId = value); }
    public bool ReplaceOriginal { get => Get(s => s.ReplaceOriginal); set => Set(s => s.ReplaceOriginal = value); }
    public bool HasConfirmedReplaceOriginal { get => Get(s => s.HasConfirmedReplaceOriginal); set => Set(s => s.HasConfirmedReplaceOriginal = value); }
    public bool ArchivalPdf { get => Get(s => s.ArchivalPdf); set => Set(s => s.ArchivalPdf = value); }
    public bool SmallerImages { get => Get(s => s.SmallerImages); set => Set(s => s.SmallerImages = value); }
    public bool DropBlankPages { get => Get(s => s.DropBlankPages); set => Set(s => s.DropBlankPages = value); }
    public bool BlankSeparators { get => Get(s => s.BlankSeparators); set => Set(s => s.BlankSeparators = value); }
    public int FilingSizeLimitMb { get => Get(s => s.FilingSizeLimitMb); set => Set(s => s.FilingSizeLimitMb = value); }
    /// <summary>
    /// Like ScannerSettings: the setter stores a copy of the list, the getter returns the stored
    /// list.
    /// </summary>
    public IReadOnlyList<string> AlsoWrite { get => Get(s => s.AlsoWrite); set => Set(s => s.AlsoWrite = [.. value]); }

    /// <summary>Null (no preset pinned) lets the program choose the recognition preset.</summary>
    public string RecognitionPresetId { get => Get(s => s.RecognitionPresetId)!; set => Set(s => s.RecognitionPresetId = value); }
    public QueueViewMode QueueViewMode { get => Get(s => s.QueueViewMode); set => Set(s => s.QueueViewMode = value); }
    public double CardWidth { get => Get(s => s.CardWidth); set => Set(s => s.CardWidth = value); }
    public bool QueueNeedsReview { get => Get(s => s.QueueNeedsReview); set => Set(s => s.QueueNeedsReview = value); }

    /// <summary>The active AI provider configuration, or null when none is chosen.</summary>
    public OpenAiCompatibleConfiguration Configuration { get => Get(s => s.AiConfiguration)!; set => Set(s => s.AiConfiguration = value); }

    /// <summary>
    /// The list is copied under the lock, so the caller's list does not change with later
    /// AddOrActivate or Remove calls.
    /// </summary>
    public IReadOnlyList<OpenAiCompatibleConfiguration> Catalog => Get(s => (IReadOnlyList<OpenAiCompatibleConfiguration>)[.. s.AiCatalog]);

    /// <summary>Puts the configuration in the catalog, in place of an entry of the same identity, and makes it the active one.</summary>
    public void AddOrActivate(OpenAiCompatibleConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        Set(s =>
        {
            // Only the first match is replaced. With a catalog of A and B, a B2 of B's identity
            // gives A and B2; a C of a new identity gives A, B2 and C.
            int index = s.AiCatalog.FindIndex(entry => entry.HasSameIdentity(configuration));
            if (index >= 0)
            {
                s.AiCatalog[index] = configuration;
            }
            else
            {
                s.AiCatalog.Add(configuration);
            }

            // Set in the same change as the catalog, so a single save stores both.
            s.AiConfiguration = configuration;
        });
    }

    /// <summary>Takes every entry of the configuration's identity out of the catalog; the active one is the caller's to clear.</summary>
    public void Remove(OpenAiCompatibleConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Every match goes; the file is written even when none matched, and AiConfiguration may
        // still hold a removed entry.
        Set(s => s.AiCatalog.RemoveAll(entry => entry.HasSameIdentity(configuration)));
    }

    /// <summary>
    /// The delegate runs under the lock; its result is used after the lock is released.
    /// </summary>
    private T Get<T>(Func<Settings, T> read)
    {
        lock (_gate)
        {
            return read(_settings);
        }
    }

    /// <summary>
    /// The file write happens under the lock, so readers wait for it. If the change throws, Save is
    /// skipped, but whatever it changed before throwing stays in memory.
    /// </summary>
    private void Set(Action<Settings> change)
    {
        lock (_gate)
        {
            change(_settings);
            Save();
        }
    }

    private static Settings? Load(string path)
    {
        try
        {
            // Properties missing from the file keep their initializer values: a file without
            // filingSizeLimitMb loads with 35.
            return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllText(path), SettingsJsonContext.Default.Settings) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file gives the defaults; the next change writes a good file over it.
            Log.Warn(ex, "Settings in {Path:l} could not be read; the defaults apply", path);
            // Exception types other than these three are not caught here and leave the
            // constructor.
            return null;
        }
    }

    private void Save()
    {
        try
        {
            // The full path makes sure a bare name such as settings.json still has a directory,
            // since GetDirectoryName of it alone gives an empty string.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var temp = _path + ".tmp";
            // Names are camelCase and enums are stored as their names, per the context's options,
            // so renaming a property or enum member turns the stored value into its default on the
            // next load.
            File.WriteAllText(temp, JsonSerializer.Serialize(_settings, SettingsJsonContext.Default.Settings));
            // Written beside and then moved over, so a failed write leaves the previous file whole.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The change stays in memory for this run but is lost at the next start.
            Log.Warn(ex, "Settings could not be stored in {Path:l}", _path);
        }
    }

    /// <summary>The stored form, with the defaults the callers expect when nothing is stored.</summary>
    internal sealed class Settings
    {
        /// <summary>
        /// Guid.Empty, the default, is what the constructor takes to mean that no id has been made
        /// yet.
        /// </summary>
        public Guid InstallId { get; set; }
        public string LanguagePreference { get; set; } = Localization.LocalizationService.SystemPreference;
        public ThemeMode ThemeMode { get; set; } = ThemeMode.System;
        public bool HasShownTrialWelcome { get; set; }
        public bool HasShownTrialExpiryNotice { get; set; }
        public bool HasShownWatermarkNotice { get; set; }
        public bool HasShownTrialCapNotice { get; set; }
        public bool AutomaticallyCheckForUpdates { get; set; } = true;
        public bool KeepInTray { get; set; }
        public DateTimeOffset? LastSuccessfulAutomaticUpdateCheck { get; set; }
        public string OutputNamePattern { get; set; } = JobOutput.DefaultNamePattern;
        public string? OutputFolder { get; set; }
        public string ScansFolder { get; set; } = ScanFile.DefaultFolder;
        public Dictionary<string, ScanSettings> ScannerSettings { get; set; } = [];
        public string LastScannerId { get; set; } = string.Empty;
        public bool ReplaceOriginal { get; set; }
        public bool HasConfirmedReplaceOriginal { get; set; }
        public bool ArchivalPdf { get; set; }
        public bool SmallerImages { get; set; }
        public bool DropBlankPages { get; set; }
        public bool BlankSeparators { get; set; }
        public int FilingSizeLimitMb { get; set; } = 35;
        public List<string> AlsoWrite { get; set; } = [];
        public string? RecognitionPresetId { get; set; }
        public QueueViewMode QueueViewMode { get; set; } = QueueViewMode.Cards;
        /// <summary>
        /// Qualified because inside Settings the bare name CardWidth is the property, not the type.
        /// </summary>
        public double CardWidth { get; set; } = Services.CardWidth.Default;
        public bool QueueNeedsReview { get; set; }
        public OpenAiCompatibleConfiguration? AiConfiguration { get; set; }
        public List<OpenAiCompatibleConfiguration> AiCatalog { get; set; } = [];
    }

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(Settings))]
    private sealed partial class SettingsJsonContext : JsonSerializerContext;
}
