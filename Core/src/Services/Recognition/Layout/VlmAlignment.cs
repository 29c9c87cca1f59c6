using System.Text.RegularExpressions;
using System.Drawing;

namespace Core.Services.Recognition.Layout;

/// <summary>
/// Reads a VLM's output alongside the OCR of one region. The VLM's transcript is aligned word by word with the OCR's words in
/// reading order, and where the two agree closely enough the VLM's spelling replaces the OCR's, which is kept as a second reading.
/// The words keep their own boxes: only their text changes, and in a table, the cell they belong to.
/// </summary>
internal static partial class VlmAlignment {
	private static readonly Dictionary<string, string> Symbols = new() {
		["pm"] = "±", ["mp"] = "∓", ["times"] = "×", ["div"] = "÷", ["cdot"] = "·", ["circ"] = "°",
		["uparrow"] = "↑", ["downarrow"] = "↓", ["rightarrow"] = "→", ["leftarrow"] = "←", ["to"] = "→",
		["leq"] = "≤", ["le"] = "≤", ["geq"] = "≥", ["ge"] = "≥", ["neq"] = "≠", ["approx"] = "≈",
		["sim"] = "~", ["%"] = "%", ["$"] = "$", ["&"] = "&", ["#"] = "#", ["ldots"] = "…", ["dots"] = "…",
		["alpha"] = "α", ["beta"] = "β", ["gamma"] = "γ", ["delta"] = "δ", ["Delta"] = "Δ", ["mu"] = "μ",
		["chi"] = "χ", ["sigma"] = "σ", ["infty"] = "∞", ["prime"] = "′",
		[","] = "", [";"] = "", ["!"] = "", ["quad"] = "", ["qquad"] = "", ["left"] = "", ["right"] = ""
	};

	/// <summary>The share of the two spans that must be the same word, for one of them to stand for the other.</summary>
	private const float ConfidentSimilarity = 0.6f;

	/// <summary>What the alignment pays for leaving a word or a VLM span without a partner.</summary>
	private const float Gap = 0.6f;

	/// <summary>
	/// Each word's text, in reading order over every one of the block's lines, respelled with the VLM's token it aligns with where
	/// the two agree closely. Math spans in the VLM's text are read against <see cref="MathToText"/>, as the text they render.
	/// </summary>
	public static TextBlock Text(TextBlock block, string vlmText) {
		RecognizedWord[] boxes = block.Lines.SelectMany(line => line.Words).ToArray();
		string[] tokens = Tokens(MathToText(vlmText));
		int[] map = Align(boxes.Select(word => word.Text).ToList(), tokens);

		var lines = new List<TextLine>(block.Lines.Count);
		int next = 0;
		foreach (var line in block.Lines) {
			// next + k indexes the flattened words, so map stays in step with boxes only while
			// lines are walked in the same order they were flattened.
			lines.Add(line with { Words = [.. line.Words.Select((word, k) => Respell(word, map[next + k], tokens))] });
			next += line.Words.Count;
		}
		return block with { Lines = lines };
	}

	/// <summary>
	/// A math span with its delimiters dropped and what <c>\text{}</c>/<c>\mathrm{}</c>-style commands keep of their words, for
	/// reading against the display's own strings. Anything that names no word contributes none:
	/// what a macro expands to, what an atom renders as, whether a superscript is an exponent or an index.
	/// </summary>
	internal static string MathToText(string text) =>
		MathSpan().Replace(text, span =>
			// a footnote marker is a raised digit or brace group on its own, which names no word
			FootnoteMarker().IsMatch(span.Groups["body"].Value) ? ""
				: Whitespace().Replace(Glyphs(span.Groups["body"].Value), ""));

	/// <summary>
	/// The glyphs a math span names once its commands are answered for: a symbol command stands for its glyph where
	/// <see cref="Symbols"/> knows one, and for its own name where it does not.
	/// </summary>
	private static string Glyphs(string latex) {
		// a text command stands for what its braces hold
		string glyphs = TextCommand().Replace(latex, command => command.Groups["arg"].Value);
		// An unknown command keeps its bare name, so "\foo" reads as "foo".
		return Command().Replace(glyphs, command => Symbols.TryGetValue(command.Groups["name"].Value, out string? glyph) ? glyph : command.Groups["name"].Value)
			.Replace("^", "").Replace("_", "").Replace("{", "").Replace("}", "");
	}

