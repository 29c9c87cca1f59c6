/*
 * Checks the Strings resources against the sources. One test scans the .cs and .axaml files under
 * Core/src and PlatformDesktop/src for dotted keys, adds the keys that the code builds from enum
 * names, and requires each key in the invariant set and in the German set. Another test rejects
 * German texts whose highest {n} placeholder exceeds the English one. The last test switches a
 * LocalizationService between English and German, then resets the default thread cultures.
 */
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using Core.Localization;
using Core.Platform;
using Core.Queue;
using Core.Services.Licensing;
using Core.Services.Recognition;
using Core.Views;
using Xunit;

namespace Core.Tests;

/// <summary>
/// The texts the screens and messages read from <c>Core.Resources.Strings</c>: every key the code
/// and the XAML use is there in English and German, and a language switch changes the texts.
/// </summary>
public sealed partial class StringsTests
{
    /// <summary>
    /// The invariant culture's set is the English text, as the test names treat it.
    /// </summary>
    private static readonly ResourceManager Strings = new("Core.Resources.Strings", typeof(LocalizationService).Assembly);
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de");

    // The licensing HTTP clients' names have the dotted form of a key.
    private static readonly string[] HttpClientNames = ["License.Keygen", "License.Backend"];

    [Fact]
    public void EveryKeyTheCodeUsesHasAnEnglishAndAGermanText()
    {
        var keys = Strings.GetResourceSet(CultureInfo.InvariantCulture, true, true)!
            .Cast<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Key).ToHashSet();
        // A match counts only if its first segment is one of these prefixes, which keeps other
        // dotted strings out; every resource key must contain a dot, or the slice throws.
        var prefixes = keys.Select(key => key[..key.IndexOf('.')]).ToHashSet();
        var used = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string file in SourceFiles())
        {
            string text = File.ReadAllText(file);
            // XAML uses Loc.Key markup, while code uses a quoted key, optionally with Loc. inside
            // the quotes.
            foreach (Match match in (file.EndsWith(".axaml") ? XamlKey() : CodeKey()).Matches(text))
            {
                string key = match.Groups["key"].Value;
                if (prefixes.Contains(key[..key.IndexOf('.')]) && !HttpClientNames.Contains(key))
                {
                    used.Add(key);
                }
            }
        }

        // Keys the code builds from enum values.
        used.UnionWith(Enum.GetNames<QueueAction>().Concat(Enum.GetNames<DetailAction>()).Select(name => $"Shortcuts.Action.{name}"));
        used.UnionWith(Enum.GetNames<WordKind>().Select(name => $"Check.Kind.{name}"));
        used.UnionWith(Enum.GetNames<LicenseTier>().SelectMany(name => new[] { $"License.Tier.{name}", $"Window.Title.{name}" }));
        used.UnionWith(Enum.GetNames<JobFailure>().Select(name => $"Queue.Failure.{name}"));
        used.UnionWith(Enum.GetNames<JobState>().Select(name => $"Queue.State.{name}"));
        used.UnionWith(Enum.GetNames<ComputeDevice>().Select(name => $"Preferences.Recognition.Device.{name}"));
        used.UnionWith(Enum.GetNames<ScanSource>().Select(name => $"Scan.Dialog.Source.{name}"));
        used.UnionWith(Enum.GetNames<TwainUnavailable>().Select(name => $"Scan.NoScanner.Twain.{name}"));
        // FilingRisks.None has no text of its own.
        used.UnionWith(Enum.GetNames<FilingRisks>().Where(name => name != nameof(FilingRisks.None)).Select(name => $"Queue.Job.Filing.{name}"));

        // A low count means the file scan found little, so the key checks would prove nothing.
        Assert.True(used.Count > 500, $"only {used.Count} keys found: the scan of the sources went wrong");
        // Empty, not DoesNotContain: a failure lists the missing keys.
        Assert.Empty(used.Where(key => Strings.GetString(key, CultureInfo.InvariantCulture) is null));
        // tryParents is false for German, so a key that only falls back to English counts as
        // missing.
        Assert.Empty(used.Where(key => !Strings.GetResourceSet(German, true, false)!.Cast<System.Collections.DictionaryEntry>()
            .Any(entry => (string)entry.Key == key)));
    }

    [Fact]
    public void AGermanTextAsksForNoMoreArgumentsThanItsEnglishOne()
    {
        var english = Strings.GetResourceSet(CultureInfo.InvariantCulture, true, true)!.Cast<System.Collections.DictionaryEntry>();
        // German may use fewer placeholders but not a higher index: against English "{0} of {1}"
        // (1), a German "{2}" (2) would be listed.
        var wrong = english
            .Where(entry => HighestPlaceholder(Strings.GetString((string)entry.Key, German)!) > HighestPlaceholder((string)entry.Value!))
            .Select(entry => (string)entry.Key);
        Assert.Empty(wrong);
    }

    [Fact]
    public void SwitchingTheLanguageChangesTheTexts()
    {
        string folder = Directory.CreateTempSubdirectory("strings-tests").FullName;
        try
        {
            // The settings file lives in a temporary folder, not in the user's settings.
            var localizer = new LocalizationService(new Core.Services.UserPreferencesService(Path.Combine(folder, "settings.json")));
            localizer.SetLanguagePreference(LocalizationService.EnglishPreference);
            string english = localizer.GetString("Menu.File");
            localizer.SetLanguagePreference(LocalizationService.GermanPreference);

            Assert.Equal("_File", english);
            Assert.Equal("_Datei", localizer.GetString("Menu.File"));
            Assert.Equal(LocalizationService.GermanPreference, localizer.LanguagePreference);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
            // The default thread cultures are reset here so the German choice does not carry into
            // other tests.
            CultureInfo.DefaultThreadCurrentCulture = null;
            CultureInfo.DefaultThreadCurrentUICulture = null;
        }
    }

    /// <summary>
    /// Gives the largest number that follows a '{', or −1 for a text with none; "{0} of {1}" gives
    /// 1.
    /// </summary>
    private static int HighestPlaceholder(string text) =>
        Placeholder().Matches(text).Select(match => int.Parse(match.Groups[1].Value)).DefaultIfEmpty(-1).Max();

    private static IEnumerable<string> SourceFiles()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the one holding Project.sln.
        while (!File.Exists(Path.Combine(root.FullName, "Project.sln")))
        {
            root = root.Parent!;
        }

        return new[] { "Core/src", "PlatformDesktop/src" }
            .SelectMany(folder => Directory.EnumerateFiles(Path.Combine(root.FullName, folder), "*.*", SearchOption.AllDirectories))
            .Where(file => file.EndsWith(".cs") || file.EndsWith(".axaml"));
    }

    /// <summary>
    /// Matches a key with a capital first segment and one or more further dot-separated segments
    /// inside quotes; "Menu.File" yields Menu.File.
    /// </summary>
    [GeneratedRegex(@"""(?:Loc\.)?(?<key>[A-Z][A-Za-z0-9]*(?:\.[A-Za-z0-9]+)+)""")]
    private static partial Regex CodeKey();

    [GeneratedRegex(@"Loc\.(?<key>[A-Z][A-Za-z0-9]*(?:\.[A-Za-z0-9]+)+)")]
    private static partial Regex XamlKey();

    /// <summary>
    /// Captures only the index of each placeholder, so "{0:N2}" counts as 0.
    /// </summary>
    [GeneratedRegex(@"\{(\d+)")]
    private static partial Regex Placeholder();
}
