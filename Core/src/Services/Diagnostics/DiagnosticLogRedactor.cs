/*
 * Rewrites diagnostic text through seven timed regex replacements in a fixed order, each pass
 * working on the previous result.
 */
using System.Text.RegularExpressions;

namespace Core.Services.Diagnostics;

/// <summary>
/// Removes common personal, token, path, and exact-title markers before Reviewer-composed diagnostics leave the app.
/// </summary>
public static partial class DiagnosticLogRedactor
{
    private const string EmailPlaceholder = "[EMAIL]";
    private const string PathPlaceholder = "[PATH]";
    private const string TitlePlaceholder = "[TITLE]";
    private const string TokenPlaceholder = "[TOKEN]";

    public static string Redact(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string redacted = EmailRegex().Replace(text, EmailPlaceholder);
        // Keeps the captured key or Bearer prefix, so "api_key=abcd1234efgh" becomes
        // "api_key=[TOKEN]".
        redacted = TokenRegex().Replace(redacted, "${prefix}" + TokenPlaceholder);
        redacted = KnownTokenRegex().Replace(redacted, TokenPlaceholder);
        // Quoted paths are replaced before TitleRegex runs, because TitleRegex would otherwise
        // turn a single-quoted path into [TITLE]; the quotes are replaced along with the path.
        redacted = QuotedPathRegex().Replace(redacted, PathPlaceholder);
        // Runs before PathRegex because that pattern stops at whitespace: C:\My Docs\report.pdf
        // would become "[PATH] Docs\report.pdf".
        redacted = SpacedFilePathRegex().Replace(redacted, PathPlaceholder);
        // An apostrophe followed by a letter or digit stays inside the title, so 'Don't Panic' is
        // replaced whole while don't in prose is left alone.
        redacted = TitleRegex().Replace(redacted, TitlePlaceholder);
        return PathRegex().Replace(redacted, PathPlaceholder);
    }

    /// <summary>
    /// Each pattern has a 1000 ms match timeout, after which the Regex throws
    /// RegexMatchTimeoutException instead of returning text.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}.!#$%&'*+/=?^_`{|}~-])[\p{L}\p{N}.!#$%&'*+/=?^_`{|}~-]+@(?:[\p{L}\p{N}-]+\.)+[\p{L}]{2,63}(?![\p{L}\p{N}-])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, 1000)]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"(?<![A-Za-z0-9_-])(?:gh[pousr]_[A-Za-z0-9]{20,}|github_pat_[A-Za-z0-9_]{20,}|sk-[A-Za-z0-9_-]{16,}|eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,})(?![A-Za-z0-9_-])", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex KnownTokenRegex();

    /// <summary>
    /// The last character may not be sentence punctuation, and a start after a colon or slash is
    /// rejected, so "see /tmp/log." becomes "see [PATH]." while the // of a URL is not matched.
    /// </summary>
    [GeneratedRegex(@"(?<![:/\\\p{L}\p{N}_])(?:\\\\|~[\\/]|[A-Za-z]:[\\/]|/(?!/))[^\s""'<>|?*\[\](){};,]*[^\s""'<>|?*\[\](){};,.\!?](?=$|[\s""'<>|?*\[\](){};,.\!?])", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex PathRegex();

    [GeneratedRegex(@"(?<quote>[""'])(?:\\\\|~[\\/]|[A-Za-z]:[\\/]|/(?!/))(?:(?!\k<quote>)[^\r\n])+\k<quote>", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex QuotedPathRegex();

    [GeneratedRegex(@"(?<![:/\\\p{L}\p{N}_])(?:\\\\|~[\\/]|[A-Za-z]:[\\/]|/(?!/))[^\r\n""'<>|?*\[\](){};,]*\.[\p{L}\p{N}]{1,16}(?=$|[\s""'<>|?*\[\](){};,.\!?])", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex SpacedFilePathRegex();

    [GeneratedRegex(@"(?<prefix>\b(?:(?:(?:access|auth|refresh|session)[_-]?)?token|api[_-]?key|secret)\b\s*[:=]\s*|\bBearer\s+)(?:""[^""\r\n]{8,}""|'[^'\r\n]{8,}'|[A-Za-z0-9_./+~-]{8,})", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, 1000)]
    private static partial Regex TokenRegex();

    [GeneratedRegex(@"(?<![\p{L}\p{N}])'(?:[^'\r\n]|'(?=[\p{L}\p{N}])){2,}'(?![\p{L}\p{N}])", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex TitleRegex();
}
