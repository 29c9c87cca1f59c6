/*
 * Adapts Microsoft.Extensions.Logging calls to the NLog logger named NAPS2, through one shared
 * instance that nothing else can construct. Each Log call maps the level, asks NLog whether that
 * level is on, and only then runs the caller's formatter and writes the text with any exception;
 * scopes are not kept.
 */
using Microsoft.Extensions.Logging;
using NLog;

namespace Platform.Desktop.Services.Scan;

/// <summary>
/// Hands the scanner SDK's log lines to NLog under the SDK's name.
/// </summary>
internal sealed class Naps2Logger : Microsoft.Extensions.Logging.ILogger
{
    public static Naps2Logger Instance { get; } = new();

    private static readonly Logger Target = LogManager.GetLogger("NAPS2");

    private Naps2Logger()
    {
    }

    /// <summary>
    /// Returning null means an opened scope adds nothing to later lines, and a using block over it
    /// is still valid.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => Target.IsEnabled(Level(logLevel));

    public void Log<TState>(
        Microsoft.Extensions.Logging.LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        NLog.LogLevel level = Level(logLevel);
        if (Target.IsEnabled(level))
        {
            Target.Log(level, exception, formatter(state, exception));
        }
    }

    /// <summary>
    /// LogLevel.None and any value not named here map to Off, so they are never written.
    /// </summary>
    private static NLog.LogLevel Level(Microsoft.Extensions.Logging.LogLevel level) => level switch
    {
        Microsoft.Extensions.Logging.LogLevel.Trace => NLog.LogLevel.Trace,
        Microsoft.Extensions.Logging.LogLevel.Debug => NLog.LogLevel.Debug,
        Microsoft.Extensions.Logging.LogLevel.Information => NLog.LogLevel.Info,
        Microsoft.Extensions.Logging.LogLevel.Warning => NLog.LogLevel.Warn,
        Microsoft.Extensions.Logging.LogLevel.Error => NLog.LogLevel.Error,
        Microsoft.Extensions.Logging.LogLevel.Critical => NLog.LogLevel.Fatal,
        _ => NLog.LogLevel.Off,
    };
}
