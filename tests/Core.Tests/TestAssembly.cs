using System.Runtime.CompilerServices;
using Core.Logging;
using Xunit;

// The program's services live in Splat's one global locator, which the queue tests replace the way
// Program does; tests that read it must not run while that happens.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests;

internal static class TestAssembly
{
    /// <summary>As Program.Main does first: ReactiveUI's logging goes through NLog.</summary>
    [ModuleInitializer]
    internal static void AttachLogging() => LoggingConfigurator.AttachSplatLogger();
}
