/*
 * Checks whether a chat client and model id can stream text, stop a live stream when cancelled,
 * and return a forced tool call, running these three probes in that order. All three share one
 * 15-second budget through a linked token source and a single timeout task, and each probe reports
 * progress before it starts. A probe that returns false, throws or runs out of time makes the
 * result a Compatibility failure, while cancellation by the caller's token is rethrown. Streamed
 * output counts as content when it holds text, reasoning text, protected reasoning data, or a
 * reasoning delta read from the raw OpenAI update.
 */
using System.Text.Json;
using Microsoft.Extensions.AI;
using OpenAI.Chat;
using ChatMessage = Microsoft.Extensions.AI.ChatMessage;
using ChatFinishReason = Microsoft.Extensions.AI.ChatFinishReason;

namespace Core.Services.AI;

/// <summary>
/// Content-free, bounded activation probe for OpenAI-compatible text generation.
/// </summary>
internal static class ChatClientCompatibilityProbe
{
    /// <summary>
    /// This budget covers all three probes together, not each one, because CancelAfter and the
    /// timeout task are set up once in CheckAsync.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// How long the cancellation probe waits, after cancelling, for the pending MoveNextAsync to
    /// end; running past it counts as incompatible.
    /// </summary>
    private static readonly TimeSpan CancellationObservationTimeout = TimeSpan.FromSeconds(1);
    private const string ReadinessToolName = "report_readiness";
    // Reasoning-capable models can emit observable reasoning deltas before any
    // assistant content. These fixed tokens keep both activation probes bounded
    // without accepting keep-alive-only output as compatible text generation.
    private const int StreamingProbeMaxOutputTokens = 128;
    private const int ToolProbeMaxOutputTokens = 128;

    public static async ValueTask<OpenAiCompatibleConfigurationResult> CheckAsync(
        IChatClient client,
        string modelId,
        IProgress<AiCompatibilityTestPhase>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);

        // Only the linked source is cancelled when time runs out, so ct stays uncancelled and the
        // catch filter below can tell a timeout from a caller cancel.
        using var probeCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        probeCancellation.CancelAfter(ProbeTimeout);
        var probeCt = probeCancellation.Token;
        // This delay never elapses by itself and ends as cancelled only when probeCt is cancelled,
        // by the timeout or by ct; RunBoundedAsync races each probe against it.
        var probeTimeout = Task.Delay(Timeout.InfiniteTimeSpan, probeCt);

