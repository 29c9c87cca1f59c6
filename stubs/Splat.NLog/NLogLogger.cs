// Stand-in for Splat.NLog (not served here): a Splat ILogger that writes through an NLog logger.
namespace Splat.NLog;

/// <summary>Writes Splat log entries to an NLog logger; its level is the lowest one NLog has enabled.</summary>
public sealed class NLogLogger : ILogger
{
    private readonly global::NLog.Logger _inner;

    public NLogLogger(global::NLog.Logger inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    public LogLevel Level =>
        _inner.IsDebugEnabled ? LogLevel.Debug :
        _inner.IsInfoEnabled ? LogLevel.Info :
        _inner.IsWarnEnabled ? LogLevel.Warn :
        _inner.IsErrorEnabled ? LogLevel.Error :
        LogLevel.Fatal;

    public void Write(string message, LogLevel logLevel) =>
        _inner.Log(ToNLog(logLevel), message);

    public void Write(Exception exception, string message, LogLevel logLevel) =>
        _inner.Log(ToNLog(logLevel), exception, message);

    public void Write(string message, Type type, LogLevel logLevel) =>
        global::NLog.LogManager.GetLogger(type.ToString()).Log(ToNLog(logLevel), message);

    public void Write(Exception exception, string message, Type type, LogLevel logLevel) =>
        global::NLog.LogManager.GetLogger(type.ToString()).Log(ToNLog(logLevel), exception, message);

    private static global::NLog.LogLevel ToNLog(LogLevel level) => level switch
    {
        LogLevel.Debug => global::NLog.LogLevel.Debug,
        LogLevel.Info => global::NLog.LogLevel.Info,
        LogLevel.Warn => global::NLog.LogLevel.Warn,
        LogLevel.Error => global::NLog.LogLevel.Error,
        _ => global::NLog.LogLevel.Fatal,
    };
}
