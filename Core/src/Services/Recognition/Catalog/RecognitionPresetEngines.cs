using Core.Services.Recognition.PpOcr;

namespace Core.Services.Recognition.Catalog;

/// <summary>
/// Identifies the engine variant at the type level so consumers can dispatch on a
/// preset's variant without probing.
/// </summary>
public abstract record EngineSpec
{
    /// <summary>
    /// Private protected keeps subclasses inside this assembly, so the variants declared here are
    /// the only ones a switch on EngineSpec has to handle.
    /// </summary>
    private protected EngineSpec()
    {
    }

    /// <summary>
    /// The model-pack files this variant needs on disk.
    /// </summary>
    public abstract IReadOnlyList<PackFile> Files { get; }
}

/// <summary>
/// A PP-OCR variant: no language model, so the answer is the recognised text itself.
/// </summary>
/// <param name="Detector">Finds the text regions on the page.</param>
/// <param name="Classifier">Optional pre-classifier.</param>
/// <param name="Recognizer">Reads the characters inside a region.</param>
/// <param name="Keys">The character table the recognizer decodes against.</param>
/// <param name="Family">Which PP-OCR generation these models belong to.</param>
/// <param name="Options">Options handed to the engine.</param>
public sealed record PpOcrSpec(
    PackFile Detector,
    PackFile? Classifier,
    PackFile Recognizer,
    PackFile Keys,
    PpOcrFamily Family,
    RapidOcrOptions Options) : EngineSpec
{
    /// <inheritdoc />
    public override IReadOnlyList<PackFile> Files => [.. Classifier is null
        ? [Detector, Recognizer, Keys]
        : (PackFile[])[Detector, Classifier, Recognizer, Keys]];
}

/// <summary>
/// A vision-language variant: the model reads the page directly.
/// </summary>
/// <param name="Model">The vision language model run directly on the page.</param>
/// <param name="Projector">The vision projector the model needs to consume vision tokens.</param>
public sealed record VlmSpec(PackFile Model, PackFile Projector) : EngineSpec
{
    /// <inheritdoc />
    public override IReadOnlyList<PackFile> Files => [Model, Projector];
}

/// <summary>
/// The hybrid variant: PP-OCR for the text, a layout model, a table-structure model,
/// and optionally a VLM pass.
/// </summary>
/// <param name="Ocr">The PP-OCR specification that supplies the text.</param>
/// <param name="Layout">The layout model.</param>
/// <param name="Table">The table-structure model.</param>
/// <param name="Vlm">The optional VLM; <see langword="null"/> to skip the VLM pass.</param>
public sealed record HybridSpec(
    PpOcrSpec Ocr,
    PackFile Layout,
    PackFile Table,
    HybridVlmSpec? Vlm) : EngineSpec
{
    /// <inheritdoc />
    public override IReadOnlyList<PackFile> Files => [.. Ocr.Files,
        Layout, Table, .. Vlm is { } v ? new[] { v.Model, v.Projector } : []];
}

/// <summary>
/// The VLM used by the hybrid variant.
/// </summary>
/// <param name="Model">The VLM model.</param>
/// <param name="Projector">The multimodal projector the VLM needs to consume vision tokens.</param>
/// <param name="TextConfidenceBelow">The PP-OCR confidence threshold for the VLM pass.</param>
public sealed record HybridVlmSpec(
    PackFile Model,
    PackFile Projector,
    float TextConfidenceBelow);
