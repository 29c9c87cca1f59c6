using System.Diagnostics.CodeAnalysis;

namespace ReactiveUI.Binding.Generated;

/// <summary>
/// Placeholder for the generated binder registration.
/// </summary>
[ExcludeFromCodeCoverage]
internal static class __GeneratedBinderRegistration
{
    /// <summary>
    /// No-op registration hook.
    /// </summary>
    internal static void Initialize()
    {
    }
}
