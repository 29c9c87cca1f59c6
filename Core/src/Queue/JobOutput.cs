using System.Buffers;
using System.Text.RegularExpressions;
using Core.Services.Export;
using Core.Services.Recognition;

namespace Core.Queue;

/// <summary>Writing a job's output: the name its pattern gives it, claiming free file names, and replacing files in place.</summary>
internal static partial class JobOutput {
    public const string NameToken = "{name}";
    public const string DefaultNamePattern = "{name}_ocr";

    /// <summary>
    /// Matches case numbers such as "123/24" or "123/24 AB". The lookarounds reject digits that are
    /// part of a path or a date like "1.2/24" or "12/24/5".
    /// </summary>
    [GeneratedRegex(@"\b(?<![/.])\d{1,5}/\d{2}(?![/.]\d)(?:[ -]?[A-ZÄÖÜ]{2,3})?\b")]
    private static partial Regex Aktenzeichen();

    [GeneratedRegex(@"\b\d{2}-\d{3}\b")]
    private static partial Regex Matter();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex WhitespaceRun();

    /// <summary>
    /// The tokens a name pattern can carry besides <c>{name}</c>, each with the pattern that finds its value on the first
    /// page with text.
    /// </summary>
    private static readonly (string Token, Regex Pattern)[] NameTokens = [
        ("{aktenzeichen}", Aktenzeichen()),
        ("{matter}", Matter())
    ];

    /// <summary>Characters no file name may hold.</summary>
    private static readonly SearchValues<char> IllegalNameCharacters = SearchValues.Create("<>:\"/\\|?*");

    public static bool HasNameToken(string pattern) =>
        NameTokens.Any(token => pattern.Contains(token.Token, StringComparison.Ordinal));

    /// <summary>
    /// The output name <paramref name="pattern"/> gives <paramref name="original"/>: <c>{name}</c> becomes the original's
    /// file name, every other token the value its pattern finds on the first page with text (empty when
    /// <paramref name="tokens"/> is off or nothing is found; then doubled blanks and leftover separators are removed).
    /// </summary>
    public static string Name(string original, string pattern, IReadOnlyList<RecognizedPage> pages, bool tokens) {
        // {name} is replaced first, so a token that happens to appear in the original's file name
        // is also filled in from the page text.
        string name = pattern.Replace(NameToken, Path.GetFileNameWithoutExtension(original), StringComparison.Ordinal);
        if (!HasNameToken(name)) return name;

        // When tokens are off, every token is still replaced, but with an empty value.
        string firstPage = tokens ? pages.Select(JobText.Page).FirstOrDefault(page => page.Length > 0) ?? "" : "";
        bool missing = false;
        foreach ((string token, Regex regex) in NameTokens.Where(token => name.Contains(token.Token, StringComparison.Ordinal))) {
            // A slash cannot stand in a file name, so "123/24" becomes "123_24".
            string value = regex.Match(firstPage).Value.Replace('/', '_');
            missing |= value.Length == 0;
            name = name.Replace(token, value, StringComparison.Ordinal);
        }

        // An empty token leaves gaps such as "scan_ _ocr" or a trailing separator; cleanup runs
        // only then, so a pattern whose tokens were all found is returned exactly as written.
        return missing ? WhitespaceRun().Replace(name, " ").Trim('-', '_', ' ') : name;
    }

    /// <summary>A pattern holds <c>{name}</c> exactly once and no character a file name may not hold.</summary>
    public static bool IsValidNamePattern(string? pattern) {
        // A null pattern gives -1 and is therefore invalid.
        int first = pattern?.IndexOf(NameToken, StringComparison.Ordinal) ?? -1;
        return first >= 0
            && pattern!.IndexOf(NameToken, first + 1, StringComparison.Ordinal) < 0
            && !pattern.AsSpan().ContainsAny(IllegalNameCharacters)
            && !pattern.Any(char.IsControl);
    }

