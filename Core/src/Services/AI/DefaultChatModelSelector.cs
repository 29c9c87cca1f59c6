/*
 * Picks a default chat model: ids containing an excluded token are dropped first. Among those
 * left, it takes the first model with verified capability metadata, then the first whose id names
 * an allowlisted family as a whole word, then the first remaining. It returns null when nothing
 * remains, and list order breaks ties.
 */
namespace Core.Services.AI;

public static class DefaultChatModelSelector
{
    private static readonly string[] ChatFamilyAllowlist =
    [
        "llama",
        "qwen",
        "gemma",
        "mistral",
        "phi"
    ];

    private static readonly string[] ExcludedIdentifiers =
    [
        "embed",
        "rerank",
        "vision",
        "whisper",
        "audio"
    ];

    public static TextGenerationModelDescriptor? SelectDefault(
        IReadOnlyList<TextGenerationModelDescriptor> models)
    {
        var candidates = models
            .Where(model => !IsExcludedFromChat(model.ModelId))
            .ToArray();

        return candidates.FirstOrDefault(model => model.HasVerifiedCapabilityMetadata)
               ?? candidates.FirstOrDefault(model => IsAllowedChatFamily(model.ModelId))
               ?? candidates.FirstOrDefault();
    }

    /// <summary>
    /// Plain case-insensitive substring match, so "embed" also excludes an id like
    /// "text-embedding-3".
    /// </summary>
    public static bool IsExcludedFromChat(string modelId) =>
        ExcludedIdentifiers.Any(token =>
            modelId.Contains(token, StringComparison.OrdinalIgnoreCase));

    private static bool IsAllowedChatFamily(string modelId) =>
        ChatFamilyAllowlist.Any(family =>
            ContainsFamilyIdentifier(modelId, family));

    /// <summary>
    /// A match needs no letter or digit right before it and no letter right after it. So "llama3.1"
    /// and "qwen2" match, while "phind" and "codellama" do not.
    /// </summary>
    private static bool ContainsFamilyIdentifier(string modelId, string family)
    {
        var searchStart = 0;
        while (true)
        {
            var start = modelId.IndexOf(
                family,
                searchStart,
                StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return false;

            var end = start + family.Length;
            var hasCompleteName =
                (start == 0 || !char.IsLetterOrDigit(modelId[start - 1]))
                && (end == modelId.Length || !char.IsLetter(modelId[end]));
            if (hasCompleteName)
                return true;

            // The search resumes one character past each rejected hit, so "phind-phi-2" is
            // rejected at index 0 and matches at index 6.
            searchStart = start + 1;
        }
    }
}
