/*
 * Keeps an inner chat client alive until the wrapper has been disposed and every lease and
 * in-flight request has ended, and only then disposes the inner client. Requests and leases each
 * raise a counter under one lock and hand back a handle whose disposal lowers that counter and
 * re-checks idleness. Dispose only marks the wrapper retired. Whichever call first sees it retired
 * with both counters at zero sets _disposed and disposes the inner client exactly once.
 */
using Microsoft.Extensions.AI;

namespace Core.Services.AI;

internal sealed class RetainedChatClient(IChatClient innerClient) : IChatClient
{
    private readonly Lock _gate = new();
    private int _activeLeases;
    private int _activeRequests;
    private bool _retired;
    private bool _disposed;

    public object? GetService(Type serviceType, object? serviceKey = null)
    {
        ArgumentNullException.ThrowIfNull(serviceType);
        // Returns the wrapper itself when it satisfies the requested type, and otherwise defers to
        // the inner client.
        return serviceType.IsInstanceOfType(this) ? this : innerClient.GetService(serviceType, serviceKey);
    }

    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages, ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The handle is released only after the awaited response completes, so the inner client
        // cannot be disposed while this call is running.
        using var request = AcquireRequest();
        return await innerClient.GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages, ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // For streaming, the request stays counted until enumeration finishes or the enumerator is
        // disposed.
        using var request = AcquireRequest();
        await foreach (var update in innerClient.GetStreamingResponseAsync(messages, options, cancellationToken)
                                                .WithCancellation(cancellationToken)
                                                .ConfigureAwait(false))
            yield return update;
    }

    public IDisposable AcquireLease()
    {
        lock (_gate)
        {
            // Leases are refused as soon as the wrapper is retired, but requests are refused only
            // once the inner client is disposed, so a lease holder can still send requests after
            // Dispose.
            ObjectDisposedException.ThrowIf(_retired || _disposed, this);
            _activeLeases++;
            return new Lease(this);
        }
    }

    public void Dispose()
    {
        lock (_gate) _retired = true;
        DisposeInnerWhenIdle();
    }

    private RequestLease AcquireRequest()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _activeRequests++;
            return new RequestLease(this);
        }
    }

    private void ReleaseLease()
    {
        lock (_gate) _activeLeases--;
        DisposeInnerWhenIdle();
    }

    private void ReleaseRequest()
    {
        lock (_gate) _activeRequests--;
        DisposeInnerWhenIdle();
    }

    private void DisposeInnerWhenIdle()
    {
        lock (_gate)
        {
            // The _disposed check stops a second idle caller from disposing the inner client
            // twice.
            if (!_retired || _activeLeases != 0 || _activeRequests != 0 || _disposed) return;
            _disposed = true;
        }
        // Runs outside the lock, so the inner client's disposal never runs while _gate is held.
        innerClient.Dispose();
    }

    private sealed class RequestLease(RetainedChatClient owner) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose of a handle reach the owner, so
            // disposing it twice lowers the count once.
            if (Interlocked.Exchange(ref _released, 1) == 0) owner.ReleaseRequest();
        }
    }

    private sealed class Lease(RetainedChatClient owner) : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) owner.ReleaseLease();
        }
    }
}
