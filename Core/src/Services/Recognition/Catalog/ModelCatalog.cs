using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Core.Services.Recognition.PpOcr;

namespace Core.Services.Recognition.Catalog;

/// <summary>
/// A stable identifier for a recognition preset.
/// </summary>
/// <remarks>
/// Deliberately a typed primitive rather than a string. Instances are only created through
/// <see cref="Parse"/> and <see cref="TryParse"/>, so every non-default value is well formed.
/// </remarks>
public readonly partial record struct PresetId
{
    /// <summary>
    /// Private so that Parse and TryParse are the only way in; only default(PresetId) bypasses
    /// them, and its Value is null.
    /// </summary>
    private PresetId(string value) => Value = value;

    /// <summary>The raw identifier text.</summary>
    public string Value { get; }

    /// <summary>The identifier format: lower-case alphanumerics joined by <c>.</c> or <c>-</c>.</summary>
    /// <returns>A <see cref="Regex"/> for the identifier format.</returns>
    [GeneratedRegex(@"^[a-z0-9]+(?:[.-][a-z0-9]+)*$")]
    private static partial Regex IdPattern();

    /// <summary>Parses an identifier, throwing if it is malformed.</summary>
    /// <param name="value">The identifier text to wrap.</param>
    /// <returns>A <see cref="PresetId"/> wrapping <paramref name="value"/>.</returns>
    /// <exception cref="FormatException"><paramref name="value"/> is not a valid identifier.</exception>
    /// <remarks>
    /// This follows .NET's <c>Parse</c> convention (e.g. <see cref="int.Parse(string)"/>): callers
    /// parsing untrusted input should use <see cref="TryParse"/> rather than catching
    /// <see cref="FormatException"/>.
    /// </remarks>
    public static PresetId Parse(string value) =>
        TryParse(value, out PresetId id)
            ? id
            : throw new FormatException($"'{value}' is not a recognition preset id.");

    /// <summary>Attempts to parse an identifier without throwing.</summary>
    /// <param name="value">The candidate identifier; <see langword="null"/> or blank fails.</param>
    /// <param name="id">When this returns <see langword="true"/>, the parsed <see cref="PresetId"/>.</param>
    /// <returns><see langword="true"/> if <paramref name="value"/> is a valid identifier.</returns>
    /// <remarks>
    /// Matching is case-sensitive: upper-case letters are rejected rather than folded.
    /// </remarks>
    public static bool TryParse([NotNullWhen(true)] string? value, out PresetId id)
    {
        // Null, empty and blank text all fail here, since the pattern needs at least one character
        // and allows no whitespace.
        if (!IsValid(value))
        {
            // The out value is default on failure, so callers must check the result before using
            // id.
            id = default;
            return false;
        }

        // Reached only for text matching the pattern, so a PresetId built here always has a
        // non-null, well-formed Value.
        id = new PresetId(value);
        return true;
    }

    /// <summary>Returns the raw identifier text.</summary>
    /// <returns>The underlying identifier verbatim.</returns>
    public override string ToString() => Value;

    /// <summary>
    /// The anchored pattern needs lower-case alphanumeric runs joined by single dots or hyphens.
    /// For example "pp.v4-en" passes, while "PP", "a..b", "-a" and "a." fail. The null check comes
    /// first because IsMatch does not accept null.
    /// </summary>
    internal static bool IsValid([NotNullWhen(true)] string? value) =>
        value is not null && IdPattern().IsMatch(value);
}

/// <summary>
/// A downloadable model collection as described by a catalog entry.
/// </summary>
/// <param name="Id">The unique identifier of this model pack.</param>
/// <param name="Version">The declared version string of this pack.</param>
/// <param name="Licence">The licence identifier under which the pack is distributed.</param>
/// <param name="Files">The files comprising this pack.</param>
public sealed record ModelPack(
    string Id,
    string Version,
    string Licence,
    IReadOnlyList<PackFile> Files);

/// <summary>
/// One downloadable file of a <see cref="ModelPack"/>.
/// </summary>
/// <param name="Pack">The pack this file belongs to.</param>
/// <param name="Name">The file name on disk once downloaded.</param>
/// <param name="Url">The remote location to download from.</param>
/// <param name="Sha256">The expected SHA-256 digest of the file.</param>
/// <param name="Size">The declared file size in bytes.</param>
public sealed record PackFile(
    string Pack,
    string Name,
    Uri Url,
    string Sha256,
    long Size);
