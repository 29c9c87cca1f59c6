using System;
using System.Reflection;

namespace Core.Versioning;

/// <summary>
///     Value-semantics materialisation of the application's build
///     version. Singleton: use <see cref="ApplicationVersion.Current" />;
///     do not construct via <c>new</c>.
/// </summary>
/// <remarks>
///     Two view helpers: <see cref="UserVisibleVersion" /> for
///     user-visible strings and <see cref="DiagnosticVersion" />
///     for diagnostic surfaces.
/// </remarks>
public sealed record ApplicationVersion
{
    private readonly string _semVer;
    private readonly string _informationalVersion;
    private readonly ReleaseChannelKind _releaseChannel;

    private ApplicationVersion(string semVer, string informationalVersion, ReleaseChannelKind releaseChannel)
    {
        this._semVer = semVer;
        this._informationalVersion = informationalVersion;
        this._releaseChannel = releaseChannel;
    }

    /// <summary>
    ///     Version with any build-metadata segment (everything from the
    ///     first <c>+</c>) removed; a pre-release segment is kept
    ///     (e.g. <c>"1.8.0-beta.1+abc1234"</c> yields
    ///     <c>"1.8.0-beta.1"</c>).
    /// </summary>
    public string SemVer
    {
        get
        {
            return this._semVer;
        }
    }

    /// <summary>
    ///     Full informational version including pre-release and
    ///     build-metadata segments (e.g. <c>"1.8.0-beta.1+abc1234"</c>).
    /// </summary>
    public string InformationalVersion
    {
        get
        {
            return this._informationalVersion;
        }
    }

    /// <summary>
    ///     Release channel label derived from the pre-release segment of
    ///     <see cref="InformationalVersion" />: <c>"stable"</c> when there
    ///     is no pre-release segment, <c>"beta"</c> / <c>"rc"</c> for
    ///     those pre-release identifiers, and <c>"ci"</c> for any other
    ///     pre-release identifier.
    /// </summary>
    public string ReleaseChannel
    {
        get
        {
            return this._releaseChannel switch
            {
                ReleaseChannelKind.Stable => "stable",
                ReleaseChannelKind.Beta => "beta",
                ReleaseChannelKind.ReleaseCandidate => "rc",
                ReleaseChannelKind.ContinuousIntegration => "ci",
                _ => throw new InvalidOperationException($"Unsupported release channel: {this._releaseChannel}."),
            };
        }
    }

    /// <summary>
    ///     Version for user-visible surfaces. Mirrors
    ///     <see cref="SemVer" />.
    /// </summary>
    public string UserVisibleVersion
    {
        get
        {
            return this.SemVer;
        }
    }

    /// <summary>
    ///     Version string for diagnostic surfaces. Mirrors
    ///     <see cref="InformationalVersion" />.
    /// </summary>
    public string DiagnosticVersion
    {
        get
        {
            return this.InformationalVersion;
        }
    }

    /// <summary>
    ///     Version suitable for an HTTP <c>User-Agent</c> product token.
    ///     Mirrors <see cref="SemVer" />.
    /// </summary>
    public string HttpProductVersion
    {
        get
        {
            return this.SemVer;
        }
    }

    /// <summary>
    ///     Sentry release tag for this build: composes
    ///     <see cref="AppConstants.StorageFolderName" /> with
    ///     <see cref="InformationalVersion" /> as <c>"name@version"</c>.
    /// </summary>
    public string SentryRelease
    {
        get
        {
            // For "1.8.0-beta.1+abc1234" the tag keeps the build metadata after the '@', so
            // distinct builds of the same SemVer report as separate releases.
            return $"{AppConstants.StorageFolderName}@{this.InformationalVersion}";
        }
    }

