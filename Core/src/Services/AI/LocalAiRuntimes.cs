namespace Core.Services.AI;

/// <summary>
/// An application-specific interpretation of a generic local AI runtime.
/// </summary>
/// <remarks>
/// Discovery and model catalogues stay wire-compatible across local providers; names and kinds
/// are only used where Aeon-specific UI or request policy needs a deliberate distinction.
/// </remarks>
/// <param name="Name">User-facing action name such as "Ollama".</param>
/// <param name="Port">Loopback TCP port used by the runtime.</param>
/// <param name="Kind">Aeon's policy classification for the runtime's extensions.</param>
public sealed record LocalAiRuntime(
    string Name,
    int Port,
    LocalAiRuntimeKind Kind = LocalAiRuntimeKind.Generic)
{
    public Uri Endpoint { get; } = new($"http://127.0.0.1:{Port}/");
}

/// <summary>
/// Application registry for runtimes Aeon can discover and offer to enable.
/// </summary>
public static class LocalAiRuntimes
{
    /// <summary>
    /// Jan and GPT4All take the Generic kind by default.
    /// </summary>
    public static IReadOnlyList<LocalAiRuntime> Known { get; } =
    [
        new("Ollama", 11434, LocalAiRuntimeKind.Ollama),
        new("LM Studio", 1234, LocalAiRuntimeKind.LmStudio),
        new("Jan", 1337),
        new("GPT4All", 4891)
    ];

    /// <summary>
    /// Matches by Uri equality, so only an endpoint equal to the loopback form with the known port
    /// is recognised; any other address yields null.
    /// </summary>
    public static string? NameForEndpoint(Uri endpoint) =>
        Known.FirstOrDefault(runtime => runtime.Endpoint == endpoint)?.Name;

    /// <summary>
    /// Unrecognised endpoints are treated as Generic, matching the record's default kind.
    /// </summary>
    public static LocalAiRuntimeKind KindForEndpoint(Uri endpoint) =>
        Known.FirstOrDefault(runtime => runtime.Endpoint == endpoint)?.Kind ??
        LocalAiRuntimeKind.Generic;
}

/// <summary>
/// A running local runtime and the text-generation models it discovered.
/// </summary>
public sealed record DetectedLocalAiRuntime(
    LocalAiRuntime Runtime,
    IReadOnlyList<TextGenerationModelDescriptor> Models);