	/// <summary>
	/// A <c>\(...\)</c> or <c>\[...\]</c> span, read lazily so that what stands between two spans is never read as the
	/// text of either of them.
	/// </summary>
	[GeneratedRegex("\\\\\\((?<body>.*?)\\\\\\)|\\\\\\[(?<body>.*?)\\\\\\]", RegexOptions.Singleline)]
	private static partial Regex MathSpan();

	/// <summary>What a <c>\text{..}</c>, <c>\mathrm{..}</c>, <c>\operatorname{..}</c>-style command says of what stands between its braces.</summary>
	[GeneratedRegex(@"\\(?:text|mathrm|mathbf|mathit|operatorname)\{(?<arg>[^{}]*)\}")]
	private static partial Regex TextCommand();

	/// <summary>A command's name, for what the word's name is worth.</summary>
	[GeneratedRegex(@"\\(?<name>[A-Za-z]+|[%$&#,;!])")]
	private static partial Regex Command();

	/// <summary>A run of math spacing, which a player renders and the text does not.</summary>
	[GeneratedRegex(@"\s+")]
	private static partial Regex Whitespace();

	/// <summary>A footnote's marker, written without a LaTeX macro for it.</summary>
	[GeneratedRegex(@"^\s*\^\s*(\{[^{}]*\}|\S)\s*$")]
	private static partial Regex FootnoteMarker();

	/// <summary>
	/// A tag of a VLM's OTSL grid. Format: rows of cells ended by <c>&lt;nl&gt;</c>, a cell merged with the one to its left
	/// (<c>&lt;lcel&gt;</c>) or above (<c>&lt;ucel&gt;</c>) or both (<c>&lt;xcel&gt;</c>), an empty cell (<c>&lt;ecel&gt;</c>),
	/// and a cell that holds text such as <c>$x_{1j}$</c> (<c>&lt;fcel&gt;</c>) followed by its text.
	/// </summary>
	[GeneratedRegex(@"(<fcel>|<ecel>|<lcel>|<ucel>|<xcel>|<nl>)")]
	private static partial Regex OtslTag();

	/// <summary>
	/// Reads a region's cells out of a VLM's OTSL grid. Every row is padded out to the table's full width with <c>&lt;ecel&gt;</c>,
	/// since a row may end before the widest one does.
	/// </summary>
	internal static IReadOnlyList<VlmCell> ParseOtsl(string otsl) {
		var rows = new List<List<(string Tag, string Text)>>();
		string Tag(int r, int t) => t < rows[r].Count ? rows[r][t].Tag : "<ecel>";
		var row = new List<(string Tag, string Text)>();
		foreach (string piece in OtslTag().Split(otsl)) {
			switch (piece) {
				case "<nl>":
					// A row is kept only if it holds a tag, so repeated or trailing nl tags add no
					// empty rows.
					if (row.Count > 0) rows.Add(row);
					row = [];
					break;
				case "<fcel>" or "<ecel>" or "<lcel>" or "<ucel>" or "<xcel>":
					row.Add((piece, ""));
					break;
				// every other piece is the text of the cell whose tag came last
				default:
					// Text before the first tag of a row has no cell to join and is dropped.
					if (row.Count > 0) row[^1] = row[^1] with { Text = row[^1].Text + piece };
					break;
			}
		}
		if (row.Count > 0) rows.Add(row);
		// The grid's width is the longest row; shorter rows are read as ending in ecel through
		// Tag.
		int columns = rows.Count == 0 ? 0 : rows.Max(r => r.Count);

		var cells = new List<VlmCell>();
		for (int r = 0; r < rows.Count; r++)
			for (int c = 0; c < columns; c++) {
				string tag = Tag(r, c);
				if (tag != "<fcel>" && tag != "<ecel>") continue;
				int columnSpan = 1;
				while (Tag(r, c + columnSpan) is "<lcel>" or "<xcel>") columnSpan++;
				int rowSpan = 1;
				while (r + rowSpan < rows.Count && Tag(r + rowSpan, c) is "<ucel>" or "<xcel>") rowSpan++;
				// A cell in a padded column has no text of its own and reads as empty.
				cells.Add(new VlmCell(r, c, rowSpan, columnSpan, c < rows[r].Count ? rows[r][c].Text.Trim() : ""));
			}
		return cells;
	}

