/*
 * Resolves the user's language preference to English or German and applies it to the current and
 * default thread cultures. Localized strings come from the shared resource file with the app-name
 * token expanded. Changing the preference persists it and rewrites every string resource into
 * Avalonia's application resources under a "Loc." prefix. It then raises change events so bindings
 * re-read. An English-only, no-op fallback answers when the Splat locator has no service
 * registered.
 */
using Core.Services;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading;
using Avalonia;
using Avalonia.Media;
using Splat;

namespace Core.Localization;

public sealed class LocalizationService : ILocalizationService, INotifyPropertyChanged
{
    public const string SystemPreference = "system";
    public const string EnglishPreference = "en";
    public const string GermanPreference = "de";

    internal static readonly ResourceManager ResourceManager = new(
        "Core.Resources.Strings",
        typeof(LocalizationService).Assembly);
    /// <summary>
    /// Loaded once per process; RefreshApplicationResources copies exactly these keys into
    /// application resources.
    /// </summary>
    private static readonly IReadOnlyList<string> ResourceKeys = LoadResourceKeys();
    internal static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo(EnglishPreference);
    private const string ResourcePrefix = "Loc.";
    private const string AppNameToken = "{AppName}";

    private readonly IUserPreferencesService? _preferences;
    private readonly CultureInfo _systemCulture;
    private CultureInfo _culture = EnglishCulture;
    private string _languagePreference = SystemPreference;

    public LocalizationService(IUserPreferencesService? preferences = null)
    {
        _preferences = preferences;
        // Captured before ApplyLanguagePreference overwrites the thread's UI culture, so "system"
        // keeps resolving to the OS language rather than to the last applied one.
        _systemCulture = CultureInfo.CurrentUICulture;
        // persist is false because the value came from preferences or the default; the constructor
        // neither refreshes application resources nor raises events.
        ApplyLanguagePreference(preferences?.LanguagePreference ?? SystemPreference, persist: false);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? CultureChanged;

    public string SystemLanguagePreference => SystemPreference;
    public CultureInfo Culture => _culture;
    public string LanguagePreference => _languagePreference;
    public FlowDirection FlowDirection =>
        _culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public IReadOnlyList<LanguageOption> SupportedLanguages =>
    [
        new(SystemPreference, GetString("Language.System")),
        new(EnglishPreference, FormatLanguageName(EnglishCulture)),
        new(GermanPreference, FormatLanguageName(CultureInfo.GetCultureInfo(GermanPreference)))
    ];

    public string this[string key] => GetString(key);

    /// <summary>
    /// Falls back to the English-only instance when Splat has no ILocalizationService registered.
    /// </summary>
    public static ILocalizationService Current =>
        Locator.Current.GetService<ILocalizationService>() ?? InvariantLocalizationService.Instance;

    /// <summary>
    /// Looks up the current culture, then English, then returns the key itself, so
    /// GetString("Missing.Key") yields "Missing.Key"; the app-name token is expanded in whichever
    /// string is returned.
    /// </summary>
    public string GetString(string key)
    {
        string? value = ResourceManager.GetString(key, _culture);
        if (value is not null)
            return ExpandAppConstants(value);

        value = ResourceManager.GetString(key, EnglishCulture);
        return ExpandAppConstants(value ?? key);
    }

    /// <summary>
    /// CurrentCulture is what ApplyLanguagePreference set on the applying thread and as the default
    /// for new threads.
    /// </summary>
    public string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, GetString(key), args);

    public void SetLanguagePreference(string languagePreference)
    {
        // The culture must change before resources are rewritten from GetString, and listeners are
        // told only once the new strings are in place.
        ApplyLanguagePreference(languagePreference, persist: true);
        RefreshApplicationResources();
        RaiseCultureChanged();
    }

    public void RefreshApplicationResources()
    {
        if (Application.Current is not { } application)
            return;

        application.Resources[ResourcePrefix + "FlowDirection"] = FlowDirection;
        foreach (string key in ResourceKeys)
            application.Resources[ResourcePrefix + key] = GetString(key);
    }

    private void ApplyLanguagePreference(string languagePreference, bool persist)
    {
        _languagePreference = NormalizePreference(languagePreference);
        _culture = ResolveCulture(_languagePreference);
        CultureInfo.DefaultThreadCurrentCulture = _culture;
        CultureInfo.DefaultThreadCurrentUICulture = _culture;
        Thread.CurrentThread.CurrentCulture = _culture;
        Thread.CurrentThread.CurrentUICulture = _culture;

        if (persist && _preferences is not null)
            _preferences.LanguagePreference = _languagePreference;
    }