    /// <summary>
    /// Writes the searchable PDF (and, when <paramref name="text"/> is set, the .txt beside it) under the first free
    /// <paramref name="name"/> in <paramref name="folder"/>, or beside <paramref name="original"/>. A taken name becomes
    /// <c>name (1)</c> and so on; on failure the claimed files are removed.
    /// </summary>
    public static async Task<(string Output, string? Text, bool NotPdfA)> WriteAsync(string original, string name, string? folder,
            IReadOnlyList<RecognizedPage> pages, IReadOnlyDictionary<int, PageSource> sources,
            IReadOnlyList<OutputPage> order, string? watermark, bool archival, PageEncoding encoding, bool text, CancellationToken ct) {
        // Both extensions are claimed under the same stem, so the PDF and its .txt always share a
        // name, e.g. "scan (2).pdf" and "scan (2).txt".
        FileStream[] files = Claim(folder ?? Path.GetDirectoryName(original)!, name, text ? [".pdf", ".txt"] : [".pdf"]);
        bool notPdfA;
        try {
            await using (files[0].ConfigureAwait(false)) {
                notPdfA = await WriteToAsync(original, pages, sources, order, watermark, archival, encoding, replacesOriginal: false, files[0], ct).ConfigureAwait(false);
            }
            // A second stream exists only when text was asked for.
            if (files is [_, var txtStream])
                await using (txtStream.ConfigureAwait(false))
                    await txtStream.WriteAsync(JobText.Encode(original, new RecognizedDocument(original, pages, order).OutputPages), ct).ConfigureAwait(false);
        }
        catch {
            // Claim created the files empty, so a failed write removes both rather than leaving a
            // partial output behind.
            Delete(files);
            throw;
        }

        // The stream names stay readable after disposal, and they are the claimed paths, numbered
        // suffix included.
        return (files[0].Name, text ? files[1].Name : null, notPdfA);
    }

    /// <summary>The job's .txt under the first free <paramref name="name"/> in <paramref name="folder"/>, or beside the original.</summary>
    public static Task<string> WriteTextAsync(string original, string name, string? folder, IReadOnlyList<RecognizedPage> pages, CancellationToken ct) =>
        WriteExportAsync(Path.Combine(folder ?? Path.GetDirectoryName(original)!, name + ".txt"), JobText.Encode(original, pages), ct);

    /// <summary>A finished export as its own file, numbered when <paramref name="target"/> is taken.</summary>
    public static async Task<string> WriteExportAsync(string target, byte[] bytes, CancellationToken ct) {
        // Extension includes its dot, so the claimed file keeps the target's own extension.
        FileStream file = Claim(Path.GetDirectoryName(target)!, Path.GetFileNameWithoutExtension(target), [Path.GetExtension(target)])[0];
        try {
            await using (file.ConfigureAwait(false))
                await file.WriteAsync(bytes, ct).ConfigureAwait(false);
        }
        catch {
            Delete([file]);
            throw;
        }
        return file.Name;
    }

    /// <summary>Writes <paramref name="bytes"/> at exactly <paramref name="target"/>, replacing it only when <paramref name="overwrite"/> is set.</summary>
    public static async Task WriteExportToAsync(string target, byte[] bytes, bool overwrite, CancellationToken ct) {
        // Without overwrite, CreateNew throws if the target exists, and the catch below never runs
        // because the stream was not opened.
        FileStream file = new(target, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write);
        try {
            await using (file.ConfigureAwait(false))
                await file.WriteAsync(bytes, ct).ConfigureAwait(false);
        }
        catch {
            // A failed write deletes the target, including a file it replaced when overwrite was
            // set.
            Delete([file]);
            throw;
        }
    }