        try
        {
            progress?.Report(AiCompatibilityTestPhase.Streaming);
            if (!await RunBoundedAsync(StreamsResponseAsync(client, modelId, probeCt), probeTimeout, ct)
                .ConfigureAwait(false))
            {
                return Incompatible();
            }

            progress?.Report(AiCompatibilityTestPhase.Cancelling);
            if (!await RunBoundedAsync(ObservesActiveCancellationAsync(client, modelId, probeCt), probeTimeout, ct)
                .ConfigureAwait(false))
            {
                return Incompatible();
            }

            return await RunBoundedAsync(ProducesForcedToolCallAsync(client, modelId, probeCt), probeTimeout, ct)
                .ConfigureAwait(false)
                    ? new OpenAiCompatibleConfigurationResult(OpenAiCompatibleConfigurationFailure.None)
                    : Incompatible();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation propagates; an OperationCanceledException caused by
            // the 15-second timeout falls through to the general catch and reports
            // incompatibility.
            throw;
        }
        catch
        {
            // Any other exception, such as a provider error or an unparsable response, is reported
            // as incompatibility rather than thrown.
            return Incompatible();
        }
    }

    /// <summary>
    /// Passes only if some update without a finish reason carries content and the first finish
    /// reason seen is Stop or Length; Length is accepted because the 128-token cap can end the
    /// output.
    /// </summary>
    private static async ValueTask<bool> StreamsResponseAsync(
        IChatClient client,
        string modelId,
        CancellationToken ct)
    {
        var sawContentBeforeFinish = false;
        ChatFinishReason? finishReason = null;

        await foreach (var update in client
            .GetStreamingResponseAsync(ProbeMessages("Reply with OK."), ProbeOptions(modelId, StreamingProbeMaxOutputTokens), ct)
            .ConfigureAwait(false))
        {
            if (!update.FinishReason.HasValue && HasStreamContent(update))
            {
                sawContentBeforeFinish = true;
            }

            // The first finish reason reported is kept, and later updates cannot overwrite it.
            finishReason ??= update.FinishReason;
        }

        return sawContentBeforeFinish
            && (finishReason == ChatFinishReason.Stop || finishReason == ChatFinishReason.Length);
    }

    /// <summary>
    /// Races the probe against the shared timeout task; if the timeout wins, it throws only when
    /// the caller's token is cancelled and otherwise returns false, and exceptions other than
    /// TimeoutException reach CheckAsync's catch.
    /// </summary>
    private static async ValueTask<bool> RunBoundedAsync(
        ValueTask<bool> probe,
        Task timeout,
        CancellationToken ct)
    {
        try
        {
            // Converted once so it can go to Task.WhenAny and still be awaited afterward; a
            // ValueTask must not be awaited twice.
            var operation = probe.AsTask();
            if (await Task.WhenAny(operation, timeout).ConfigureAwait(false) != operation)
            {
                ct.ThrowIfCancellationRequested();
                return false;
            }

            return await operation.ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // A TimeoutException from the client counts as a failed probe instead of an error.
            return false;
        }
    }

    /// <summary>
    /// Reads a stream until the first update with content, cancels the stream's own token, and
    /// passes only if the next MoveNextAsync ends with OperationCanceledException within one
    /// second; a finish reason before content, a normal next update, or the stream ending all
    /// return false.
    /// </summary>
    private static async ValueTask<bool> ObservesActiveCancellationAsync(
        IChatClient client,
        string modelId,
        CancellationToken ct)
    {
        // A separate linked source lets this probe cancel only its own stream, leaving probeCt
        // usable for the tool-call probe that runs next.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var updates = client.GetStreamingResponseAsync(
            ProbeMessages("Begin with READY, then continue."),
            ProbeOptions(modelId, StreamingProbeMaxOutputTokens),
            cancellation.Token).GetAsyncEnumerator(cancellation.Token);

        var disposeUpdates = true;
        try
        {
            while (await updates.MoveNextAsync().ConfigureAwait(false))
            {
                if (updates.Current.FinishReason.HasValue)
                {
                    return false;
                }

                if (!HasStreamContent(updates.Current))
                {
                    continue;
                }

                // Cancelling mid-stream is the condition under test: the client must stop the
                // active stream, not just refuse to start one.
                await cancellation.CancelAsync().ConfigureAwait(false);
                var moveNext = updates.MoveNextAsync().AsTask();

                // The delay uses the probe token, so the shared timeout or a caller cancel also
                // ends this wait.
                var observedCancellation = await Task.WhenAny(moveNext, Task.Delay(
                    CancellationObservationTimeout,
                    ct)).ConfigureAwait(false) == moveNext;
                if (!observedCancellation)
                {
                    // The pending MoveNextAsync is abandoned, so the enumerator is not disposed under it.
                    disposeUpdates = false;
                    ct.ThrowIfCancellationRequested();
                    return false;
                }

                try
                {
                    // A normal completion of the next MoveNextAsync, whether or not it yields an
                    // item, means the cancellation was ignored.
                    await moveNext.ConfigureAwait(false);
                    return false;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    return true;
                }
            }

            return false;
        }
        finally
        {
            if (disposeUpdates)
            {
                await updates.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Declares one tool whose schema requires a boolean "ready" and forces the model to call it.
    /// Passes only if the first finish reason is ToolCalls and there is exactly one call, with no
    /// parse exception, a nonblank call id, the exact tool name, and exactly one argument, "ready",
    /// set to true.
    /// </summary>
    private static async ValueTask<bool> ProducesForcedToolCallAsync(
        IChatClient client,
        string modelId,
        CancellationToken ct)
    {
        var calls = new List<FunctionCallContent>();
        ChatFinishReason? finishReason = null;
        var options = ProbeOptions(modelId, ToolProbeMaxOutputTokens);
        options.Tools = [AIFunctionFactory.CreateDeclaration(
            ReadinessToolName,
            "Reports that the provider can return a structured tool call.",
            JsonSerializer.Deserialize<JsonElement>(
                """{"type":"object","properties":{"ready":{"type":"boolean"}},"required":["ready"],"additionalProperties":false}"""))];
        options.ToolMode = ChatToolMode.RequireSpecific(ReadinessToolName);

        await foreach (var update in client
            .GetStreamingResponseAsync(
                ProbeMessages("Call report_readiness with ready set to true."),
                options,
                ct)
            .ConfigureAwait(false))
        {
            // Calls are collected from every update, so a second call anywhere in the stream fails
            // the single-call pattern below.
            calls.AddRange(update.Contents.OfType<FunctionCallContent>());
            finishReason ??= update.FinishReason;
        }

        return finishReason == ChatFinishReason.ToolCalls
               && calls is [{ Exception: null } call]
               && !string.IsNullOrWhiteSpace(call.CallId)
               && string.Equals(call.Name, ReadinessToolName, StringComparison.Ordinal)
               && call.Arguments is { Count: 1 } arguments
               && arguments.TryGetValue("ready", out var value)
               && IsTrue(value);
    }

    /// <summary>
    /// Either a CLR true or a JSON true element is accepted as the argument value.
    /// </summary>
    private static bool IsTrue(object? value) =>
        value is true || value is JsonElement { ValueKind: JsonValueKind.True };

    /// <summary>
    /// Empty strings do not count, so updates with only empty text or empty reasoning are not
    /// treated as content.
    /// </summary>
    private static bool HasStreamContent(ChatResponseUpdate update)
    {
        // Reasoning content can arrive before a provider emits the assistant answer.
        if (update.Contents.Any(content => content is
            TextContent { Text.Length: > 0 } or
            TextReasoningContent { Text.Length: > 0 } or
            TextReasoningContent { ProtectedData.Length: > 0 }))
        {
            return true;
        }

        // Provider-specific reasoning deltas are read from the raw OpenAI update.
        return update.RawRepresentation is StreamingChatCompletionUpdate raw && HasReasoningDelta(raw);
    }

    /// <summary>
    /// The first choice's delta is checked for a "reasoning" or "reasoning_content" field through
    /// the update's JSON patch, because these fields are not on the typed update.
    /// </summary>
    private static bool HasReasoningDelta(StreamingChatCompletionUpdate update) =>
        HasReasoningValue(update, "$.choices[0].delta.reasoning"u8)
        || HasReasoningValue(update, "$.choices[0].delta.reasoning_content"u8);

    /// <summary>
    /// Only a present, non-whitespace string value counts.
    /// </summary>
    private static bool HasReasoningValue(StreamingChatCompletionUpdate update, ReadOnlySpan<byte> path) =>
        update.Patch.TryGetValue(path, out string? value) && !string.IsNullOrWhiteSpace(value);

    private static ChatOptions ProbeOptions(string modelId, int maxOutputTokens = 128) => new()
    {
        ModelId = modelId,
        MaxOutputTokens = maxOutputTokens
    };

    private static ChatMessage[] ProbeMessages(string request) =>
    [
        new(ChatRole.System, "This is a content-free compatibility check."),
        new(ChatRole.User, request)
    ];

    /// <summary>
    /// Every probe failure maps to the same Compatibility failure kind.
    /// </summary>
    private static OpenAiCompatibleConfigurationResult Incompatible() =>
        new(OpenAiCompatibleConfigurationFailure.Compatibility);
}
