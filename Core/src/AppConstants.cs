using System;
using System.IO;

namespace Core;

/// <summary>
/// Central place for the application name and its data storage locations.
/// </summary>
public static class AppConstants
{
    public const string AppName = "Inklight";

    /// <summary>
    /// Optional environment override for the application data directory.
    /// </summary>
    public const string AppDataDirectoryEnvironmentVariable = "APP_DATA_DIRECTORY";

    /// <summary>
    /// Effective persistent application data directory. The optional override is normalized
    /// immediately so future path access cannot be affected by process working-directory changes.
    /// </summary>
    public static string AppDataDirectory
    {
        get
        {
            // Read on every access, so a change to the variable inside the running process takes
            // effect at the next lookup.
            string? overrideDirectory = Environment
                .GetEnvironmentVariable(AppDataDirectoryEnvironmentVariable);
            // A blank or whitespace-only override counts as unset; a relative override such as
            // "data" resolves against the working directory at the moment of this read.
            return string.IsNullOrWhiteSpace(overrideDirectory)
                ? DefaultAppDataDirectory
                : Path.GetFullPath(overrideDirectory);
        }
    }

    /// <summary>
    /// Resolves the canonical per-user application-data folder. The environment folder
    /// has platform-specific semantics: Windows maps to %APPDATA%, macOS to
    /// ~/Library/Application Support and Linux to $XDG_CONFIG_HOME or ~/.config.
    /// </summary>
    public static string DefaultAppDataDirectory
    {
        get
        {
            string applicationData = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create);

            // GetFolderPath returns an empty string rather than throwing when the folder cannot be
            // resolved, so this check prevents combining into a relative "inklight" path.
            if (applicationData.Length == 0)
            {
                throw new InvalidOperationException(
                    "Could not resolve the per-user application data directory. " +
                    $"Set {AppDataDirectoryEnvironmentVariable} to choose one explicitly.");
            }

            // Example: an application data folder of "/home/u/.config" gives
            // "/home/u/.config/inklight".
            return Path.Combine(applicationData, StorageFolderName);
        }
    }

    /// <summary>
    /// Sentry's native cache lives under application data.
    /// </summary>
    public static string SentryCacheDirectory
        => Path.Combine(AppDataDirectory, "sentry");

    /// <summary>
    /// Derived from AppDataDirectory on each access, so it follows the environment override.
    /// </summary>
    public static string ModelsDirectory
        => Path.Combine(AppDataDirectory, "models");

    /// <summary>
    /// Lowercase folder name used for the application's storage.
    /// </summary>
    public static readonly string StorageFolderName = "inklight";
}