    /// <summary>
    ///     Materialises an informational version. The
    ///     <see cref="SemVer" /> portion is everything before the first
    ///     <c>+</c> character; the text after the first <c>-</c> in it
    ///     drives the <see cref="ReleaseChannel" />. The full string is
    ///     kept as <see cref="InformationalVersion" />.
    /// </summary>
    /// <param name="informationalVersion">Informational-version string, with optional pre-release and build-metadata segments.</param>
    internal static ApplicationVersion FromInformationalVersion(string informationalVersion)
    {
        // Splitting at most once on '+' keeps any later '+' inside the discarded metadata; with no
        // '+', element zero is the whole string.
        var semVer = informationalVersion.Split('+', 2, StringSplitOptions.None)[0];
        // Searched only within the SemVer part, so a '-' inside build metadata never changes the
        // channel.
        var dashIndex = semVer.IndexOf('-', StringComparison.Ordinal);
        ReleaseChannelKind releaseChannel;
        // A trailing dash with nothing after it passes an empty string, which maps to the "ci"
        // channel.
        if (dashIndex >= 0)
        {
            // Everything after the first dash is the pre-release text, e.g. "1.8.0-rc.2" passes
            // "rc.2" and yields ReleaseCandidate.
            releaseChannel = ChannelFrom(semVer[(dashIndex + 1)..]);
        }
        else
        {
            releaseChannel = ReleaseChannelKind.Stable;
        }

        return new ApplicationVersion(semVer, informationalVersion, releaseChannel);
    }

    /// <summary>
    ///     Materialises the assembly's build version, preferring
    ///     <see cref="System.Reflection.AssemblyInformationalVersionAttribute" />
    ///     when present and falling back to the three-part
    ///     <c>Major.Minor.Build</c> form of the assembly version
    ///     (<c>"0.0.0"</c> when there is none). Routes through
    ///     <see cref="FromInformationalVersion" />.
    /// </summary>
    /// <param name="assembly">Assembly to materialise the version from.</param>
    internal static ApplicationVersion FromAssembly(Assembly assembly)
    {
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // A whitespace-only informational version is ignored in favour of the assembly version.
        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            var version = assembly.GetName().Version;
            // Build is -1 when the assembly version has only two parts, so Math.Max clamps it;
            // version 2.3 becomes "2.3.0".
            informationalVersion = version == null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
        }

        return FromInformationalVersion(informationalVersion);
    }

    /// <summary>
    ///     Maps the first identifier of the pre-release segment to the
    ///     channel: <c>"beta"</c> → <see cref="ApplicationVersion.ReleaseChannelKind.Beta" />, <c>"rc"</c> →
    ///     <see cref="ApplicationVersion.ReleaseChannelKind.ReleaseCandidate" />, and anything else
    ///     → <see cref="ApplicationVersion.ReleaseChannelKind.ContinuousIntegration" />.
    /// </summary>
    private static ReleaseChannelKind ChannelFrom(string prerelease)
    {
        // Only the first dot-separated identifier decides the channel: "beta.1" gives Beta, while
        // "beta1" or "Beta" fall through to the "ci" channel because matching is exact.
        var identifier = prerelease.Split('.', 2, StringSplitOptions.None)[0];
        return identifier switch
        {
            "beta" => ReleaseChannelKind.Beta,
            "rc" => ReleaseChannelKind.ReleaseCandidate,
            _ => ReleaseChannelKind.ContinuousIntegration,
        };
    }

    /// <summary>
    ///     Singleton-equivalent value the application reads. Resolved
    ///     once via <see cref="FromAssembly" /> on the entry assembly,
    ///     or on this assembly when there is no entry assembly.
    /// </summary>
    public static ApplicationVersion Current { get; } = FromAssembly(Assembly.GetEntryAssembly() ?? typeof(ApplicationVersion).Assembly);
    /// <summary>
    /// Private so the only public view of the channel is the lowercase string label.
    /// </summary>
    private enum ReleaseChannelKind
    {
        Stable,
        Beta,
        ReleaseCandidate,
        ContinuousIntegration
    }
}
