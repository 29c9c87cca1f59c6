/*
 * Exposes the active culture, the system and chosen language preferences, text flow direction and
 * supported languages, plus key-based string lookup and formatting; consumers can follow changes
 * through CultureChanged or property-change notifications.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Media;

namespace Core.Localization;

/// <summary>
/// Avalonia-backed application language manager.
/// </summary>
public interface ILocalizationService : INotifyPropertyChanged
{
    CultureInfo Culture { get; }
    string SystemLanguagePreference { get; }
    string LanguagePreference { get; }
    FlowDirection FlowDirection { get; }
    IReadOnlyList<LanguageOption> SupportedLanguages { get; }

    event EventHandler? CultureChanged;

    string this[string key] { get; }

    string GetString(string key);
    string Format(string key, params object[] args);
    void SetLanguagePreference(string languagePreference);
    void RefreshApplicationResources();
}
