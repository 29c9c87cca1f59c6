/*
 * Maps each view model type to a factory for its view and serves as Avalonia's data template.
 * Match accepts any ViewModelBase, but Build looks up the exact runtime type and throws when there
 * is no entry. A subclass of a mapped view model is therefore matched but not built.
 * VerifyAllMappings builds every registered view and confirms that an unknown type is rejected.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System.Collections.Generic;
using System.Linq;
using Core.ViewModels;
using Core.Views;

namespace Core;

/// <summary>
/// Given a view model, returns the corresponding view if possible.
/// </summary>
public sealed class ViewLocator : IDataTemplate, ITemplate<object, Control>
{
    /// <summary>
    /// ToDictionary throws on a duplicate view model type, so registering one twice fails when the
    /// class is first used.
    /// </summary>
    private static readonly IReadOnlyDictionary<Type, ViewMapping> ViewMappings =
        new[]
        {
            Map<MainViewModel, MainView>(() => new MainView()),
            Map<HomeViewModel, HomeView>(() => new HomeView()),
            Map<DocumentDetailViewModel, DocumentDetailView>(() => new DocumentDetailView()),
            Map<CheckViewModel, CheckView>(() => new CheckView())
        }.ToDictionary(mapping => mapping.ViewModelType);

    /// <summary>
    /// Exposes the pairs without their factories, so callers can inspect the mappings without
    /// constructing views.
    /// </summary>
    public static IReadOnlyDictionary<Type, Type> MappedViewTypes { get; } =
        ViewMappings.ToDictionary(entry => entry.Key, entry => entry.Value.ViewType);

    public Control? Build(object? param)
    {
        // A null parameter yields no view. Any other object is looked up by its exact runtime
        // type.
        return param is null ? null : Build(param.GetType());
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }

    /// <summary>
    /// Constructs every mapped view and checks that an unmapped view model is rejected.
    /// </summary>
    public static void VerifyAllMappings()
    {
        foreach (ViewMapping mapping in ViewMappings.Values)
        {
            // Catches a factory that returns a type other than the one it was registered with.
            Control view = Build(mapping.ViewModelType);
            if (view.GetType() != mapping.ViewType)
                throw new InvalidOperationException(
                    $"ViewLocator did not map '{mapping.ViewModelType.FullName}' to '{mapping.ViewType.FullName}'.");
        }

        try
        {
            Build(typeof(UnmappedProbeViewModel));
        }
        catch (InvalidOperationException ex)
            when (ex.Message.Contains(nameof(UnmappedProbeViewModel), StringComparison.Ordinal))
        {
            return;
        }

        throw new InvalidOperationException("ViewLocator accepted an unmapped view model.");
    }

    private static Control Build(Type viewModelType)
    {
        if (ViewMappings.TryGetValue(viewModelType, out ViewMapping? mapping))
            return mapping.Factory();

        throw new InvalidOperationException($"No view is mapped for '{viewModelType.FullName}'.");
    }

    /// <summary>
    /// Wraps the typed factory as Func&lt;Control&gt; so that views of different types fit one
    /// record type.
    /// </summary>
    private static ViewMapping Map<TViewModel, TView>(Func<TView> factory)
        where TViewModel : ViewModelBase
        where TView : Control
        => new(typeof(TViewModel), typeof(TView), () => factory());

    private sealed record ViewMapping(
        Type ViewModelType,
        Type ViewType,
        Func<Control> Factory);

    /// <summary>
    /// Probe type that deliberately has no view mapping.
    /// </summary>
    private sealed class UnmappedProbeViewModel : ViewModelBase;
}