	/// <summary>
	/// A table's words regrouped into the cells of the VLM's OTSL grid: each word goes to the cell of the token it aligns with and
	/// is respelled where the two agree. A word that matched nothing goes to the cell most matched words of its own cell went to,
	/// or else to the cell whose matched words' box it falls in. Nothing where no word matched at all.
	/// </summary>
	public static TableBlock? Table(TableBlock table, string otsl) {
		IReadOnlyList<VlmCell> cells = ParseOtsl(MathToText(otsl));
		var tokens = cells.SelectMany((cell, i) => Tokens(cell.Text).Select(token => (Token: token, Cell: i))).ToArray();
		var words = table.Cells.SelectMany((cell, k) => cell.Lines.SelectMany(line =>
			line.Words.Select(word => (Word: new PageAssembly.SourceWord(word, line), Cell: k)))).ToArray();
		string[] texts = tokens.Select(token => token.Token).ToArray();
		int[] map = Align(words.Select(word => word.Word.Word.Text).ToList(), texts);
		// A word counts as matched only if its aligned token also passes Matches; an alignment
		// alone does not move a word to a cell.
		int[] matched = map.Select((j, i) => j >= 0 && Matches(words[i].Word.Word.Text, texts[j]) ? tokens[j].Cell : -1).ToArray();
		// Without one matched word there are no votes and no anchors, so an unmatched word would
		// have no cell to go to.
		if (!matched.Any(cell => cell >= 0)) return null;
		// For each OCR cell, the VLM cell most of its matched words went to; ties go to whichever
		// group MaxBy meets first.
		Dictionary<int, int> votes = words.Select((word, i) => (word.Cell, Matched: matched[i])).Where(vote => vote.Matched >= 0)
			.GroupBy(vote => vote.Cell, vote => vote.Matched).ToDictionary(group => group.Key, group => group.GroupBy(cell => cell).MaxBy(cell => cell.Count())!.Key);
		RectangleF[] anchors = cells.Select((cell, c) => PageAssembly.Union(words.Where((_, i) => matched[i] == c).Select(word => word.Word.Word.Bounds))).ToArray();
		// Only VLM cells with at least one matched word have an anchor box; anchored maps an index
		// among anchorBoxes back to its cell index.
		int[] anchored = Enumerable.Range(0, anchors.Length).Where(c => !anchors[c].IsEmpty).ToArray();
		RectangleF[] anchorBoxes = anchored.Select(c => anchors[c]).ToArray();
		// An unmatched word takes its own cell's vote first and falls back to the anchor box only
		// when none of its cell's words matched.
		ILookup<int, PageAssembly.SourceWord> byCell = words.Select((word, i) => (Cell: matched[i] >= 0 ? matched[i] : votes.TryGetValue(word.Cell, out int cell) ? cell
				: anchored[PageAssembly.CellOf(word.Word.Word.Bounds, anchorBoxes)], Word: word.Word with { Word = Respell(word.Word.Word, map[i], texts) }))
			.ToLookup(word => word.Cell, word => word.Word);
		// A VLM cell that got no words still appears, with no lines.
		return table with { Cells = [.. cells.Select((cell, i) => { var lines = PageAssembly.Lines(byCell[i]);
			return new TableCell(PageAssembly.Union(lines.Select(line => line.Bounds)), cell.Row, cell.Column, cell.RowSpan, cell.ColumnSpan, lines); })] };
	}

