using System.Text;

namespace Core.Queue;

/// A (start, length) range in the page's text together with the ordinals of
/// the words that occupy it.
internal sealed record PageMatch(int Start, int Length, IReadOnlyList<int> Words);

/// The text of a page and the words it consists of, so a search can run over
/// the text (so matches can span words) and corrections map back to words.
internal sealed class PageSearch
{
    private readonly string[] _words;
    /// Each word's starting index in the text.
    private readonly int[] _starts;

    public PageSearch(IEnumerable<IEnumerable<string>> lines)
    {
        var text = new StringBuilder();
        var words = new List<string>();
        var starts = new List<int>();
        foreach (var line in lines)
        {
            // A newline is added only once a word exists, so leading empty lines add nothing,
            // while an empty line later just adds one more newline.
            if (words.Count > 0)
            {
                text.Append('\n');
            }
            var first = true;
            foreach (var word in line)
            {
                if (!first)
                {
                    text.Append(' ');
                }
                first = false;
                starts.Add(text.Length);
                words.Add(word);
                text.Append(word);
            }
        }
        Text = text.ToString();
        _words = [.. words];
        _starts = [.. starts];
    }

    public string Text { get; }

    /// Finds the query, marked by the words it covers. Matching whole words
    /// only requires the surrounding characters not to continue a word.
    public IReadOnlyList<PageMatch> Find(string query, bool matchCase, bool wholeWord)
    {
        var results = new List<PageMatch>();
        if (query.Length == 0)
        {
            return results;
        }

        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var index = Text.IndexOf(query, comparison);
        while (index >= 0)
        {
            var end = index + query.Length;
            // A word is covered when its span [start, start+length) intersects [index, end); a
            // match lying only on separators covers no word and is skipped.
            var words = Enumerable.Range(0, _words.Length)
                .Where(ordinal => _starts[ordinal] < end && _starts[ordinal] + _words[ordinal].Length > index)
                .ToArray();
            if (words.Length > 0 && (!wholeWord || (!IsWordChar(index - 1) && !IsWordChar(end))))
            {
                results.Add(new PageMatch(index, query.Length, words));
                // Searching resumes after the match, so accepted matches never overlap; a rejected
                // position advances by one character.
                index = Text.IndexOf(query, end, comparison);
                continue;
            }
            index = Text.IndexOf(query, index + 1, comparison);
        }
        return results;
    }

    /// Applies the replacement over the matched words. A match covering more
    /// than one word (spanning a line break) is spliced into the words the new
    /// text gives out, so the line structure stays intact.
    /// Words whose content the replacement changed, each with the text it
    /// becomes.
    public IReadOnlyList<(int Ordinal, string Word)> Replace(IEnumerable<PageMatch> matches, string replacement)
    {
        var corrections = new List<(int, string)>();
        foreach (var group in Groups(matches))
        {
            int first = group[0].Words[0], last = group[^1].Words[^1];
            var end = _starts[last] + _words[last].Length;
            var position = _starts[first];
            var text = new StringBuilder();
            foreach (var match in group)
            {
                // Matches in a group can overlap; the Max keeps the copy length from going
                // negative when a match starts before the previous one ended.
                text.Append(Text, position, Math.Max(0, match.Start - position)).Append(replacement);
                // Max keeps position from moving backwards when a later match ends inside an
                // earlier one.
                position = Math.Max(position, match.Start + match.Length);
            }
            text.Append(Text, position, Math.Max(0, end - position));

            // Splitting on space and newline only; a word containing other whitespace would be cut
            // apart by the trim but not split.
            var pieces = text.ToString().Split(new[] { ' ', '\n' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var count = last - first + 1;
            // If the new text yields fewer pieces than the group has words, the group is skipped
            // and none of its words are corrected.
            if (pieces.Length < count)
            {
                continue;
            }
            for (var n = 0; n < count; n++)
            {
                // Surplus pieces are joined into the last word, e.g. 2 words and pieces "a b c"
                // give "a" and "b c".
                var word = n < count - 1 ? pieces[n] : string.Join(' ', pieces[n..]);
                if (word != _words[first + n])
                {
                    corrections.Add((first + n, word));
                }
            }
        }
        return corrections;
    }

    /// Word ranges whose matches overlap or directly follow one another, so
    /// their replacements form a single segment of text.
    private static List<List<PageMatch>> Groups(IEnumerable<PageMatch> matches)
    {
        var groups = new List<List<PageMatch>>();
        foreach (var match in matches.OrderBy(match => match.Start))
        {
            // Groups by word ordinal: a match sharing or following into the previous match's last
            // word joins its group, so one word is never rebuilt twice.
            if (groups.Count > 0 && groups[^1][^1].Words[^1] >= match.Words[0])
            {
                groups[^1].Add(match);
                continue;
            }
            groups.Add([match]);
        }
        return groups;
    }

    private bool IsWordChar(int index) =>
        index >= 0 && index < Text.Length && char.IsLetterOrDigit(Text[index]);
}
