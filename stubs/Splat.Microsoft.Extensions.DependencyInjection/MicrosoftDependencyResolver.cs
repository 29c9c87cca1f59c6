// Stand-in for Splat.Microsoft.Extensions.DependencyInjection (not served here): a Splat resolver over
// Microsoft.Extensions.DependencyInjection. Registrations go into the service collection until a built
// provider is handed over; from then on every lookup comes from that provider and the container is closed.
using Microsoft.Extensions.DependencyInjection;

namespace Splat.Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Implements Splat's resolver over Microsoft dependency injection. Registrations without a
/// contract become descriptors in a service collection. Registrations with a contract go into a
/// separate dictionary of factory lists keyed by type and contract, which the provider never sees.
/// Lookups without a contract go through a provider that is built lazily from the collection and
/// dropped whenever a registration changes. Once UpdateContainer hands over a provider, the
/// collection is discarded, and any later registration or unregistration throws, named ones
/// included. A missing service type is stored under a private wrapper type whose factory runs on
/// lookup. One lock guards all of this state, and a single lookup returns the last registration.
/// </summary>
public sealed class MicrosoftDependencyResolver : IDependencyResolver
{
    private const string ImmutableMessage = "This container has already been built and cannot be modified.";
    private readonly object _gate = new();
    // Registrations under a contract name: MS DI has no named services of this shape.
    private readonly Dictionary<(Type Type, string Contract), List<Func<object?>>> _contracts = [];
    private IServiceCollection? _services;
    private IServiceProvider? _provider;
    private bool _isImmutable;

    public MicrosoftDependencyResolver(IServiceCollection? services = null) =>
        _services = services ?? new ServiceCollection();

    public MicrosoftDependencyResolver(IServiceProvider serviceProvider) =>
        UpdateContainer(serviceProvider);