    /// <summary>
    /// Copies <paramref name="original"/> unchanged into <paramref name="folder"/> under the first free name, with its .txt
    /// beside it when <paramref name="text"/> is given.
    /// </summary>
    public static async Task<(string Output, string? Text)> CopyAsync(string original, string folder,
            IReadOnlyList<RecognizedPage>? text, CancellationToken ct) {
        FileStream[] files = Claim(folder, Path.GetFileNameWithoutExtension(original),
            text is null ? [Path.GetExtension(original)] : [Path.GetExtension(original), ".txt"]);
        try {
            await using (files[0].ConfigureAwait(false)) {
                FileStream source = new(original, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
                await using (source.ConfigureAwait(false))
                    await source.CopyToAsync(files[0], ct).ConfigureAwait(false);
            }
            if (files is [_, var txtStream]) await using (txtStream.ConfigureAwait(false))
                await txtStream.WriteAsync(JobText.Encode(original, text!), ct).ConfigureAwait(false);
        }
        catch {
            Delete(files);
            throw;
        }

        return (files[0].Name, text is null ? null : files[1].Name);
    }

    /// <summary>Moves a written output (and its .txt) to <paramref name="target"/>; on failure both are deleted.</summary>
    public static (string Output, string? Text) MoveTo(string output, string? text, string target, bool overwrite) {
        string txtTarget = Path.ChangeExtension(target, ".txt");
        try {
            // The .txt is moved first; moving a file onto itself is skipped.
            if (text is not null && text != txtTarget) {
                File.Move(text, txtTarget, overwrite);
                text = txtTarget;
            }

            if (output != target) {
                File.Move(output, target, overwrite);
                output = target;
            }
        }
        catch {
            // output and text hold whichever paths the files had reached, so the delete targets
            // their current location.
            File.Delete(output);
            if (text is not null) File.Delete(text);
            throw;
        }

        return (output, text);
    }

    /// <summary><paramref name="file"/> into <paramref name="folder"/> under a claimed name; never replaces another file.
    /// Returns the name it got.</summary>
    public static string MoveInto(string file, string folder) {
        FileStream[] claimed = Claim(folder, Path.GetFileNameWithoutExtension(file), [Path.GetExtension(file)]);
        // The claim only reserves the name; the stream is closed so the empty placeholder can be
        // replaced by the move.
        claimed[0].Dispose();
        try {
            // Overwrite must be true here because the placeholder file already holds the name.
            File.Move(file, claimed[0].Name, true);
        }
        catch {
            Delete(claimed);
            throw;
        }

        return claimed[0].Name;
    }

    /// <summary>
    /// The originals as one PDF: the first free <c>{base}_combined[ (n)].pdf</c> beside the first original.
    /// </summary>
    public static async Task<(string Output, IReadOnlyList<int> PageCounts)> WriteCombinedAsync(IReadOnlyList<string> originals, CancellationToken ct) {
        FileStream combined = Claim(Path.GetDirectoryName(originals[0])!, Path.GetFileNameWithoutExtension(originals[0]) + "_combined", [".pdf"])[0];
        try {
            await using (combined.ConfigureAwait(false)) {
                string output = combined.Name;
                // The result is awaited inside the using block so the stream stays open until
                // CombinedPdf has finished writing.
                return (output, await CombinedPdf.WriteAsync(originals, combined, ct).ConfigureAwait(false));
            }
        }
        catch {
            Delete([combined]);
            throw;
        }
    }

    /// <summary>
    /// Rewrites <paramref name="output"/> from <paramref name="original"/> with <paramref name="order"/> and
    /// <paramref name="watermark"/> applied, through a temporary file that replaces it once written.
    /// </summary>
    public static async Task<bool> ReplaceAsync(string original, string output, IReadOnlyList<RecognizedPage> pages,
            IReadOnlyDictionary<int, PageSource> sources, IReadOnlyList<OutputPage> order,
            string? watermark, bool archival, PageEncoding encoding, bool replacesOriginal, CancellationToken ct) {
        bool notPdfA = false;
        // The write runs inside the lambda, so its result is captured in a local before the file
        // is replaced.
        await ReplaceFileAsync(output, async partial => {
            notPdfA = await WriteToAsync(original, pages, sources, order, watermark, archival, encoding, replacesOriginal, partial, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
        return notPdfA;
    }

    /// <summary>
    /// Copies the first <paramref name="originalLength"/> bytes of <paramref name="replaced"/> to a temporary .pdf, runs
    /// <paramref name="write"/> on that copy and deletes it afterwards.
    /// </summary>
    public static async Task<T> FromReplacedAsync<T>(string replaced, long originalLength, Func<string, Task<T>> write, CancellationToken ct) {
        string original = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.pdf");
        try {
            FileStream source = new(replaced, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
            await using (source.ConfigureAwait(false)) {
                FileStream copy = new(original, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true);
                await using (copy.ConfigureAwait(false)) {
                    byte[] buffer = ArrayPool<byte>.Shared.Rent(65536);
                    try {
                        // Only originalLength bytes are copied, so anything appended after them is
                        // left out of the temporary .pdf.
                        long left = originalLength;
                        while (left > 0) {
                            int read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct).ConfigureAwait(false);
                            // A file shorter than originalLength cannot be copied in full and
                            // throws rather than producing a truncated copy.
                            if (read == 0) throw new EndOfStreamException(replaced);
                            await copy.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                            left -= read;
                        }
                    }
                    finally { ArrayPool<byte>.Shared.Return(buffer); }
                }
            }

            return await write(original).ConfigureAwait(false);
        }
        finally { File.Delete(original); }
    }

    /// <summary>Rewrites the job's .txt at <paramref name="text"/> from <paramref name="pages"/>.</summary>
    public static Task ReplaceTextAsync(string original, string text, IReadOnlyList<RecognizedPage> pages, CancellationToken ct) =>
        ReplaceFileAsync(text, partial => partial.WriteAsync(JobText.Encode(original, pages), ct).AsTask());

    /// <summary>Writes <paramref name="bytes"/> over the already-written <paramref name="target"/>.</summary>
    public static Task ReplaceExportAsync(string target, byte[] bytes, CancellationToken ct) =>
        ReplaceFileAsync(target, partial => partial.WriteAsync(bytes, ct).AsTask());

    /// <summary>Runs <paramref name="write"/> on a temporary file beside <paramref name="target"/> and moves it over the target when done.</summary>
    private static async Task ReplaceFileAsync(string target, Func<FileStream, Task> write) {
        // A unique suffix beside the target keeps the partial file on the same volume, so the
        // final move replaces the target in one step. A failed write leaves the target untouched.
        string partial = $"{target}.{Guid.NewGuid():N}.tmp";
        try {
            FileStream stream = new(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true);
            await using (stream.ConfigureAwait(false))
                await write(stream).ConfigureAwait(false);
            // The stream is disposed before this point, so the move sees a complete, closed file.
            File.Move(partial, target, true);
        }
        catch {
            File.Delete(partial);
            throw;
        }
    }

    /// <summary>
    /// Writes the searchable PDF of <paramref name="original"/> to <paramref name="output"/>. A .pdf keeps its pages and gets
    /// the text of the recognized ones; any other document is encoded anew. Returns whether an archival output is not PDF/A.
    /// </summary>
    public static async Task<bool> WriteToAsync(string original, IReadOnlyList<RecognizedPage> pages, IReadOnlyDictionary<int, PageSource> sources,
            IReadOnlyList<OutputPage> order, string? watermark, bool archival, PageEncoding encoding, bool replacesOriginal, Stream output, CancellationToken ct) {
        if (IsPdf(original)) {
            bool pdfA = await SearchablePdfCopy.WriteAsync(original,
                [.. pages.Select((page, i) => sources[i + 1] == PageSource.Recognized ? page : null)],
                order, watermark, output, ct, replacesOriginal).ConfigureAwait(false);
            // Only an archival request can report a missing PDF/A.
            return archival && !pdfA;
        }

        await SearchablePdf.WriteAsync(new RecognizedDocument(original, pages, order), watermark, archival, encoding, output, ct).ConfigureAwait(false);
        return false;
    }

    public static bool IsArchival(string original, ReadOnlySpan<byte> output) =>
        IsPdf(original) || output.IndexOf("pdfaid:part"u8) >= 0;

    public static bool IsPdf(string original) =>
        Path.GetExtension(original).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Creates one new file per extension under <paramref name="name"/> in <paramref name="folder"/>; while any of them
    /// exists, tries <c>name (1)</c>, <c>name (2)</c> and so on.
    /// </summary>
    internal static FileStream[] Claim(string folder, string name, string[] extensions) {
        // The loop has no bound: it ends only by returning a full set of streams or by rethrowing
        // a failure that is not a name clash.
        for (int number = 0; ; number++) {
            string stem = Path.Combine(folder, number == 0 ? name : $"{name} ({number})");
            List<FileStream> claimed = [];
            string path = "";
            try {
                foreach (string extension in extensions) {
                    path = stem + extension;
                    // CreateNew fails rather than truncating, so an existing file is never
                    // overwritten, and opening the file both tests and claims the name in one
                    // step.
                    claimed.Add(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None));
                }
                return [.. claimed];
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && Path.Exists(path)) {
                // Every extension must be free under one stem, so a half-claimed set is released
                // before the next number is tried.
                Delete(claimed);
            }
            catch {
                Delete(claimed);
                throw;
            }
        }
    }

    private static void Delete(IEnumerable<FileStream> files) {
        foreach (FileStream file in files) {
            string path = file.Name;
            file.Dispose();
            File.Delete(path);
        }
    }
}
