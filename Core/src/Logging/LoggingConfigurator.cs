using NLog;
using NLog.Config;
using NLog.Targets;

namespace Core.Logging;

/// <summary>
/// Configures NLog for the application: a file target (always on) plus a ring-buffer
/// target kept in memory so the diagnostics dump can include the last N log entries. Driven by
/// the same <see cref="AppConstants.AppDataDirectory"/> as settings/state so logs live together.
/// </summary>
public static class LoggingConfigurator
{
    /// <summary>
    /// Resolved once on type load, so AppDataDirectory must be fixed before this class is first
    /// touched.
    /// </summary>
    private static readonly string LogFile = Path.Combine(AppConstants.AppDataDirectory, "app.log");

    private const string LogLayout =
        "${longdate} ${level:uppercase=true:padding=-5} ${logger:shortName=true} ${message} ${exception:format=tostring}";

    /// <summary>
    /// The ring buffer keeps only the newest 500 entries for the diagnostics dump.
    /// </summary>
    private const int RecentLogCapacity = 500;

    public static RecentLogTarget RecentLogs { get; } = new(RecentLogCapacity)
    {
        Name = "recentLogs",
        Layout = LogLayout,
    };

    private static readonly FileTarget FileTarget = new("file")
    {
        FileName = LogFile,
        Layout = LogLayout,
        // Keep the file handle open between writes rather than reopening it per write.
        KeepFileOpen = true,
    };

    public static void Configure()
    {
        // Created first so the file target can open its log file in the directory.
        Directory.CreateDirectory(AppConstants.AppDataDirectory);

        var configuration = new LoggingConfiguration();

        // ReactiveUI's MessageBus logs a Debug line per message published, which would swamp
        // the ring buffer and the log file. Warn and above still get through.
        configuration.LoggingRules.Add(new LoggingRule { LoggerNamePattern = "ReactiveUI.MessageBus", FinalMinLevel = LogLevel.Warn });

        // Info and above go to both targets; Debug and Trace are not recorded.
        configuration.AddRule(LogLevel.Info, LogLevel.Fatal, FileTarget, "*");
        configuration.AddRule(LogLevel.Info, LogLevel.Fatal, RecentLogs, "*");

        // Wired before the assignment below, like the rules above — NLog applies a configuration
        // when it's set, so Sentry must be part of that one configuration.
        SentryConfigurator.AddNLogTarget(configuration);

        // Assigning the configuration is what activates it, so every target and rule must be added
        // beforehand.
        LogManager.Configuration = configuration;

        // Logged only after the assignment, since earlier messages would reach no target.
        var logger = LogManager.GetCurrentClassLogger();
        logger.Info("Logging initialized → {0}", LogFile);

        // Record what Sentry was given, so a missing or unexpected event can be diagnosed from
        // the log.
        if (SentryConfigurator.LastInitializationStatus is { } sentry)
        {
            // Null environment or sample rate are written as placeholders so the line always shows
            // each field.
            logger.Info(
                "Sentry initialized using {0} DSN; release={1}; environment={2}; tracesSampleRate={3}",
                sentry.DsnSource,
                sentry.Release,
                sentry.Environment ?? "(default)",
                sentry.TracesSampleRate?.ToString("0.###") ?? "(disabled)");
        }
    }

    /// <summary>
    /// Routes Splat/ReactiveUI logging to NLog through the wrapping full logger.
    /// Call after <see cref="Configure"/> and before the first ReactiveObject is created.
    /// </summary>
    public static void AttachSplatLogger() => Splat.NLog.MutableDependencyResolverExtensions.UseNLogWithWrappingFullLogger(Splat.Locator.CurrentMutable);
}
