namespace Core.Services.AI;

/// <summary>
/// Provider-agnostic starting point for local AI setup. Ollama is the
/// primary example, but not a separate provider.
/// </summary>
public static class LocalAiSetupGuidance
{
  /// <summary>
  /// The model id and the pull command must name the same model; change both together.
  /// </summary>
  public const string RecommendedOllamaModelId = "llama3.2:3b";
  public const string OllamaPullCommand = "ollama pull llama3.2:3b";

  public const string WindowsWingetCommand = "winget install Ollama.Ollama";
  /// <summary>
  /// Pipes a downloaded script into a shell, so it is shown as guidance text rather than run.
  /// </summary>
  public const string LinuxInstallCommand = "curl -fsSL https://ollama.com/install.sh | sh";

  public static Uri OllamaDownloadUrl { get; } = new("https://ollama.com/download");
}
