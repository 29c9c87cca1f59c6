using System.Globalization;
using System.Runtime.InteropServices;

using Core.Versioning;

namespace Core.Services.Diagnostics;

/// <summary>
/// Reads the application and host identity shown by the native diagnostics reporter.
/// </summary>
/// <param name="VersionIdentity">Current application version and release channel.</param>
/// <param name="OperatingSystem">The operating system description.</param>
/// <param name="Architecture">The .NET process architecture.</param>
/// <param name="Locale">The runtime UI culture name.</param>
public sealed record DiagnosticRuntimeMetadata(
    ApplicationVersion VersionIdentity,
    string OperatingSystem,
    string Architecture,
    string Locale)
{
    /// <summary>
    /// Gets the compact user-facing application version.
    /// </summary>
    public string AppVersion => VersionIdentity.DiagnosticVersion;

    /// <summary>
    /// Gets the release channel name.
    /// </summary>
    public string ReleaseChannel => VersionIdentity.ReleaseChannel;

    /// <summary>
    /// Captures the current native application and host identity.
    /// </summary>
    public static DiagnosticRuntimeMetadata Capture() => Capture(ApplicationVersion.Current);

    /// <summary>
    /// Takes the version as a parameter so callers inside the assembly can supply a fixed identity,
    /// while OS, architecture and locale are still read from the live host.
    /// </summary>
    internal static DiagnosticRuntimeMetadata Capture(ApplicationVersion applicationVersion) => new(
        applicationVersion,
        RuntimeInformation.OSDescription,
        RuntimeInformation.ProcessArchitecture.ToString(),
        CultureInfo.CurrentUICulture.Name);
}
