// Stand-in for Splat.NLog (not served here): registers a Splat log manager whose loggers write to NLog.
namespace Splat.NLog;

public static class MutableDependencyResolverExtensions
{
    /// <summary>
    /// Registers an <see cref="ILogManager"/> that hands out, per type, a <see cref="WrappingFullLogger"/>
    /// over the NLog logger named after that type.
    /// </summary>
    public static void UseNLogWithWrappingFullLogger(this IMutableDependencyResolver instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        var manager = new FuncLogManager(type =>
            new WrappingFullLogger(new NLogLogger(global::NLog.LogManager.GetLogger(type.ToString()))));
        instance.RegisterConstant<ILogManager>(manager);
    }
}