	/// <summary>
	/// Which VLM token each OCR word stands for, or -1: the alignment of the two sequences, both in reading order, with the least
	/// total cost. A pair costs what the two are not alike (<see cref="Similarity"/>), and a word or token left unpaired costs
	/// <see cref="Gap"/>, so words with little in common are left unpaired rather than paired wrong.
	/// </summary>
	internal static int[] Align(IReadOnlyList<string> words, IReadOnlyList<string> tokens) {
		int w = words.Count, t = tokens.Count;
		// cost[i,j]: the least cost of aligning the first i words with the first j tokens; previous[i,j]: the move that reached it
		float[,] cost = new float[w + 1, t + 1];
		byte[,] previous = new byte[w + 1, t + 1]; // 0 diag match, 1 gap in tokens, 2 gap in words
		for (int i = 1; i <= w; i++) { cost[i, 0] = i * Gap; previous[i, 0] = 1; }
		for (int j = 1; j <= t; j++) { cost[0, j] = j * Gap; previous[0, j] = 2; }
		for (int i = 1; i <= w; i++)
			for (int j = 1; j <= t; j++) {
				// A pairing costs 1 less the similarity, so with Gap at 0.6 two gaps (1.2) beat
				// one pairing only when the pair costs more than 1.2, which never happens; a pair
				// is left apart only where a cheaper path pairs the words elsewhere.
				float match = cost[i - 1, j - 1] + (1 - Similarity(words[i - 1], tokens[j - 1]));
				float gapW = cost[i - 1, j] + Gap;
				float gapT = cost[i, j - 1] + Gap;
				// Ties go to the pairing first and then to a gap in tokens, so the traceback is
				// deterministic for equal costs.
				if (match <= gapW && match <= gapT) { cost[i, j] = match; previous[i, j] = 0; }
				else if (gapW <= gapT) { cost[i, j] = gapW; previous[i, j] = 1; }
				else { cost[i, j] = gapT; previous[i, j] = 2; }
			}

		var assigned = Enumerable.Repeat(-1, w).ToArray();
		// The traceback stops at either edge; the words still left there keep -1, as do words
		// passed by a gap in tokens.
		for (int i = w, j = t; i > 0 && j > 0;)
			switch (previous[i, j]) {
				// Both indices drop before the assignment, so word i-1 is paired with token j-1.
				case 0: assigned[--i] = --j; break;
				case 1: i--; break;
				default: j--; break;
			}
		return assigned;
	}

	/// <summary>
	/// How alike two words are: one less the fewest letters one has to change, insert or drop so the two are the same word
	/// (Levenshtein's distance, over rolling rows), over the longer one's length.
	/// </summary>
	internal static float Similarity(string a, string b) {
		// Equal strings return before the division, so two empty strings give 1 and never divide
		// by zero.
		if (a == b) return 1;
		var previous = Enumerable.Range(0, b.Length + 1).ToArray(); // against an empty a: one change per letter of b
		var row = Enumerable.Repeat(0, b.Length + 1).ToArray(); // the distances for a's first i letters
		for (int i = 1; i <= a.Length; i++) {
			row[0] = i;
			for (int j = 1; j <= b.Length; j++)
				row[j] = Math.Min(Math.Min(row[j - 1], previous[j]) + 1, previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
			(previous, row) = (row, previous);
		}
		// Worked example: "color" against "colour" is one insertion over length 6, so 1 - 1/6 ≈
		// 0.83.
		return 1 - (float)previous[b.Length] / Math.Max(a.Length, b.Length);
	}

	/// <summary>Whether a word agrees with the word at a VLM span closely enough to count everything one says of the other.</summary>
	private static bool Matches(string word, string token) => Similarity(word, token) >= ConfidentSimilarity;

	/// <summary>
	/// The word with the VLM's spelling where it aligns with a token that matches it and differs in length by at most one letter,
	/// and unchanged otherwise.
	/// </summary>
	private static RecognizedWord Respell(RecognizedWord word, int token, IReadOnlyList<string> tokens) =>
		token < 0 || Math.Abs(word.Text.Length - tokens[token].Length) > 1 || !Matches(word.Text, tokens[token]) ? word
		// and what the OCR spelled is kept as the second reading
		: word with { Text = tokens[token], SecondReading = word.Text };

	/// <summary>
	/// A null separator splits on any whitespace, and empty entries are dropped, so blank text
	/// gives no tokens.
	/// </summary>
	private static string[] Tokens(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
}