    /// <summary>Hands over the built provider; the resolver resolves from it and takes no more registrations.</summary>
    public void UpdateContainer(IServiceProvider serviceProvider)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);
        lock (_gate)
        {
            _services = null;
            _provider = serviceProvider;
            _isImmutable = true;
        }
    }

    /// <summary>The handed-over provider, or one built from the collection as it stands (rebuilt after each change).</summary>
    private IServiceProvider Provider
    {
        get
        {
            lock (_gate)
            {
                return _provider ??= _services!.BuildServiceProvider();
            }
        }
    }

    public object? GetService(Type? serviceType) => GetService(serviceType, null);

    public object? GetService(Type? serviceType, string? contract) =>
        GetServices(serviceType, contract).LastOrDefault();

    public T? GetService<T>() => (T?)GetService(typeof(T));

    public T? GetService<T>(string? contract) => (T?)GetService(typeof(T), contract);

    public IEnumerable<object> GetServices(Type? serviceType) => GetServices(serviceType, null);

    public IEnumerable<object> GetServices(Type? serviceType, string? contract)
    {
        if (!string.IsNullOrWhiteSpace(contract))
        {
            List<Func<object?>> factories;
            lock (_gate)
            {
                factories = _contracts.TryGetValue((serviceType ?? typeof(NullServiceType), contract), out var list) ? [.. list] : [];
            }

            return factories.Select(factory => factory()).OfType<object>().ToList();
        }

        if (serviceType is null)
        {
            return Provider.GetServices<NullServiceType>().Select(wrapper => wrapper.Factory()).OfType<object>().ToList();
        }

        return Provider.GetServices(serviceType).OfType<object>().ToList();
    }

    public IEnumerable<T> GetServices<T>() => GetServices(typeof(T)).Cast<T>();

    public IEnumerable<T> GetServices<T>(string? contract) => GetServices(typeof(T), contract).Cast<T>();

    public bool HasRegistration(Type? serviceType) => HasRegistration(serviceType, null);

    public bool HasRegistration(Type? serviceType, string? contract)
    {
        var type = serviceType ?? typeof(NullServiceType);
        lock (_gate)
        {
            if (!string.IsNullOrWhiteSpace(contract))
            {
                return _contracts.TryGetValue((type, contract), out var list) && list.Count > 0;
            }

            if (_services is not null)
            {
                return _services.Any(descriptor => descriptor.ServiceType == type);
            }
        }

        return Provider.GetService(type) is not null;
    }

    public bool HasRegistration<T>() => HasRegistration(typeof(T));

    public bool HasRegistration<T>(string? contract) => HasRegistration(typeof(T), contract);

    public void Register(Func<object?> factory, Type? serviceType) => Register(factory, serviceType, null);

    public void Register(Func<object?> factory, Type? serviceType, string? contract)
    {
        ArgumentNullException.ThrowIfNull(factory);
        lock (_gate)
        {
            var services = Mutable();
            if (!string.IsNullOrWhiteSpace(contract))
            {
                var key = (serviceType ?? typeof(NullServiceType), contract);
                if (!_contracts.TryGetValue(key, out var list))
                {
                    _contracts[key] = list = [];
                }

                list.Add(factory);
                return;
            }

            if (serviceType is null)
            {
                services.AddTransient(_ => new NullServiceType(factory));
            }
            else
            {
                services.AddTransient(serviceType, _ => factory()!);
            }
        }
    }

    public void Register<T>(Func<T?> factory) => Register(() => factory(), typeof(T));

    public void Register<T>(Func<T?> factory, string? contract) => Register(() => factory(), typeof(T), contract);

    public void Register<TService, TImplementation>()
        where TService : class
        where TImplementation : class, TService, new() =>
        Register(() => new TImplementation(), typeof(TService));

    public void Register<TService, TImplementation>(string? contract)
        where TService : class
        where TImplementation : class, TService, new() =>
        Register(() => new TImplementation(), typeof(TService), contract);

    public void RegisterConstant<T>(T? value) where T : class => RegisterConstant(value, null);

    public void RegisterConstant<T>(T? value, string? contract) where T : class
    {
        if (!string.IsNullOrWhiteSpace(contract) || value is null)
        {
            Register(() => value, typeof(T), contract);
            return;
        }

        lock (_gate)
        {
            Mutable().AddSingleton(typeof(T), value);
        }
    }

    public void RegisterLazySingleton<T>(Func<T?> valueFactory) where T : class => RegisterLazySingleton(valueFactory, null);

    public void RegisterLazySingleton<T>(Func<T?> valueFactory, string? contract) where T : class
    {
        ArgumentNullException.ThrowIfNull(valueFactory);
        var lazy = new Lazy<T?>(valueFactory, LazyThreadSafetyMode.ExecutionAndPublication);
        Register(() => lazy.Value, typeof(T), contract);
    }

    public void UnregisterCurrent(Type? serviceType) => UnregisterCurrent(serviceType, null);

    public void UnregisterCurrent(Type? serviceType, string? contract)
    {
        var type = serviceType ?? typeof(NullServiceType);
        lock (_gate)
        {
            var services = Mutable();
            if (!string.IsNullOrWhiteSpace(contract))
            {
                if (_contracts.TryGetValue((type, contract), out var list) && list.Count > 0)
                {
                    list.RemoveAt(list.Count - 1);
                }

                return;
            }

            if (services.LastOrDefault(descriptor => descriptor.ServiceType == type) is { } last)
            {
                services.Remove(last);
            }
        }
    }

    public void UnregisterCurrent<T>() => UnregisterCurrent(typeof(T));

    public void UnregisterCurrent<T>(string? contract) => UnregisterCurrent(typeof(T), contract);

    public void UnregisterAll(Type? serviceType) => UnregisterAll(serviceType, null);

    public void UnregisterAll(Type? serviceType, string? contract)
    {
        var type = serviceType ?? typeof(NullServiceType);
        lock (_gate)
        {
            var services = Mutable();
            if (!string.IsNullOrWhiteSpace(contract))
            {
                _contracts.Remove((type, contract));
                return;
            }

            foreach (var descriptor in services.Where(descriptor => descriptor.ServiceType == type).ToList())
            {
                services.Remove(descriptor);
            }
        }
    }

    public void UnregisterAll<T>() => UnregisterAll(typeof(T));

    public void UnregisterAll<T>(string? contract) => UnregisterAll(typeof(T), contract);

    /// <summary>Registration callbacks are not offered by an MS DI container, as in the package.</summary>
    public IDisposable ServiceRegistrationCallback(Type serviceType, Action<IDisposable> callback) =>
        ServiceRegistrationCallback(serviceType, null, callback);

    public IDisposable ServiceRegistrationCallback(Type serviceType, string? contract, Action<IDisposable> callback) =>
        throw new NotSupportedException("Registration callbacks are not supported by the Microsoft DI resolver.");

    public IDisposable ServiceRegistrationCallback<T>(Action<IDisposable> callback) =>
        ServiceRegistrationCallback(typeof(T), null, callback);

    public IDisposable ServiceRegistrationCallback<T>(string? contract, Action<IDisposable> callback) =>
        ServiceRegistrationCallback(typeof(T), contract, callback);

    public void Dispose()
    {
    }

    /// <summary>The collection to change; a change drops the provider built from the old collection.</summary>
    private IServiceCollection Mutable()
    {
        if (_isImmutable || _services is null)
        {
            throw new InvalidOperationException(ImmutableMessage);
        }

        _provider = null;
        return _services;
    }

    /// <summary>Carries a registration made without a service type.</summary>
    private sealed class NullServiceType(Func<object?> factory)
    {
        public Func<object?> Factory { get; } = factory;
    }
}
