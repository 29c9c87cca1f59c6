using Splat;

namespace Platform.Desktop;

/// <summary>Registers the services one desktop platform provides.</summary>
internal interface IDesktopServiceRegistrar
{
    /// <summary>Registers the platform's services and hands back those the rest of start-up uses directly.</summary>
    DesktopServiceRegistration Register(IMutableDependencyResolver services);
}
