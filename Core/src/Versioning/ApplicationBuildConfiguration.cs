using System;
using System.Reflection;

namespace Core.Versioning;

/// <summary>
///     Value-semantics description of the .NET build configuration this
///     binary was compiled under. Singleton: use
///     <see cref="ApplicationBuildConfiguration.Current" />; do not
///     construct via <c>new</c>.
/// </summary>
/// <remarks>
///     Wraps the single <c>&lt;Configuration&gt;</c> value MSBuild
///     exposes. Any non-<c>"Release"</c> configuration is reported as
///     not being a production build.
/// </remarks>
public sealed record ApplicationBuildConfiguration
{
    /// <summary>
    ///     Canonical MSBuild <c>Configuration</c> value for the
    ///     production build.
    /// </summary>
    private const string ProductionConfiguration = "Release";
    /// <summary>
    /// Fixed at construction; with the private constructor this keeps record equality tied to the
    /// configuration name alone.
    /// </summary>
    private readonly string _name;

    private ApplicationBuildConfiguration(string name)
    {
        this._name = name;
    }

    /// <summary>
    ///     Configuration name (for example <c>"Release"</c>,
    ///     <c>"Debug"</c>, or <c>"Unknown"</c> when the assembly
    ///     supplied no value).
    /// </summary>
    public string Name
    {
        get
        {
            return this._name;
        }
    }

    /// <summary>
    ///     <c>true</c> when <see cref="Name" /> matches the canonical
    ///     <see cref="ProductionConfiguration" /> constant (ordinal,
    ///     case-sensitive comparison).
    /// </summary>
    public bool IsProduction
    {
        get
        {
            // Ordinal and case-sensitive: a configuration named "release" or "RELEASE" is not
            // treated as production.
            return string.Equals(this.Name, ProductionConfiguration, StringComparison.Ordinal);
        }
    }

    /// <summary>
    ///     Singleton-equivalent value the application reads. Resolved
    ///     once by reading
    ///     <see cref="System.Reflection.AssemblyConfigurationAttribute" />
    ///     off the entry assembly, or off this assembly when there is no
    ///     entry assembly.
    /// </summary>
    public static ApplicationBuildConfiguration Current { get; } = FromAssembly(Assembly.GetEntryAssembly() ?? typeof(ApplicationBuildConfiguration).Assembly);

    /// <summary>
    ///     Materialises a configuration with the given name, as supplied.
    /// </summary>
    /// <param name="name">Configuration string, typically from <see cref="System.Reflection.AssemblyConfigurationAttribute" />.</param>
    internal static ApplicationBuildConfiguration FromName(string name)
    {
        return new ApplicationBuildConfiguration(name);
    }

    /// <summary>
    ///     Materialises the build configuration from the supplied
    ///     assembly's <c>AssemblyConfigurationAttribute</c>.
    ///     <c>"Unknown"</c> is substituted when the attribute is
    ///     absent or its value is null, empty or whitespace.
    /// </summary>
    /// <param name="assembly">Assembly whose <c>AssemblyConfigurationAttribute</c> drives the read.</param>
    internal static ApplicationBuildConfiguration FromAssembly(Assembly assembly)
    {
        var rawName = assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration;
        // Null, empty and whitespace-only attribute values all collapse to "Unknown", so Name is
        // never blank and such builds never count as production.
        var name = string.IsNullOrWhiteSpace(rawName) ? "Unknown" : rawName;

        return FromName(name);
    }
}
