using System.Drawing;
using System.Text.RegularExpressions;
using Core.Services.Recognition;

namespace Core.Queue;

/// <summary>The words that need looking at first.</summary>
/// <param name="Page">The page the word is on, zero based.</param>
/// <param name="Ordinal">The index in the text reading order, which is what the corrections are keyed to.</param>
/// <param name="PageSize">The pre-rotation page size in pixels, which the crop is taken from.</param>
public sealed record CheckWord(int Page, int Ordinal, RecognizedWord Word, TextLine Line, Size PageSize, WordKind Kind, bool ChecksumFails)
{
    /// <summary>How much is at stake if the word is wrong; a word with a disagreeing second reading counts as not trusted at all.</summary>
    public float Risk => (int)Kind * (1f - (Word.SecondReading is not null && Word.SecondReading != Word.Text ? 0f : Word.Confidence.GetValueOrDefault()));
}

/// <summary>A word together with the document it came from.</summary>
public sealed record CheckMember(Job Job, CheckWord Word)
{
    /// <summary>The corrections are keyed to the reading, so the same word in another run is still the same word.</summary>
    public DocumentWord Key => new(Job.ContentHash, Word.Page, Word.Ordinal);
}

/// <summary>One spelling of a word, worst first.</summary>
public sealed record CheckGroup(string Text, IReadOnlyList<CheckMember> Members)
{
    /// <summary>
    /// The same document can hold the spelling more than once, so members are counted by distinct
    /// content hash.
    /// </summary>
    public int Documents => Members.Select(member => member.Job.ContentHash).Distinct().Count();
}

/// <summary>
/// The words a run should be checked for, worst first. A word only needs checking if it could be wrong,
/// so each is put through what the run already knows about it before it is shown to anyone.
/// </summary>
internal static partial class CheckSet
{
    /// <summary>
    /// Words at or above this confidence are never shown unless a second reading disagrees or an
    /// IBAN check fails; between 0.85 and this value a word the matcher knows is also left out.
    /// </summary>
    public const float Threshold = 0.93f;

    /// <summary>Worst first, with the spellings that a correction would touch together.</summary>
    public static IEnumerable<CheckGroup> WorstFirst(IEnumerable<CheckMember> words) =>
        words
            .OrderByDescending(member => member.Word.ChecksumFails)
            .ThenByDescending(member => member.Word.Risk)
            .GroupBy(member => member.Word.Word.Text.Trim(), StringComparer.Ordinal)
            .Select(group => new CheckGroup(group.Key, [.. group]));

    /// <summary>
    /// The words of a document's recognized pages that belong in the set, each keyed by its page
    /// number and its ordinal in the page's reading order.
    /// </summary>
    /// <returns>Null when no word carries a confidence or a second reading: then nothing can be said about any.</returns>
    public static IReadOnlyList<CheckWord>? Of(IEnumerable<(int Number, RecognizedPage Page)> pages, Func<string, bool>? known)
    {
        List<CheckWord> set = [];
        var judged = false;
        foreach (var (number, page) in pages)
        {
            var words = page.TextLines().SelectMany(line => line.Words.Select(word => (Word: word, Line: line))).ToList();
            var ibans = Ibans([.. words.Select(entry => entry.Word)]);
            for (var ordinal = 0; ordinal < words.Count; ordinal++)
            {
                var (word, line) = words[ordinal];
                judged |= word.Confidence is not null || word.SecondReading is not null;
                if (IsCheckWord(word, ibans[ordinal], known))
                {
                    set.Add(new CheckWord(number, ordinal, word, line, new Size(page.Width, page.Height),
                        KindOf(word.Text, ibans[ordinal] is not null), ibans[ordinal] == false));
                }
            }
        }

        return judged ? set : null;
    }

    /// <summary>Whether a word belongs in the set, given what the recogniser thought of it.</summary>
    /// <param name="ibanPasses">
    /// Whether the IBAN the word is part of carries a valid check, or null when it has not been worked out.
    /// A check that computes is a check that has been made, so such a word is not shown no matter how little the recogniser trusted it.
    /// </param>
    /// <param name="known">Whether the matcher knows the word, or null when it has no vocabulary and cannot say.</param>
    private static bool IsCheckWord(RecognizedWord word, bool? ibanPasses, Func<string, bool>? known) =>
        ibanPasses is null
            ? word.SecondReading is not null
                ? word.SecondReading != word.Text
                : word.Confidence < Threshold && (word.Confidence < Dictionaries.Floor || known?.Invoke(word.Text) is not true)
            : !ibanPasses.Value;

    /// <summary>What a word is, for how little it would take to lose it.</summary>
    private static WordKind KindOf(string text, bool inIban) => inIban || FileNumber().IsMatch(Compact(text))
        ? WordKind.Identifier
        : text.Any(char.IsAsciiDigit) ? WordKind.Number : WordKind.Word;