    private void RaiseCultureChanged()
    {
        // A null property name tells bindings that every property changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        CultureChanged?.Invoke(this, EventArgs.Empty);
    }

    private string FormatLanguageName(CultureInfo culture)
    {
        string nativeName = culture.NativeName;
        string displayName = culture.DisplayName;
        // If both names match, only one is shown; otherwise the localized option template gets the
        // native name in {0} and the display name in {1}.
        return string.Equals(nativeName, displayName, StringComparison.CurrentCultureIgnoreCase)
            ? nativeName
            : GetString("Language.OptionFormat").Replace("{0}", nativeName).Replace("{1}", displayName);
    }

    /// <summary>
    /// Reduces any input to "system", "en" or "de". Blank input, "system" in any case, unknown
    /// culture names and other languages become "system", while region variants map to their
    /// language, e.g. " de-AT " becomes "de".
    /// </summary>
    private static string NormalizePreference(string languagePreference)
    {
        if (string.IsNullOrWhiteSpace(languagePreference))
            return SystemPreference;

        string value = languagePreference.Trim();
        if (string.Equals(value, SystemPreference, StringComparison.OrdinalIgnoreCase))
            return SystemPreference;

        try
        {
            return CultureInfo.GetCultureInfo(value).TwoLetterISOLanguageName switch
            {
                EnglishPreference => EnglishPreference,
                GermanPreference => GermanPreference,
                _ => SystemPreference
            };
        }
        catch (CultureNotFoundException)
        {
            return SystemPreference;
        }
    }

    /// <summary>
    /// Ordinal, case-sensitive replacement of the literal {AppName} token with the application's
    /// name.
    /// </summary>
    internal static string ExpandAppConstants(string value) =>
        value.Replace(AppNameToken, "Veldarex", StringComparison.Ordinal);

    private CultureInfo ResolveCulture(string languagePreference)
    {
        // After NormalizePreference the value here is "en" or "de".
        if (!string.Equals(languagePreference, SystemPreference, StringComparison.Ordinal))
            return CultureInfo.GetCultureInfo(languagePreference);

        // A German system language selects German; every other system language falls back to
        // English.
        return _systemCulture.TwoLetterISOLanguageName == GermanPreference
            ? CultureInfo.GetCultureInfo(GermanPreference)
            : EnglishCulture;
    }

    private static IReadOnlyList<string> LoadResourceKeys()
    {
        // The invariant set holds the neutral resources, so it lists every key; entries whose key
        // or value is not a string are skipped, and the rest are sorted ordinally.
        ResourceSet? defaultResources = ResourceManager.GetResourceSet(
            CultureInfo.InvariantCulture,
            createIfNotExists: true,
            tryParents: true);
        if (defaultResources is null)
            return Array.Empty<string>();

        var keys = new List<string>();
        keys.AddRange(defaultResources
            .Cast<DictionaryEntry>()
            .Where(entry => entry.Key is string && entry.Value is string)
            .Select(entry => (string)entry.Key)
            .OrderBy(key => key, StringComparer.Ordinal));
        return keys;
    }
}

/// <summary>
/// Used when no localization service is registered: English strings only, fixed language labels,
/// event subscriptions discarded and preference changes ignored.
/// </summary>
internal sealed class InvariantLocalizationService : ILocalizationService, INotifyPropertyChanged
{
    private static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo(LocalizationService.EnglishPreference);

    private InvariantLocalizationService()
    {
    }

    public static readonly InvariantLocalizationService Instance = new();

    public event PropertyChangedEventHandler? PropertyChanged
    {
        add
        {
        }
        remove
        {
        }
    }

    public event EventHandler? CultureChanged
    {
        add
        {
        }
        remove
        {
        }
    }

    public string SystemLanguagePreference => LocalizationService.SystemPreference;
    public CultureInfo Culture => EnglishCulture;
    public string LanguagePreference => LocalizationService.SystemPreference;
    public FlowDirection FlowDirection => FlowDirection.LeftToRight;
    public IReadOnlyList<LanguageOption> SupportedLanguages =>
    [
        new(LocalizationService.SystemPreference, "System"),
        new(LocalizationService.EnglishPreference, "English"),
        new(LocalizationService.GermanPreference, "Deutsch")
    ];

    public string this[string key] => GetString(key);
    public string GetString(string key) =>
        LocalizationService.ExpandAppConstants(
            LocalizationService.ResourceManager.GetString(key, EnglishCulture) ?? key);

    public string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, GetString(key), args);

    public void SetLanguagePreference(string languagePreference)
    {
    }

    public void RefreshApplicationResources()
    {
    }
}
