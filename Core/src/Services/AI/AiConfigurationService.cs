/*
 * Maps configuration failures to fixed Preferences resource keys, and supplies a fallback
 * credential store that reports itself unavailable and rejects each secret operation with a
 * dedicated exception.
 */
namespace Core.Services.AI;

/// <summary>
/// Maps typed configuration failures to Reviewer-owned Preferences text.
/// User input and provider messages never select an arbitrary resource key.
/// </summary>
public static class AiConfigurationFailureMessages
{
    /// <summary>
    /// Nine failure values have their own key; every other value, including an undefined numeric
    /// cast, falls through to the Connection key, so the lookup never throws and always yields a
    /// Preferences.AI.Error key.
    /// </summary>
    public static string ResourceKeyFor(OpenAiCompatibleConfigurationFailure failure)
        => failure switch
    {
        OpenAiCompatibleConfigurationFailure.InvalidEndpoint => "Preferences.AI.Error.InvalidEndpoint",
        OpenAiCompatibleConfigurationFailure.ModelDiscovery => "Preferences.AI.Error.ModelDiscovery",
        OpenAiCompatibleConfigurationFailure.ModelUnavailable => "Preferences.AI.Error.ModelUnavailable",
        OpenAiCompatibleConfigurationFailure.Compatibility => "Preferences.AI.Error.Compatibility",
        OpenAiCompatibleConfigurationFailure.InvalidResponse => "Preferences.AI.Error.InvalidResponse",
        OpenAiCompatibleConfigurationFailure.ConsentRequired => "Preferences.AI.Error.ConsentRequired",
        OpenAiCompatibleConfigurationFailure.CredentialRequired => "Preferences.AI.Error.CredentialRequired",
        OpenAiCompatibleConfigurationFailure.CredentialStore => "Preferences.AI.Error.CredentialStore",
        OpenAiCompatibleConfigurationFailure.Authentication => "Preferences.AI.Error.Authentication",
        _ => "Preferences.AI.Error.Connection"
    };
}

/// <summary>
/// Fail-closed credential store used when native storage support is unavailable.
/// </summary>
public sealed class UnavailableAiCredentialStore : IAiCredentialStore
{
    /// <summary>
    /// The private constructor makes this the only instance, so callers share one stateless store.
    /// </summary>
    public static UnavailableAiCredentialStore Instance { get; } = new();

    private UnavailableAiCredentialStore()
    {
    }

    /// <summary>
    /// Availability is the only non-failing query, which lets callers check it before storing,
    /// reading or deleting.
    /// </summary>
    public ValueTask<bool> IsAvailableAsync(CancellationToken ct = default)
        => ValueTask.FromResult(false);

    /// <summary>
    /// Faults the returned ValueTask instead of throwing directly, so the exception surfaces when
    /// the caller awaits; both arguments are ignored.
    /// </summary>
    public ValueTask StoreAsync(string credentialId, string secret, CancellationToken ct = default)
        => ValueTask.FromException(new AiCredentialStoreUnavailableException());

    /// <summary>
    /// Never yields a secret, not even an empty one.
    /// </summary>
    public ValueTask<string> GetAsync(string credentialId, CancellationToken ct = default)
        => ValueTask.FromException<string>(new AiCredentialStoreUnavailableException());

    public ValueTask DeleteAsync(string credentialId, CancellationToken ct = default)
        => ValueTask.FromException(new AiCredentialStoreUnavailableException());
}

public sealed class AiCredentialStoreUnavailableException : Exception
{
    /// <summary>
    /// Supplies the default message used by the store above.
    /// </summary>
    public AiCredentialStoreUnavailableException()
        : base("The operating system credential store is unavailable.")
    {
    }

    public AiCredentialStoreUnavailableException(string message)
        : base(message)
    {
    }

    public AiCredentialStoreUnavailableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
