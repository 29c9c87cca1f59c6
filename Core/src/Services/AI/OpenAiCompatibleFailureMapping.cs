/*
 * Maps an HTTP status and an optional response body to a coarse TextGenerationProviderFailure. The
 * checks run in a fixed order, so 404, 401/403 and 429 are decided before the body is ever looked
 * at. The body is parsed only for a 400 of at most 16 KiB, to find the word "context" in the error
 * payload. Status 0 means a connection failure, and any other unmatched status is an inference
 * failure.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace Core.Services.AI;

/// <summary>
/// Maps HTTP status, transport errors, and payload failures to
/// TextGenerationProviderFailure. No request/response body echo;
/// failure details are at most coarse, de-identified categories.
/// </summary>
internal static class OpenAiCompatibleFailureMapping
{
    private const int MaxFailureBodyBytes = 16 * 1024;
    private static readonly string[] ErrorFields = ["code", "type", "message"];

    public static TextGenerationProviderFailure Classify(
        int status,
        ReadOnlyMemory<byte> body = default)
    {
        if (status == (int)HttpStatusCode.NotFound)
            return TextGenerationProviderFailure.ModelUnavailable;

        if (status is (int)HttpStatusCode.Unauthorized
            or (int)HttpStatusCode.Forbidden)
            return TextGenerationProviderFailure.Configuration;

        if (status == (int)HttpStatusCode.TooManyRequests)
            return TextGenerationProviderFailure.RateLimited;

        // A 400 whose body is oversized, not JSON, or has no context hint falls through to
        // Inference at the end.
        if (status == (int)HttpStatusCode.BadRequest
            && body.Length <= MaxFailureBodyBytes
            && IsContextLimit(body.Span))
        {
            return TextGenerationProviderFailure.ContextLimit;
        }

        if (status >= (int)HttpStatusCode.InternalServerError)
            return TextGenerationProviderFailure.ProviderUnavailable;

        // Worked example: 400 with {"error":{"message":"Maximum context length exceeded"}} gives
        // ContextLimit, 503 gives ProviderUnavailable, and 418 gives Inference.
        return status == 0
            ? TextGenerationProviderFailure.Connection
            : TextGenerationProviderFailure.Inference;
    }

    private static bool IsContextLimit(ReadOnlySpan<byte> body)
    {
        try
        {
            // Malformed JSON throws JsonException, which the catch below treats as not a context
            // limit.
            using var document = JsonDocument.Parse(body.ToArray());
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("error", out var error))
            {
                return false;
            }

            // "error" may be a plain string or an object; for an object, code, type and message
            // are checked in that order, non-string values are skipped, and any case-insensitive
            // "context" match is enough.
            if (error.ValueKind == JsonValueKind.String)
                return ContainsContext(error.GetString());

            if (error.ValueKind != JsonValueKind.Object)
                return false;

            return ErrorFields.Select(name =>
                error.TryGetProperty(name, out var text)
                && text.ValueKind == JsonValueKind.String
                    ? text.GetString()
                    : null).Any(ContainsContext);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool ContainsContext(string? value)
    {
        // A null value counts as no match.
        return value?.Contains(
            "context",
            StringComparison.OrdinalIgnoreCase) == true;
    }
}
