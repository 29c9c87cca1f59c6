using System.Text.Json;
using System.Text.Json.Serialization;
using Core.Services.HardwareProbe;
using Core.Services.Models;

namespace Core.Services.Recognition.Catalog;

/// <summary>
/// Reads the recognition-engine selection catalog (<c>recognition.catalog.json</c>,
/// authored at <c>scripts/recognition/catalog.yaml</c> →
/// <c>scripts/recognition/gen_recognition.py --catalog</c>). Compiled + shipped by
/// the calibration harness; consumed (read-only) by the In-App Updater. It is
/// NOT SoftwareCatalog / ModelCatalog, so
/// <c>tools/support/ci/lint-modelcatalog-compliance.ps1</c> excludes it by
/// design.
/// </summary>
/// <remarks>
/// The PP-OCRv5 candidate field is the compiled outcome of calibration:
/// <list type="bullet">
///   <item><see cref="EngineProfile"/> names the profile (pant/paddle-music/general).</item>
///   <item><see cref="FrozenHash"/> is the PP-OCRv5 bundle-manifest digest the
///         calibration fit was computed against; <see cref="CorpusHash"/> the
///         frozen held-out gate corpus. Both travel into the
///         calibration-basis record and any ticket written to
///         <c>Updater Pending/</c> (the offline gate refuses registration when
///         either is stale).</item>
///   <item><see cref="BaselineChords"/>/<see cref="BaselineChordText"/> are the
///         frozen post-normalisation baseline scores P_base (chord sentence /
///         per-class chord tokens) computed with the current release default
///         PP-OCRv2; Δ is scored as <c>P_candidate − P_base</c>
///         in the same space. <b>Absent → the gate refuses the candidate</b>
///         (no-discount rule: a missing/stale baseline fails closed).</item>
///   <item><see cref="PpOcrFamily"/>/<see cref="PpOcrProfile"/> are the auto-select
///         outcome: a candidate row exists ONLY where calibration showed a
///         held-out chord-GSM uplift. null ⇒ the profile has no candidate and
///         stays on the documented selection ladder; this module offers
///         NOTHING for it — GSM-ordering is "can win or do nothing", never a
///         new default.</item>
///   <item><see cref="Confidence"/> is the provisional confidence-display mapping
///         (<c>conf ≈ clamp( slope × fraction + intercept )</c>, log-odds
///         logistic by default — never raw, never overclaim); the shipped
///         display still runs through the existing measured α-curve
///         (`Core.Services.Models.PpOcrConfidenceCalibration`) unchanged.</item>
/// </list>
/// A profile with a candidate carries ALL of FrozenHash + CorpusHash + both
/// baseline fields; a row missing any of them is treated as absent by
/// <see cref="FromFile"/>/<see cref="FromStream"/> (the no-discount rule
/// holds at every read path, not only at the module's fast-path).
/// </remarks>
public static partial class RecognitionCatalogReader
{
    /// <summary>Reads and parses a recognition catalog from disk.</summary>
    /// <param name="path">Path to <c>recognition.catalog.json</c>.</param>
    /// <returns>The parsed catalog.</returns>
    public static RecognitionCatalog FromFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // The file stream is disposed when this method returns, after FromStream has fully read
        // it; nothing returned keeps a reference to the stream.
        return FromStream(stream);
    }

    /// <summary>Reads and parses a recognition catalog from a stream.</summary>
    /// <param name="stream">JSON stream to read.</param>
    /// <returns>The parsed catalog.</returns>
    /// <exception cref="InvalidDataException">
    /// Payload null, or a row carried part of the provenance bundle (<see cref="CatalogPack.FrozenHash"/>/
    /// <see cref="CatalogPack.CorpusHash"/>/<see cref="CatalogPack.BaselineChords"/>/<see cref="CatalogPack.BaselineChordText"/>
    /// without all four (no-discount rule). Malformed JSON propagates<see cref="JsonException"/> unchanged.
    /// </exception>
    public static RecognitionCatalog FromStream(Stream stream)
    {
        // Checked before deserializing so a null stream fails as ArgumentNullException rather than
        // inside the serializer.
        ArgumentNullException.ThrowIfNull(stream);
        // The source-generated context is required here; the options on CatalogJsonContext
        // (camelCase names, string enums, respected nullable annotations and required constructor
        // parameters) decide which payloads bind. Malformed JSON surfaces as JsonException from
        // this call, not as InvalidDataException.
        CatalogDto? dto = JsonSerializer.Deserialize(stream, CatalogJsonContext.Default.CatalogDto);
        // A payload of the literal JSON null deserializes to null rather than throwing, so it is
        // turned into InvalidDataException here to match the documented contract.
        if (dto is null)
        {
            throw new InvalidDataException("recognition catalog is empty or not a valid JSON object");
        }

        // Packs and presets keep the order they had in the file, and every pack goes through Map
        // before the catalog is built, so the provenance rule holds for any catalog this method
        // returns.
        return new RecognitionCatalog([.. dto.Packs.Select(Map)], [.. dto.Presets.Select(MapPreset)]);
    }

    // Fail-CLOSED provenance guard, shared by every reader
    // path (File/Stream AND the module's embedded fast-path, which
    // re-validates the bundled bytes at call time): all FOUR provenance
    // fields (FrozenHash+CorpusHash+BaselineChords+BaselineChordText) must
    // be set TOGETHER or the whole row is treated as absent. A row carrying
    // only some of them can otherwise read as "has a sidecar candidate" in
    // calibration and silently pass provenance with missing baseline
    // evidence. Throws (not demotes) so the runtime caller receives a
    // visible signal its pinned bytes are an out-of-spec catalog, rather
    // than a missing catalog row that silently shifts which engine wins.
    private static CatalogPack Map(PackDto p)
    {
        // Any one non-null field counts as declaring provenance, so a row carrying only
        // baselineChordText is checked for all four just as strictly as a row carrying a hash.
        bool anyProvenance = p.FrozenHash is not null
            || p.CorpusHash is not null
            || p.BaselineChords is not null
            || p.BaselineChordText is not null;
        // Partial provenance is rejected, but a row with none of the four fields is accepted and
        // maps to a pack whose four provenance fields are all null. For example, frozenHash and
        // corpusHash set with baselineChords missing throws, while all four missing passes.
        if (anyProvenance && (p.FrozenHash is null
                || p.CorpusHash is null
                || p.BaselineChords is null
                || p.BaselineChordText is null))
        {
            // The message names the row by Id so an out-of-spec catalog points at the offending
            // entry. A single bad row aborts the whole read instead of dropping that row, so
            // callers never receive a partial catalog.
            throw new InvalidDataException(
                $"recognition catalog row '{p.Id}' declares provenance but is missing frozenHash/corpusHash/baselineChords/baselineChordText (no-discount rule, §4)");
        }

        // Engine, HybridEngine and Confidence stay null when absent in the row, and null
        // PpOcrFamily/PpOcrProfile are passed through unchanged.
        return new CatalogPack(
            Id: p.Id,
            Engine: p.Engine is null ? null : new EngineProfileRef(p.Engine.Profile),
            HybridEngine: p.HybridEngine is null ? null : MapHybridEngine(p.HybridEngine),
            FrozenHash: p.FrozenHash,
            CorpusHash: p.CorpusHash,
            BaselineChords: p.BaselineChords,
            BaselineChordText: p.BaselineChordText,
            PpOcrFamily: p.PpOcrFamily,
            PpOcrProfile: p.PpOcrProfile,
            Confidence: p.Confidence is null ? null : new ConfidenceConfig(p.Confidence.Slope, p.Confidence.Intercept));
    }

    /// <summary>
    /// Vlm is dereferenced without a null check, so a hybridEngine object without a vlm member
    /// fails here when it binds as null.
    /// </summary>
    private static HybridEngineCandidate MapHybridEngine(HybridEngineDto dto) =>
        new(
            PpOcrFamily: dto.PpOcrFamily,
            PpOcrProfile: dto.PpOcrProfile,
            HswFrozenHash: dto.HswFrozenHash,
            HswCorpusHash: dto.HswCorpusHash,
            HybridFrozenHash: dto.HybridFrozenHash,
            HybridCorpusHash: dto.HybridCorpusHash,
            Vlm: new HybridVlmCandidate(
                dto.Vlm.DarkFloorGate,
                dto.Vlm.MinMarginOverFloor,
                dto.Vlm.MaxVlmCallsPerTake,
                dto.Vlm.Backend,
                dto.Vlm.Model,
                dto.Vlm.PromptTemplateHash,
                dto.Vlm.FrozenCorpusHash,
                dto.Vlm.DisclosureText,
                dto.Vlm.HandwritingNoteText));

    /// <summary>
    /// Presets receive no provenance check; FrozenCorpusHash and CalibratedOnHardware are copied as
    /// read.
    /// </summary>
    private static PresetInfo MapPreset(PresetDto dto) => new(
        Key: dto.Key,
        Align: dto.Align,
        Phonetics: dto.Phonetics,
        Trocr: dto.Trocr,
        Corpus: dto.Corpus,
        Difficulty: dto.Difficulty,
        Note: dto.Note,
        FrozenCorpusHash: dto.FrozenCorpusHash,
        CalibratedOnHardware: dto.CalibratedOnHardware);

    /// <summary>AOT-safe JSON source-generation context (UpdaterService
    /// trim-pipeline rule: hand-written DTO + generated context, no
    /// non-generic JsonSerializer.Deserialize).</summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        UseStringEnumConverter = true,
        AllowOutOfOrderMetadataProperties = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true)]
    [JsonSerializable(typeof(CatalogDto))]
    [JsonSerializable(typeof(MeasurementsDto))]
    internal sealed partial class CatalogJsonContext : JsonSerializerContext;
}
