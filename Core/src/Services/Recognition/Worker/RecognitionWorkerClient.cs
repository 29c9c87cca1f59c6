/*
 * Drives an external recognition worker over newline-delimited JSON frames on its standard input
 * and output. StartAsync builds the client, whose constructor starts the background reader, then
 * sends a hello frame and waits for the ready frame. RecognizeAsync then sends one recognize frame
 * at a time and waits for the reader to settle the matching request. The reader passes each output
 * line to Handle, which matches responses to the single pending request by id. When the output
 * ends, or a frame is malformed or reports a fatal error, Fail records a lasting fault, fails the
 * handshake and settles the pending request. writeGate serialises all frame writes, and gate
 * guards pending and fault.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace Core.Services.Recognition.Worker;

/// <summary>
/// Device, GPU name and VRAM byte count exactly as reported in the worker's ready frame.
/// </summary>
internal sealed record WorkerReady(ComputeDevice Device, string GpuName, long VramBytes);

/// Serialises model work at the caller: the protocol has no queueing, so the
/// client accepts one request at a time and the channel never carries
/// concurrent protocol frames.
internal sealed class RecognitionWorkerClient : IDisposable
{
    internal static readonly TimeSpan DefaultHandshakeTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Dispose uses this twice, once to get the write gate and once to wait for exit, so it can
    /// block for about ten seconds before killing the worker.
    /// </summary>
    private static readonly TimeSpan ShutdownGracePeriod = TimeSpan.FromSeconds(5);

    private readonly IRecognitionWorkerProcess process;
    private readonly TimeSpan cancelGracePeriod;
    /// <summary>
    /// Only the read task completes this, with the handshake data or with Fail's error;
    /// asynchronous continuations keep StartAsync from resuming inside the read loop.
    /// </summary>
    private readonly TaskCompletionSource<WorkerReady> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Admits one RecognizeAsync at a time, so pending never holds more than one request.
    /// </summary>
    private readonly SemaphoreSlim requestGate = new(1, 1);
    /// <summary>
    /// Keeps cancel, shutdown and recognize frames from interleaving their bytes on the input
    /// stream.
    /// </summary>
    private readonly SemaphoreSlim writeGate = new(1, 1);
    private readonly Lock gate = new();
    /// <summary>
    /// The request whose response is awaited; Take or Fail clears it under gate.
    /// </summary>
    private Request? pending;
    /// <summary>
    /// First failure recorded by Fail; once set, every later RecognizeAsync throws it.
    /// </summary>
    private RecognitionWorkerException? fault;
    /// <summary>
    /// Zero or one; set atomically so a second Dispose returns at once.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Set by Kill so Dispose skips writing the shutdown frame to a killed worker.
    /// </summary>
    private int killed;

    private RecognitionWorkerClient(IRecognitionWorkerProcess process, TimeSpan cancelGracePeriod)
    {
        this.process = process;
        this.cancelGracePeriod = cancelGracePeriod;
        // The reader starts before the hello frame is written, so the ready frame cannot be
        // missed; its outcome reaches callers only through ready and request completions.
        Task.Run(ReadAsync);
    }

    /// <summary>
    /// Assigned only after a successful handshake, and StartAsync returns the client only after
    /// that.
    /// </summary>
    public WorkerReady Ready { get; private set; } = null!;

    /// Starts the worker and waits for its verified ready frame.
    ///
    /// <exception cref="RecognitionWorkerException">
    /// The worker failed to start or did not answer the handshake in time.
    /// </exception>
    public static async Task<RecognitionWorkerClient> StartAsync(
        IRecognitionWorkerProcessFactory factory,
        TimeSpan handshakeTimeout,
        TimeSpan cancelGracePeriod,
        CancellationToken cancellationToken)
    {
        var client = new RecognitionWorkerClient(factory.Start(), cancelGracePeriod);
        try
        {
            // A write error is swallowed by TryWriteAsync; the read task then sees the broken
            // stream and faults ready, so the wait below still ends.
            await client.TryWriteAsync(writer => writer.WriteNumber("protocolVersion",
                RecognitionWorkerProtocol.Version), "hello", cancellationToken).ConfigureAwait(false);
            // WaitAsync throws TimeoutException once handshakeTimeout elapses, which is mapped to
            // HandshakeTimeout; cancellation and protocol errors pass through the general catch.
            client.Ready = await client.ready.Task.WaitAsync(handshakeTimeout, cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch (TimeoutException)
        {
            // Killing first sets killed, so Dispose does not send a shutdown frame to a worker
            // that never became ready.
            client.Kill();
            client.Dispose();
            throw new RecognitionWorkerException(RecognitionWorkerFailure.HandshakeTimeout);
        }
        catch
        {
            client.Kill();
            client.Dispose();
            throw;
        }
    }

    /// Recognizes one image. Cancellation asks the worker to stop and gives
    /// it a grace period to confirm; a worker that does not comply within the
    /// grace period is killed, which settles the request as cancelled.
    ///
    /// <exception cref="RecognitionWorkerException">
    /// The worker failed or the frame was rejected.
    /// </exception>
    public async Task<WorkerRecognition> RecognizeAsync(
        ReadOnlyMemory<byte> image, WorkerPrompt prompt, int maxTokens, CancellationToken cancellationToken)
    {
        // Cancellation while waiting here throws before any state changes or frames are sent.
        await requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The id is a GUID written as 32 hex digits; Take matches responses against it.
            Request request = new(Guid.NewGuid().ToString("N"), cancellationToken);
            using (gate.EnterScope())
            {
                // Checking the fault and publishing pending under one lock means either this check
                // sees a failure, or Fail later finds and settles this request.
                if (fault is not null)
                    throw fault;
                pending = request;
            }

            // Written without the caller's token so a frame is never cut off mid-write;
            // cancellation is handled by the registration below.
            await TryWriteAsync(writer =>
            {
                writer.WriteString("id", request.Id);
                writer.WriteBase64String("imageBase64", image.Span);
                writer.WriteString("prompt", prompt.ToString().ToLowerInvariant());
                writer.WriteNumber("maxTokens", maxTokens);
            }, "recognize", CancellationToken.None).ConfigureAwait(false);

            // Registered only after the frame is written, so a cancel frame never precedes its
            // recognize frame; a token that is already cancelled runs the callback at once.
            await using CancellationTokenRegistration registration = cancellationToken.Register(
                () => _ = CancelAsync(request));
            // Settled by Handle for result, cancelled and id-bearing error frames, or by Fail; a
            // cancelled request throws with the caller's own token.
            return await request.Completion.Task.ConfigureAwait(false);
        }
        finally
        {
            // Released on every path so a failed or cancelled request does not block the next one.
            requestGate.Release();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1)
            return;
        try
        {
            // Waits up to the grace period for any in-flight frame to finish; if the gate is not
            // free in time, the shutdown frame is skipped.
            if (Volatile.Read(ref killed) == 0
                && writeGate.Wait(ShutdownGracePeriod, CancellationToken.None))
            {
                try
                {
                    // A fixed UTF-8 frame written synchronously, because Dispose cannot await.
                    process.Input.Write("{\"type\":\"shutdown\"}\n"u8);
                    process.Input.Flush();
                }
                finally
                {
                    writeGate.Release();
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }

        // Gives the worker the grace period to exit after shutdown before forcing it.
        if (!process.WaitForExit(ShutdownGracePeriod))
            process.Kill();
        process.Dispose();
    }

    private void Kill()
    {
        // The flag is set before killing, so a concurrent Dispose sees it.
        Volatile.Write(ref killed, 1);
        process.Kill();
    }

    /// <summary>
    /// Writes one frame: a JSON object starting with its type, then the body's properties, then a
    /// newline, then a flush.
    /// </summary>
    private async Task TryWriteAsync(Action<Utf8JsonWriter> body, string type, CancellationToken cancellationToken)
    {
        await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The writer is disposed, which flushes its buffered JSON into the stream, before the
            // newline byte, so the newline always follows the complete object.
            await using (Utf8JsonWriter writer = new(process.Input))
            {
                writer.WriteStartObject();
                writer.WriteString("type", type);
                body(writer);
                writer.WriteEndObject();
            }
            process.Input.WriteByte((byte)'\n');
            await process.Input.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // The read task holds the actual failure (typically a crash); this
            // path is reachable concurrently with kill-on-cancel and dispose.
        }
        finally
        {
            writeGate.Release();
        }
    }

    private async Task CancelAsync(Request request)
    {
        using (gate.EnterScope())
        {
            // Skips a request that a response or Fail has already cleared.
            if (!ReferenceEquals(pending, request))
                return;
            // Set under the lock so that, if the worker is then killed, Fail reports cancellation
            // rather than failure.
            request.CancelRequested = true;
        }

        await TryWriteAsync(writer => writer.WriteString("id", request.Id), "cancel",
            CancellationToken.None).ConfigureAwait(false);
        // Kills the worker if no response settles the request within cancelGracePeriod; the reader
        // then ends and Fail settles it as cancelled.
        if (await Task.WhenAny(request.Completion.Task, Task.Delay(cancelGracePeriod)).ConfigureAwait(false)
            != request.Completion.Task)
            Kill();
    }

    private async Task ReadAsync()
    {
        RecognitionWorkerException failure;
        try
        {
            // Each line is one frame; a null line means the output closed, which counts as an
            // unexpected exit.
            while (await process.Output.ReadLineAsync().ConfigureAwait(false) is { } line)
                Handle(line);
            failure = new RecognitionWorkerException(RecognitionWorkerFailure.UnexpectedExit);
        }
        catch (RecognitionWorkerException e)
        {
            // Fatal protocol frames, such as a version mismatch or an error without an id, kill
            // the worker.
            failure = e;
            Kill();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException
            or ArgumentException or FormatException)
        {
            failure = new RecognitionWorkerException(RecognitionWorkerFailure.MalformedResponse);
            Kill();
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // A broken or disposed stream means the worker is already gone, so no kill is needed.
            failure = new RecognitionWorkerException(RecognitionWorkerFailure.UnexpectedExit);
        }
        // Reached on every exit from the loop, so the handshake and any pending request are always
        // settled.
        Fail(failure);
    }

    private void Handle(string line)
    {
        using JsonDocument document = JsonDocument.Parse(line);
        JsonElement root = document.RootElement;
        switch (root.GetProperty("type").GetString())
        {
            case "ready":
                if (root.GetProperty("protocolVersion").GetInt32() != RecognitionWorkerProtocol.Version)
                    throw new RecognitionWorkerException(RecognitionWorkerFailure.IncompatibleProtocol);
                // TrySetResult ignores any ready frame after the first.
                ready.TrySetResult(new WorkerReady(Device(root), root.GetProperty("gpuName").GetString()!,
                    root.GetProperty("vramBytes").GetInt64()));
                break;
            case "result":
                WorkerRecognition recognition = new(root.GetProperty("text").GetString()!,
                    root.GetProperty("tokens").GetInt32(),
                    TimeSpan.FromMilliseconds(root.GetProperty("promptMs").GetDouble()),
                    TimeSpan.FromMilliseconds(root.GetProperty("decodeMs").GetDouble()), Device(root));
                // Take throws for an id that is not pending, which ReadAsync treats as malformed
                // and fatal.
                Take(root).Completion.TrySetResult(recognition);
                break;
            case "cancelled":
                Request cancelled = Take(root);
                cancelled.Completion.TrySetCanceled(cancelled.CancellationToken);
                break;
            case "error":
                // An error with an id fails only that request and leaves the worker usable; one
                // without an id is fatal.
                if (root.TryGetProperty("id", out _))
                    Take(root).Completion.TrySetException(RecognitionWorkerException.FromCode(
                        root.GetProperty("code").GetString()!));
                else
                    throw RecognitionWorkerException.FromCode(root.GetProperty("code").GetString()!);
                break;
            default:
                throw new JsonException("Unexpected frame type.");
        }
    }

    /// <summary>
    /// Case-insensitive; an unknown name throws ArgumentException, which counts as malformed.
    /// </summary>
    private static ComputeDevice Device(JsonElement root) =>
        Enum.Parse<ComputeDevice>(root.GetProperty("device").GetString()!, ignoreCase: true);

    private Request Take(JsonElement root)
    {
        string id = root.GetProperty("id").GetString()!;
        using (gate.EnterScope())
        {
            if (pending is not { } request || request.Id != id)
                throw new JsonException("Response for an unknown request.");
            pending = null;
            return request;
        }
    }

    private void Fail(RecognitionWorkerException failure)
    {
        Request? request;
        using (gate.EnterScope())
        {
            // The first failure wins; later calls reuse it, so callers all see the same exception.
            fault ??= failure;
            failure = fault;
            request = pending;
            pending = null;
        }
        ready.TrySetException(failure);
        // After kill-on-cancel, the caller sees cancellation, not the exit error.
        if (request is not null && request.CancelRequested)
            request.Completion.TrySetCanceled(request.CancellationToken);
        else
            request?.Completion.TrySetException(failure);
    }

    private sealed class Request(string id, CancellationToken cancellationToken)
    {
        public string Id { get; } = id;

        public CancellationToken CancellationToken { get; } = cancellationToken;

        public TaskCompletionSource<WorkerRecognition> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool CancelRequested { get; set; }
    }
}
