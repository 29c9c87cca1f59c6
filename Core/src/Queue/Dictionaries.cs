using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace Core.Queue;

/// <summary>
///     Which languages a document is written in and which candidate spellings are words of that language.
/// </summary>
public sealed class Dictionaries
{
    /// <summary>
    /// Word lists are cached per language across every instance, and each loads once on first
    /// lookup.
    /// </summary>
    private static readonly Assembly Assembly = typeof(Dictionaries).Assembly;
    private static readonly ConcurrentDictionary<string, Lazy<ulong[]>> Words = new(StringComparer.Ordinal);

    private static readonly Lazy<FrozenDictionary<string, FrozenSet<string>>> Stopwords = new(LoadStopwords);

    /// <summary>
    /// Falls back to the UI language, then English. Only languages with a stopword resource survive
    /// Detect.
    /// </summary>
    public static readonly Dictionaries Shipped = new([CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "en"]);

    private IReadOnlyList<string> fallback;

    /// <summary>
    /// Not read by this class.
    /// </summary>
    public const float Floor = 0.85f;

    public const int MinLength = 4;

    /// <summary>A language counts only when at least this many distinct stopwords of it occur.</summary>
    public const int MinStopwords = 3;

    /// <summary>At most this many languages are detected.</summary>
    public const int Languages = 2;

    private const string Prefix = "Core.Dictionaries.";

    /// <param name="fallback">The configured languages, used when no language has enough stopwords in the words.</param>
    public Dictionaries(IReadOnlyList<string> fallback){
        this.fallback = fallback;
    }

    /// <summary>The languages a set of working strings is written in.</summary>
    public IReadOnlyList<string> Detect(IEnumerable<string> words){
        // A set, so a stopword repeated on many pages counts once toward MinStopwords.
        var tokens = words.Select(Letters).Where(token => token.Length > 0).ToHashSet(StringComparer.Ordinal);
        // Ties are broken by ordinal language code so the result is stable. For example, with fr 5
        // and de 5 and en 3, only de and fr are returned.
        var detected = Stopwords.Value.Select(language => (Language: language.Key, Count: tokens.Count(language.Value.Contains)))
                             .Where(language => language.Count >= MinStopwords)
                             .OrderByDescending(language => language.Count).ThenBy(language => language.Language, StringComparer.Ordinal)
                             .Take(Languages).Select(language => language.Language)
                             .ToList();
        return detected.Count > 0 ? detected : fallback.Where(Stopwords.Value.ContainsKey).Distinct().ToList();
    }

    /// <summary>The union of the word lists of every language detected in the words.</summary>
    public Func<string, bool> Known(IEnumerable<string> words){
        // Load stays lazy, so two threads that ask for the same language at once still decompress
        // it only once.
        var lists = Detect(words).Select(language => Words.GetOrAdd(language, Load).Value).ToArray();
        // A word too short to matter is never looked up.
        return text => {
            var word = Letters(text);
            // A hash match counts as known. Two different words with the same 64-bit hash would
            // both pass.
            return word.Length >= MinLength && lists.Any(list => Array.BinarySearch(list, Hash(word)) >= 0);
        };
    }

    /// <summary>
    ///     A 64-bit FNV-1a hash of a word's UTF-8 bytes, so the word lists stay sortable and smaller than the strings.
    /// </summary>
    private static ulong Hash(string word){
        // Three bytes per UTF-16 unit covers the largest UTF-8 output, because a surrogate pair
        // takes four bytes for two units. A very long token could overflow the stack here.
        Span<byte> bytes = stackalloc byte[word.Length * 3];
        var length = Encoding.UTF8.GetBytes(word.AsSpan(), bytes);
        ulong hash = 14695981039346656037;
        for (var i = 0; i < length; i++)
            hash = (hash ^ bytes[i]) * 1099511628211;
        return hash;
    }

    /// <summary>
    ///     The lower-cased letters of a token with punctuation trimmed from its ends, or nothing if a digit or inner
    ///     punctuation is mixed into it.
    /// </summary>
    private static string Letters(string text){
        // Any digit anywhere rejects the token, for example "2nd" or "A4".
        if (text.Any(char.IsDigit))
            return "";
        var start = 0;
        var end = text.Length;
        while (start < end && !char.IsLetter(text[start]))
            start++;
        while (end > start && !char.IsLetter(text[end - 1]))
            end--;
        for (var i = start; i < end; i++)
            if (!char.IsLetter(text[i]))
                return "";
        // For example, "(Hello)," becomes "hello", while "can't" becomes empty because of the
        // inner apostrophe.
        return text[start..end].ToLowerInvariant();
    }

    private static Lazy<ulong[]> Load(string language){
        return new Lazy<ulong[]>(() => {
            // A language that has stopwords but no word list throws here when it is looked up.
            using var stream = Assembly.GetManifestResourceStream(Prefix + language + ".words.gz")
                            ?? throw new InvalidOperationException("No word list for " + language);
            using var reader = new StreamReader(new GZipStream(stream, CompressionMode.Decompress));
            var list = Lines(reader).Select(Hash).ToArray();
            // Sorted so that Known can use binary search.
            Array.Sort(list);
            return list;
        });
    }

    /// <summary>Each "Core.Dictionaries.{language}.stop.txt" resource becomes that language's stopword set.</summary>
    private static FrozenDictionary<string, FrozenSet<string>> LoadStopwords(){
        const string suffix = ".stop.txt";
        return Assembly.GetManifestResourceNames()
                       .Where(name => name.StartsWith(Prefix, StringComparison.Ordinal) && name.EndsWith(suffix, StringComparison.Ordinal))
                       .ToFrozenDictionary(name => name[Prefix.Length..^suffix.Length],
                                           name => {
                                               using var reader = new StreamReader(Assembly.GetManifestResourceStream(name)!);
                                               return Lines(reader).ToFrozenSet(StringComparer.Ordinal);
                                           }, StringComparer.Ordinal);
    }

    private static IEnumerable<string> Lines(StreamReader reader){
        // Blank lines are skipped so an empty string never becomes a stopword or a hash in a word
        // list.
        while (reader.ReadLine() is { } line)
            if (line.Length > 0)
                yield return line;
    }
}
