/*
 * Holds the display state and accessible name of one recognition preset.
 */
namespace Core.ViewModels;

public sealed record RecognitionPresetState(
    string Details,
    string Speed,
    string Tip,
    bool Measured,
    bool Failed,
    bool IsActive,
    bool IsPinned,
    string AccessibleName);
