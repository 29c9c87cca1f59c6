/*
 * Names view-model choices: onboarding steps, onboarding test phase states, provider icons, page
 * view modes and preference sections.
 */
namespace Core.ViewModels;

/// <summary>
/// PathChoice is 0, local steps take 1 to 3 and cloud steps 4 to 8, so each path's steps are
/// contiguous.
/// </summary>
public enum AiOnboardingStep
{
    PathChoice = 0,
    LocalInstall = 1,
    LocalModelPull = 2,
    LocalModelSelect = 3,
    CloudProvider = 4,
    CloudConnection = 5,
    CloudConsent = 6,
    CloudTest = 7,
    CloudModelSelect = 8,
}

public enum AiOnboardingTestPhaseState
{
    Pending = 0,
    Running = 1,
    Passed = 2,
    Failed = 3,
}

public enum AiProviderIcon
{
    Fallback = 0,
    OpenAi = 1,
    Grok = 2,
    Anthropic = 3,
    OpenRouter = 4,
    Mistral = 5,
    Groq = 6,
}

public enum PageViewMode
{
    Image = 0,
    Text = 1,
    Both = 2,
}

public enum PreferencesSection
{
    General = 0,
    Output = 1,
    HotFolders = 2,
    Recognition = 3,
    License = 4,
    ChatModels = 5,
    Scan = 6,
}
