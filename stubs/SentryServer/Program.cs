// Stand-in of a Sentry server for local runs: listens on 127.0.0.1 and stores every envelope it
// receives, decompressed, as one file in a folder. It does no processing of its own; the files
// are what the program sent. Usage: SentryServer [folder] [port] (defaults: ./sentry-envelopes, 8340).
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "sentry-envelopes");
int port = args.Length > 1 ? int.Parse(args[1]) : 8340;
Directory.CreateDirectory(folder);

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{port}/; SENTRY_DSN=http://public@127.0.0.1:{port}/1; envelopes go to {folder}");

var envelopeRoute = new Regex(@"^/api/[0-9]+/envelope/?$");
int received = 0;
while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    try
    {
        if (context.Request.HttpMethod != "POST" || !envelopeRoute.IsMatch(context.Request.Url!.AbsolutePath))
        {
            context.Response.StatusCode = 404;
            continue;
        }

        byte[] envelope = await ReadBodyAsync(context.Request);
        string name = $"{DateTime.UtcNow:yyyyMMdd'T'HHmmss.fff}-{Interlocked.Increment(ref received):D4}.envelope";
        await File.WriteAllBytesAsync(Path.Combine(folder, name), envelope);
        string? eventId = EventId(envelope);
        Console.WriteLine($"{name}: {envelope.Length} bytes, event {eventId ?? "(none)"}");

        context.Response.ContentType = "application/json";
        byte[] answer = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { id = eventId }));
        await context.Response.OutputStream.WriteAsync(answer);
    }
    catch (Exception error)
    {
        Console.Error.WriteLine(error);
        context.Response.StatusCode = 400;
    }
    finally
    {
        context.Response.Close();
    }
}

static async Task<byte[]> ReadBodyAsync(HttpListenerRequest request)
{
    Stream body = request.InputStream;
    // The SDK compresses envelopes; stored files are plain text.
    body = request.Headers["Content-Encoding"]?.ToLowerInvariant() switch
    {
        "gzip" => new GZipStream(body, CompressionMode.Decompress),
        "deflate" => new ZLibStream(body, CompressionMode.Decompress),
        "br" => new BrotliStream(body, CompressionMode.Decompress),
        _ => body,
    };
    using var buffer = new MemoryStream();
    await body.CopyToAsync(buffer);
    return buffer.ToArray();
}

// The envelope's first line is its header, which carries the event id when there is one.
static string? EventId(byte[] envelope)
{
    int end = Array.IndexOf(envelope, (byte)'\n');
    using JsonDocument header = JsonDocument.Parse(envelope.AsMemory(0, end < 0 ? envelope.Length : end));
    return header.RootElement.TryGetProperty("event_id", out JsonElement id) ? id.GetString() : null;
}
