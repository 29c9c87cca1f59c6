namespace Core.Services.AI
{
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(global::Core.Services.AI.ChatCompletionRequest))]
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    internal sealed partial class AiRequestJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
