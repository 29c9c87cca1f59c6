/*
 * Builds the primary SocketsHttpHandler for each kind of endpoint. The loopback handler replaces
 * the connect step: it resolves the host itself, refuses unless every address is loopback, then
 * tries each address in order and returns the first connected stream. The cloud handler keeps
 * default connect and proxy behaviour. Both disable redirects and cookies and cap connection setup
 * at ten seconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Core.Services.AI;

internal static class OpenAiCompatibleHttpHandlers
{
    public static SocketsHttpHandler CreateLoopback(IHostAddressResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            ConnectCallback = async (context, ct) =>
            {
                // The host is resolved again when each connection opens, so a name that now points
                // somewhere else is refused even if it passed earlier validation.
                var addresses = await resolver
                    .ResolveAsync(context.DnsEndPoint.Host, ct)
                    .ConfigureAwait(false);
                // This is all-or-nothing: one non-loopback address among several rejects the whole
                // connection.
                if (addresses.Count == 0 || addresses.Any(
                    address => !IPAddress.IsLoopback(address)))
                {
                    throw new HttpRequestException(
                        "The connection destination is not permitted.");
                }

                Exception? lastError = null;
                foreach (var address in addresses)
                {
                    // The socket follows each address's family, so both IPv4 and IPv6 loopback can
                    // be tried.
                    var socket = new Socket(
                        address.AddressFamily,
                        SocketType.Stream,
                        ProtocolType.Tcp);
                    try
                    {
                        await socket.ConnectAsync(
                            new IPEndPoint(address, context.DnsEndPoint.Port),
                            ct).ConfigureAwait(false);
                        // Because ownsSocket is true, disposing the stream closes the socket.
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch (Exception e)
                    {
                        socket.Dispose();
                        // Cancellation stops immediately instead of trying the remaining
                        // addresses; other errors are kept and the loop moves on.
                        if (e is OperationCanceledException)
                        {
                            throw;
                        }

                        lastError = e;
                    }
                }

                // This is reached only after every address failed, and the last error is attached
                // as the inner exception.
                throw new HttpRequestException(
                    "The loopback server is unavailable.",
                    lastError);
            }
        };
    }

    /// <summary>
    /// Unlike the loopback handler, this one leaves the proxy setting and the connect logic at
    /// their defaults.
    /// </summary>
    public static SocketsHttpHandler CreateCloud() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(10)
    };
}
