// Stand-in for Splat.Microsoft.Extensions.DependencyInjection (not served here): points Splat's locator at MS DI.
using Microsoft.Extensions.DependencyInjection;

namespace Splat.Microsoft.Extensions.DependencyInjection;

public static class SplatMicrosoftExtensions
{
    /// <summary>Makes Splat's locator register into <paramref name="serviceCollection"/>.</summary>
    public static void UseMicrosoftDependencyResolver(this IServiceCollection serviceCollection) =>
        AppLocator.SetLocator(new MicrosoftDependencyResolver(serviceCollection));

    /// <summary>
    /// Makes Splat's locator resolve from the built <paramref name="serviceProvider"/>: the resolver already in
    /// place is handed the provider, otherwise a new one over it replaces the locator.
    /// </summary>
    public static void UseMicrosoftDependencyResolver(this IServiceProvider serviceProvider)
    {
        if (AppLocator.Current is MicrosoftDependencyResolver resolver)
        {
            resolver.UpdateContainer(serviceProvider);
        }
        else
        {
            AppLocator.SetLocator(new MicrosoftDependencyResolver(serviceProvider));
        }
    }
}
