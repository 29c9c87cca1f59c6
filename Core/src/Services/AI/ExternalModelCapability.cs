/*
 * Holds one provider model's context-window and output-token limits; deserializing JSON with
 * unknown properties fails.
 */
using System.Text.Json.Serialization;

namespace Core.Services.AI;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ExternalModelCapability(
    string ProviderId,
    string ModelId,
    int ContextWindowTokens,
    int MaxOutputTokens);
