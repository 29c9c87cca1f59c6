namespace Core.Services.AI;

using Microsoft.Extensions.AI;

/// <summary>
/// A configured chat client ready for activation.
/// Disposing it releases the exclusive lease on the compute resource so another feature may use it.
/// Release is idempotent; it may run from whichever component the consumer hands this object to.
/// </summary>
public sealed record ConfiguredChatClient : IDisposable
{
    /// <summary>
    /// Zero until the first Dispose call; Dispose swaps it to 1 so Release runs at most once.
    /// </summary>
    readonly IChatClient _client;
    readonly string _providerId;
    readonly TextGenerationModelDescriptor _model;
    readonly Action _invalidateReadiness;
    readonly string _computeProvider;
    /// <summary>
    /// Set only through the Release init accessor, never by the constructor, so a client built
    /// without it releases nothing when disposed.
    /// </summary>
    readonly Action _release;
    int _disposed;

    /// <param name="ComputeProvider">
    /// The compute-resource provider a cloud-backed client is bound to; default for a local client.
    /// </param>
    public ConfiguredChatClient(IChatClient Client, string ProviderId, TextGenerationModelDescriptor Model, Action InvalidateReadiness = null, string ComputeProvider = null)
    {
        _client = Client;
        _providerId = ProviderId;
        _model = Model;
        _invalidateReadiness = InvalidateReadiness;
        _computeProvider = ComputeProvider;
    }

    public IChatClient Client { get => _client; init => _client = value; }

    public string ProviderId { get => _providerId; init => _providerId = value; }

    public TextGenerationModelDescriptor Model { get => _model; init => _model = value; }

    /// <summary>
    /// Tells the owner that the endpoint this configuration names has closed, so the next check
    /// probes again. Null when there is nothing to invalidate.
    /// </summary>
    public Action InvalidateReadiness { get => _invalidateReadiness; init => _invalidateReadiness = value; }

    /// <summary>
    /// The compute provider a cloud-backed client is bound to; null for a local client.
    /// </summary>
    public string ComputeProvider { get => _computeProvider; init => _computeProvider = value; }

    /// <summary>
    /// Releases this client's hold on the shared resource. Invoked by <see cref="Dispose"/>.
    /// </summary>
    internal Action Release { get => _release; init => _release = value; }

    /// <summary>
    /// Releases exclusive compute-resource access exactly once, after ownership has moved to the consumer.
    /// The atomic swap makes the release safe when more than one disposal path runs.
    /// </summary>
    public void Dispose()
    {
        // Exchange returns the old value, so only the call that sees 0 invokes Release. Later or
        // concurrent calls see 1 and do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            Release?.Invoke();
    }

    /// <summary>
    /// Release is left out, so deconstructing never exposes the release action and never triggers
    /// it.
    /// </summary>
    public void Deconstruct(out IChatClient Client, out string ProviderId, out TextGenerationModelDescriptor Model, out Action InvalidateReadiness, out string ComputeProvider)
    {
        Client = this.Client;
        ProviderId = this.ProviderId;
        Model = this.Model;
        InvalidateReadiness = this.InvalidateReadiness;
        ComputeProvider = this.ComputeProvider;
    }
}
