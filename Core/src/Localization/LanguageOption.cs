/*
 * Pairs a stored language preference value with its display label.
 */
namespace Core.Localization;

public sealed record LanguageOption(string PreferenceValue, string DisplayName);
