using System.Text.Json;
using System.Text.Json.Serialization;

namespace Core.Services.Recognition.Catalog;

/// <summary>
/// Reads recognition pack catalogs and preset sidecars into typed domain models.
/// </summary>
/// <remarks>
/// A preset sidecar carries an <c>engine</c> block tagged with a <c>kind</c> discriminator —
/// <c>{"kind": "ppocr"|"hybrid"|"vlm"|"tesseract"|"null", …}</c> — decoded into the
/// <see cref="EngineDto"/> hierarchy. Unknown members → error: a misspelt or leaked key must not
/// be ignored silently.
/// </remarks>
public static partial class RecognitionCatalogReader
{

   #region Wire Types

   /// <summary>One catalog file entry as it crosses the wire.</summary>
   internal sealed partial record PackFileDto;


   /// <summary>
   /// A preset sidecar entry.
   /// </summary>
   [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
   internal sealed record PresetDto(
      string Id,
      ComputeDevice Device,
      EngineDto Engine,
      IReadOnlyList<string> Postprocess,
      bool BenchOnly = false,
      ConfidenceDto? Confidence = null,
      // The pre-recognizer pass chain.
      IReadOnlyList<string>? Preprocess = null);


   /// <summary>A per-variant confidence calibration.</summary>
   [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
   internal sealed record ConfidenceDto(double Slope, double Intercept);


   /// <summary>
   /// The pack's engine block — polymorphic on the <c>kind</c> discriminator.
   /// </summary>
   [JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
   [JsonDerivedType(typeof(PpOcrEngineDto), "ppocr")]
   [JsonDerivedType(typeof(HybridEngineDto), "hybrid")]
   [JsonDerivedType(typeof(VlmEngineDto), "vlm")]
   [JsonDerivedType(typeof(TesseractEngineDto), "tesseract")]
   [JsonDerivedType(typeof(NullEngineDto), "null")]
   internal abstract record EngineDto;


   /// <summary>The PP-OCR engine block: in-proc line-OCR over the detect→classify→recognize triple.</summary>
   [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
   internal sealed record PpOcrEngineDto(
      PpOcrFamily Family,
      string Detector,
      string Classifier,
      string Recognizer,
      string Keys,
      bool Angle,
      int RecognizerParallelism) : EngineDto;


   /// <summary>The hybrid engine block: the PP-OCR triple plus layout and table models.</summary>
   [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
   internal sealed partial record HybridEngineDto(
      PpOcrFamily Family,
      string Detector,
      string Classifier,
      string Recognizer,
      string Keys,
      bool Angle,
      int RecognizerParallelism,
      string Layout,
      string Table,
      // Null when the preset has no VLM block.
      HybridVlmDto? Vlm = null) : EngineDto;


   /// <summary>The VLM engine block: a model and its projector.</summary>
   [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
   internal sealed record VlmEngineDto(string Model, string Projector) : EngineDto;

   #endregion

}
