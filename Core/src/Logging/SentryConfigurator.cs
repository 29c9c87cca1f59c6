/*
 * Sets up error reporting through the Sentry SDK from environment variables, falling back to a
 * built-in DSN, and records what was chosen for later display. Initialize must run first. The NLog
 * target is added with SDK initialization turned off, and capture and flush do nothing until the
 * SDK is enabled.
 */
using System;
using System.Globalization;
using Core.Versioning;
using NLog;
using NLog.Config;
using Sentry;
using Sentry.NLog;
using Sentry.Protocol;

namespace Core.Logging;

public static class SentryConfigurator
{
    private static readonly TimeSpan FlushTimeout = TimeSpan.FromSeconds(2);

    private const string DefaultDsn = "https://examplePublicKey@o0.ingest.sentry.io/0";
    private const string DsnVariable = "SENTRY_DSN";
    private const string EnvironmentVariable = "SENTRY_ENVIRONMENT";
    private const string ReleaseVariable = "SENTRY_RELEASE";
    private const string DebugVariable = "SENTRY_DEBUG";
    private const string TracesSampleRateVariable = "SENTRY_TRACES_SAMPLE_RATE";

    public static bool IsConfigured => true;

    /// <summary>
    /// Null until Initialize runs; afterwards holds the DSN source, the resolved release, the
    /// environment and the sample rate.
    /// </summary>
    public static SentryInitializationStatus? LastInitializationStatus { get; private set; }

    public static IDisposable Initialize()
    {
        string? configuredDsn = ReadString(DsnVariable);
        string? release = ResolveRelease(ReadString(ReleaseVariable), ApplicationVersion.Current);
        string? environment = ReadString(EnvironmentVariable);
        double? tracesSampleRate = ReadSampleRate(TracesSampleRateVariable);

        LastInitializationStatus = new SentryInitializationStatus(
            configuredDsn is null ? "built-in" : "environment",
            release,
            environment,
            tracesSampleRate);

        // Disposing the returned handle shuts the SDK down; environment and sample rate are set
        // only when supplied, so SDK defaults stand otherwise.
        return SentrySdk.Init(options =>
        {
            options.Dsn = configuredDsn ?? DefaultDsn;
            options.IsGlobalModeEnabled = true;
            options.AttachStacktrace = true;
            options.SendDefaultPii = false;
            options.Debug = ReadBoolean(DebugVariable);
            options.Release = release;
            options.CacheDirectoryPath = AppConstants.SentryCacheDirectory;

            if (environment is not null)
                options.Environment = environment;
            if (tracesSampleRate is not null)
                options.TracesSampleRate = tracesSampleRate.Value;
        });
    }

    public static void AddNLogTarget(LoggingConfiguration config)
    {
        if (!IsConfigured)
            return;

        config.AddSentry(options =>
        {
            // Messages at Error and above become events and Info and above become breadcrumbs,
            // each tagged with its logger name.
            options.InitializeSdk = false;
            options.Layout = "${message}";
            options.BreadcrumbLayout = "${logger}: ${message}";
            options.MinimumBreadcrumbLevel = LogLevel.Info;
            options.MinimumEventLevel = LogLevel.Error;
            options.AddTag("logger", "${logger}");
        });
    }

    public static void CaptureUnhandledException(Exception exception, string mechanism)
    {
        if (!SentrySdk.IsEnabled)
            return;

        // These data keys make Sentry report the exception as unhandled under the given mechanism
        // name.
        exception.Data[Mechanism.HandledKey] = false;
        exception.Data[Mechanism.MechanismKey] = mechanism;
        SentrySdk.CaptureException(exception);
    }

    public static void Flush()
    {
        if (!SentrySdk.IsEnabled)
            return;

        // Blocks the calling thread for at most two seconds while queued events are sent.
        SentrySdk.FlushAsync(FlushTimeout).GetAwaiter().GetResult();
    }

    private static bool TryGetEnvironmentValue(string name, out string value)
    {
        // Whitespace-only values count as unset; other values are returned untrimmed.
        value = Environment.GetEnvironmentVariable(name) ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value);
    }

    private static string? ReadString(string name) =>
        TryGetEnvironmentValue(name, out string value) ? value : null;

    private static bool ReadBoolean(string name)
    {
        if (ReadString(name) is not { } value)
            return false;

        // Only "1", "true" or "yes", in any case, enable the flag; "on" or anything else reads as
        // false.
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
    }

    private static double? ReadSampleRate(string name)
    {
        if (ReadString(name) is not { } value)
            return null;

        // Parsed with the invariant culture and kept only within 0 to 1 inclusive: "0.25" gives
        // 0.25, while "1.5" or "0,5" give null.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double rate) && rate is >= 0 and <= 1
            ? rate
            : null;
    }

    /// <summary>
    /// An explicit override wins over the release derived from the application version.
    /// </summary>
    internal static string ResolveRelease(string? releaseOverride, ApplicationVersion applicationVersion) =>
        releaseOverride ?? applicationVersion.SentryRelease;
}

public sealed record SentryInitializationStatus(
    string DsnSource,
    string? Release,
    string? Environment,
    double? TracesSampleRate);