    /// <summary>
    /// Matches a number, a slash and a two- or four-digit year, such as "1234/24" or "1234/2024",
    /// once trailing punctuation is removed.
    /// </summary>
    [GeneratedRegex(@"^\d{1,7}/\d{2}(\d{2})?$", RegexOptions.CultureInvariant)]
    private static partial Regex FileNumber();

    /// <summary>Which IBAN each word is part of, and whether that IBAN adds up. Null where there is no IBAN around it.</summary>
    private static bool?[] Ibans(IReadOnlyList<RecognizedWord> words)
    {
        var result = new bool?[words.Count];
        var at = 0;
        while (at < words.Count)
        {
            var iban = IbanAt(words, at);
            if (iban is not var (end, passes))
            {
                // When no IBAN starts here the next word is tried as a head, so an IBAN beginning
                // mid-line is still found.
                at++;
                continue;
            }

            // Every word of the IBAN shares one verdict, so the whole number is flagged or cleared
            // together, and the scan resumes after its last word.
            Array.Fill(result, passes, at, end - at);
            at = end;
        }

        return result;
    }

    /// <summary>The IBAN that starts at a word, and where it ends, or null when there is not one there.</summary>
    private static (int End, bool Passes)? IbanAt(IReadOnlyList<RecognizedWord> words, int start)
    {
        var head = Compact(words[start].Text);
        // Two capitals followed by two digits is the shape of every IBAN head; an unlisted country
        // gives no length to assemble to and is not an IBAN.
        if (head.Length < 4 || !char.IsAsciiLetterUpper(head[0]) || !char.IsAsciiLetterUpper(head[1]) || !char.IsAsciiDigit(head[2]) || !char.IsAsciiDigit(head[3])
            || !IbanLengths.TryGetValue(head[..2], out var length))
        {
            return null;
        }

        var assembled = new System.Text.StringBuilder(length);
        var at = start;
        // An IBAN may be printed in groups of four across several words, so pieces are joined
        // until the country length is reached or a word holds anything other than capitals and
        // digits.
        while (at < words.Count && assembled.Length < length)
        {
            var piece = Compact(words[at].Text);
            // An empty piece, such as a lone closing bracket, ends the assembly rather than being
            // skipped.
            if (piece.Length == 0 || !piece.All(static c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)))
            {
                break;
            }

            assembled.Append(piece);
            at++;
        }

        // The first four characters move to the end before the check, so "GB82WEST..." is read as
        // "WEST...GB82"; a valid IBAN leaves a remainder of exactly 1, and an assembly that
        // overshoots or falls short of the country length is treated as no IBAN at all.
        return assembled.Length != length ? null : (at, Mod97(assembled.ToString()[4..] + assembled.ToString(0, 4)) == 1);
    }

    /// <summary>The word without the punctuation the layout leaves on it.</summary>
    private static string Compact(string word) => word.TrimEnd('.', ',', ';', ':', ')');

    /// <summary>The ISO 13616 check, folding letters as they get to it.</summary>
    private static int Mod97(string value)
    {
        var remainder = 0;
        foreach (var c in value)
        {
            // Letters count as two digits, A as 10 up to Z as 35, so the remainder is scaled by
            // 100 for them; reducing after every character keeps it below 97, so a 34-character
            // IBAN never overflows an int.
            remainder = char.IsAsciiDigit(c)
                ? (remainder * 10 + c - '0') % 97
                : (remainder * 100 + c - 'A' + 10) % 97;
        }

        return remainder;
    }

    /// <summary>The length of an IBAN, by country, and enough of them for European documents.</summary>
    private static readonly Dictionary<string, int> IbanLengths = """
        AD24 AE23 AL28 AT20 AZ28 BA20 BE16 BG22 BH22 BR29 BY28 CH21 CR22 CY28 CZ24 DE22 DK18 DO28 EE20 EG29 ES24 FI18
        FO18 FR27 GB22 GE22 GI23 GL18 GR27 GT28 HR21 HU28 IE22 IL23 IQ23 IS26 IT27 JO30 KW30 KZ20 LB28 LC32 LI21 LT20
        LU20 LV21 MC27 MD24 ME22 MK19 MR27 MT31 MU30 NL18 NO15 PK24 PL28 PS29 PT25 QA29 RO24 RS22 SA24 SC31 SE24 SI19
        SK24 SM27 ST25 SV28 TL23 TN24 TR26 UA29 VA22 VG24 XK20
        """.Split([' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
        .ToDictionary(entry => entry[..2], entry => int.Parse(entry[2..], System.Globalization.CultureInfo.InvariantCulture));
}
