using System.Text.Json.Serialization;

namespace Core.Services.AI;

/// <summary>
/// Source-generated JSON serializer context for AI prompt-related types.
/// Enables AOT-compatible serialization without runtime reflection.
/// </summary>
[JsonSerializable(typeof(IReadOnlyList<EvidenceSegmentPayload>))]
[JsonSerializable(typeof(QueryExpansionPromptConfiguration))]
internal sealed partial class AiPromptJsonContext : JsonSerializerContext;
