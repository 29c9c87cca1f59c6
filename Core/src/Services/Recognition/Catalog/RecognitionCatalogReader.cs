using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Core.Services.Recognition.PpOcr;

namespace Core.Services.Recognition.Catalog;

/// <summary>The strict reader of the catalog and of the measurements collated from it.</summary>
/// <remarks>Unknown members are rejected in both files, so a catalog edit cannot silently lose a member.
/// The manifest is the only definition of a preset: the reader cross-checks the authored measurements
/// file against every preset, and names any measurement that is missing, stale, or duplicated.</remarks>
public static partial class RecognitionCatalogReader
{
    private const string CatalogResource = "Core.Recognition.recognition-catalog.json";
    private const string MeasurementsResource = "Core.Recognition.recognition-measurements.json";

    /// <summary>Reads the catalog bundled with the application.</summary>
    /// <exception cref="InvalidDataException">The bundled catalog is malformed.</exception>
    public static RecognitionCatalog ReadBundled()
        => ReadBundled(typeof(RecognitionCatalogReader).Assembly.GetManifestResourceStream);

    internal static RecognitionCatalog ReadBundled(Func<string, Stream?> openResource)
        => Read(ReadResource(openResource, CatalogResource), ReadResource(openResource, MeasurementsResource));

    /// <summary>Reads a catalog and its measurements from their two files.</summary>
    public static RecognitionCatalog Read(ReadOnlySpan<byte> catalogJson, ReadOnlySpan<byte> measurementsJson)
    {
        try
        {
            // The catalog is parsed twice: the node tree keeps the authored preset JSON for
            // hashing, and the typed pass validates the same bytes.
            var root = JsonNode.Parse(catalogJson)
                ?? throw Invalid("the catalog is null");
            var dto = JsonSerializer.Deserialize(catalogJson, CatalogJsonContext.Default.CatalogDto)!;
            var measurements = JsonSerializer.Deserialize(measurementsJson, CatalogJsonContext.Default.MeasurementsDto)
                ?? throw Invalid("the measurements file is null");

            var packs = ReadPacks(dto.Packs);
            var files = packs.SelectMany(pack => pack.Files).ToDictionary(
                file => $"{file.Pack}/{file.Name}");

            var presetNodes = root["presets"]!.AsArray();
            // Presets are paired with their authored JSON nodes by index, so this relies on the
            // DTO list and the parsed array keeping the same order and length. The hash is stamped
            // here before any measurement is attached, so it covers only authored content.
            var presets = dto.Presets
                .Select((preset, index) => WithDefinitionHash(ReadPreset(preset, files), presetNodes[index]!))
                .ToList();
            Unique(presets.Select(preset => preset.Id.Value), "preset");

            var stale = new List<PresetId>();
            // An empty measurements list may omit the basis. Any measurement at all requires one.
            if (measurements.Measurements.Count is > 0 && measurements.Basis is null)
            {
                throw Invalid("measurements need a basis");
            }

            // This check runs before the loop, so one preset measured twice fails the read instead
            // of having its second entry overwrite the first.
            Unique(measurements.Measurements.Select(measurement => measurement.Preset), "measured preset");
            foreach (var measurement in measurements.Measurements)
            {
                var index = presets.FindIndex(preset => preset.Id.Value == measurement.Preset);
                // A measurement is stale when its preset is gone or when its recorded definition
                // differs from the canonical one now derived. Either case only lists it and skips
                // it. A changed definition never raises an error.
                if (index < 0 || !JsonNode.DeepEquals(
                        measurement.Definition,
                        DefinitionOf(presetNodes[index]!, presets[index])))
                {
                    // A stale entry must still name a well-formed preset id, so a typo in the
                    // measurements file fails the whole read instead of being listed as stale.
                    stale.Add(PresetId.TryParse(measurement.Preset, out var id)
                        ? id
                        : throw Invalid($"'{measurement.Preset}' is not a preset id"));
                    continue;
                }

                // Presets are records, so the list slot is replaced with a copy that carries the
                // measurement, and the hash stamped earlier stays unchanged.
                presets[index] = presets[index] with { Measurement = ReadMeasurement(measurement, presets[index]) };
            }

            return new RecognitionCatalog(packs, presets, ReadBasis(measurements.Basis), stale);
        }
        catch (JsonException exception)
        {
            // Only JsonException is wrapped here. The validation failures above are already
            // InvalidDataException and pass through unchanged.
            throw new InvalidDataException("The recognition catalog is invalid.", exception);
        }
    }

    /// <summary>The canonical content a recorded measurement must still match.</summary>
    /// <remarks>Canonicalisation must normalise every axis a human may write without changing meaning.
    /// <c>Files</c> is a dictionary, so its order is dropped here; the presets keep authored order — the
    /// order is the output contract — so they join the hash as written and only the dictionary sorts.</remarks>
    private static JsonObject DefinitionOf(JsonNode authored, RecognitionPreset preset)
        => new()
        {
            ["preset"] = authored.DeepClone(),
            // PackFile holds a Uri, whose equality is escaping literal — keys use the literal forms.
            ["files"] = new JsonObject(preset.Engine.Files
                .DistinctBy(file => (file.Pack, file.Name))
                .Select(file => KeyValuePair.Create($"{file.Pack}/{file.Name}", (JsonNode)JsonValue.Create(file.Sha256)!))),
        };

    private static RecognitionPreset WithDefinitionHash(RecognitionPreset preset, JsonNode authored)
        => preset with
        {
            DefinitionHash = Convert.ToHexStringLower(SHA256.HashData(
                Encoding.UTF8.GetBytes(DefinitionOf(authored, preset).ToJsonString()))),
        };

    /// <summary>Reads the packs, refusing any identity the catalog names twice.</summary>
    private static List<ModelPack> ReadPacks(IReadOnlyList<PackDto> packs)
    {
        Unique(packs.Select(pack => pack.Id), "pack");
        return packs.Select(pack =>
        {
            // Pack ids follow the same grammar as preset ids.
            if (!PresetId.IsValid(pack.Id) || IsBlank(pack.Version) || IsBlank(pack.Licence)
                || pack.Files.Count is 0)
            {
                throw Invalid($"pack '{pack.Id}' needs a valid id, a version, a licence, and files");
            }

            // File names must be unique within a pack because files are keyed as "pack/name"
            // below. Pack ids are already unique, so that key is unique across the catalog.
            Unique(pack.Files.Select(file => file.Name), $"file in pack '{pack.Id}'");
            return new ModelPack(
                pack.Id, pack.Version, pack.Licence,
                pack.Files.Select(file => ReadFile(pack.Id, file)).ToList().AsReadOnly());
        }).ToList();
    }

    /// <summary>Reads a file, refusing a name that escapes its directory or a URL that is not https.</summary>
    private static PackFile ReadFile(string pack, PackFileDto file)
    {
        // The name is later joined into a path. It must not be empty, "." or "..", and it must not
        // contain a separator or a colon, so it stays inside the pack's directory.
        if (file.Name is "" or "." or ".." || file.Name.IndexOfAny(['/', '\\', ':']) >= 0)
        {
            throw Invalid($"'{pack}/{file.Name}' is not a plain file name");
        }

        if (!Uri.TryCreate(file.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
        {
            throw Invalid($"'{pack}/{file.Name}' needs an absolute https URL");
        }

        // The hash must be exactly 64 lowercase hex characters. Uppercase is refused rather than
        // normalised, so hashes compare byte for byte.
        if (file.Sha256.Length is not 64 || !file.Sha256.All(char.IsAsciiHexDigitLower) || file.Size <= 0)
        {
            throw Invalid($"'{pack}/{file.Name}' needs a lowercase sha256 and a positive size");
        }

        return new PackFile(pack, file.Name, url, file.Sha256, file.Size);
    }

    /// <summary>Reads a preset, refusing any vocabulary item and any device its engine cannot run on.</summary>
    private static RecognitionPreset ReadPreset(PresetDto preset, Dictionary<string, PackFile> files)
    {
        if (!PresetId.TryParse(preset.Id, out var id))
        {
            throw Invalid($"'{preset.Id}' is not a preset id");
        }

        EngineSpec engine = preset.Engine switch
        {
            PpOcrEngineDto ppocr => ReadPpOcr(id, ppocr, files),
            HybridEngineDto hybrid => new HybridSpec(
                ReadPpOcr(id, new PpOcrEngineDto(
                    hybrid.Family, hybrid.Detector, hybrid.Classifier, hybrid.Recognizer,
                    hybrid.Keys, hybrid.Angle, hybrid.RecognizerParallelism), files),
                ReadFile(id, hybrid.Layout, files), ReadFile(id, hybrid.Table, files),
                ReadHybridVlm(id, hybrid.Vlm, files)),
            VlmEngineDto vlm => new VlmSpec(
                ReadFile(id, vlm.Model, files), ReadFile(id, vlm.Projector, files)),
            TesseractEngineDto tesseract when !IsBlank(tesseract.Languages)
                => new TesseractSpec(tesseract.Languages),
            NullEngineDto => new NullEngineSpec(),
            _ => throw Invalid($"preset '{id}' has an invalid engine"),
        };

        // A PP-OCR or hybrid engine accepts Cpu or WebGpu, a VLM engine accepts only Vulkan, and
        // every other engine accepts only Cpu.
        var deviceSupported = engine is PpOcrSpec or HybridSpec
            ? preset.Device is ComputeDevice.Cpu or ComputeDevice.WebGpu
            : engine is VlmSpec ? preset.Device is ComputeDevice.Vulkan : preset.Device is ComputeDevice.Cpu;
        if (!deviceSupported)
        {
            throw Invalid($"preset '{id}' cannot run its engine on {preset.Device}");
        }

        // A missing preprocess list reads as empty. Postprocess has no such default.
        var preprocess = preset.Preprocess ?? [];
        var unknownPre = preprocess.FirstOrDefault(step => PageSteps.Pre(step) is null);
        if (unknownPre is not null)
        {
            throw Invalid($"preset '{id}' has unknown preprocess step '{unknownPre}'");
        }

        var unknownPost = preset.Postprocess.FirstOrDefault(step => PageSteps.Post(step) is null);
        if (unknownPost is not null)
        {
            throw Invalid($"preset '{id}' has unknown postprocess step '{unknownPost}'");
        }

        // This only applies when a calibration is present. NaN also fails, because "not > 0"
        // matches it.
        if (preset.Confidence is { Slope: not > 0 })
        {
            throw Invalid($"preset '{id}' needs a positive confidence slope");
        }

        return new RecognitionPreset(id, preset.Device, engine, preprocess, preset.Postprocess,
            preset.BenchOnly, preset.Confidence is { } confidence
                ? new ConfidenceCalibration(confidence.Slope, confidence.Intercept)
                : null, null);
    }

    /// <summary>Reads a measurement bound to a preset, refusing facts no preset of that device can produce.</summary>
    private static PresetMeasurement ReadMeasurement(MeasurementDto measurement, RecognitionPreset preset)
    {
        if (preset.BenchOnly)
        {
            throw Invalid($"bench-only preset '{preset.Id}' cannot carry a measurement");
        }

        if (measurement.Device != preset.Device)
        {
            throw Invalid($"preset '{preset.Id}' was measured on {measurement.Device}, not {preset.Device}");
        }

        // Any device other than Cpu counts as a GPU and must report peak VRAM.
        if (preset.Device is not ComputeDevice.Cpu && measurement.PeakVramMb is null)
        {
            throw Invalid($"GPU preset '{preset.Id}' was measured without peak VRAM");
        }

        // A NaN accuracy passes the range pattern, but the run id and positive pages per second
        // are still required.
        if (measurement.Accuracy is < 0 or > 1 || measurement.PagesPerSecond <= 0 || IsBlank(measurement.RunId))
        {
            throw Invalid($"measurement of '{preset.Id}' needs a run id, accuracy in [0, 1], and positive pages/s");
        }

        return new PresetMeasurement(
            measurement.RunId, measurement.MeasuredAt, measurement.Accuracy,
            measurement.PagesPerSecond, measurement.PeakVramMb);
    }

    /// <summary>Reads the run the measurements were collated from, complete or absent.</summary>
    private static MeasurementBasis? ReadBasis(BasisDto? basis)
    {
        if (basis is null)
        {
            return null;
        }

        // Only a basis from the "full" suite is accepted. The GPU fields may be absent, for
        // example on a CPU-only host.
        if (basis.Suite != "full" || IsBlank(basis.FrozenHash) || IsBlank(basis.CorpusHash) || IsBlank(basis.Cpu))
        {
            throw Invalid("the measurement basis needs the full suite, harness, corpus, and host");
        }

        return new MeasurementBasis(basis.FrozenHash, basis.CorpusHash, basis.Cpu, basis.Gpu, basis.GpuKind);
    }

    /// <summary>Refuses an identity named twice.</summary>
    private static void Unique(IEnumerable<string> ids, string what)
    {
        // Ids are compared ordinally, so ids that differ only in case count as distinct.
        var duplicate = ids.GroupBy(id => id, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw Invalid($"duplicate {what} '{duplicate.Key}'");
        }
    }

    private static bool IsBlank(string? value) => string.IsNullOrWhiteSpace(value);

    private static InvalidDataException Invalid(string reason)
        => new($"The recognition catalog is invalid: {reason}.");

    private static byte[] ReadResource(Func<string, Stream?> openResource, string name)
    {
        // A missing resource is reported by name. The stream is copied whole because the JSON
        // parsers take a span.
        using var stream = openResource(name) ?? throw new InvalidDataException($"The bundled resource '{name}' is missing.");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    private static PackFile ReadFile(PresetId id, string reference, Dictionary<string, PackFile> files)
    {
        // References use the "pack/name" form built when the files were collected.
        if (!files.TryGetValue(reference, out var file))
        {
            throw Invalid($"preset '{id}' references unknown file '{reference}'");
        }

        return file;
    }

    private static PpOcrSpec ReadPpOcr(PresetId id, PpOcrEngineDto ppocr, Dictionary<string, PackFile> files)
    {
        var detector = ReadFile(id, ppocr.Detector, files);
        var classifier = ReadFile(id, ppocr.Classifier, files);
        var recognizer = ReadFile(id, ppocr.Recognizer, files);
        var keys = ReadFile(id, ppocr.Keys, files);
        var family = ppocr.Family;
        // The V5 family takes the default options. Every other family takes the PPOCRv6
        // options. Angle handling comes from the preset either way.
        var options = (ppocr.Family is PpOcrFamily.V5 ? RapidOcrOptions.Default : RapidOcrOptions.PPOCRv6)
            with
            {
                DoAngle = ppocr.Angle,
                RecMaxDegreeOfParallelism = ppocr.RecognizerParallelism,
            };
        // This is checked after the four file lookups, so an unknown file reference is reported
        // before a bad parallelism.
        if (ppocr.RecognizerParallelism <= 0)
        {
            throw Invalid($"preset '{id}' needs a positive recognizerParallelism");
        }

        return new PpOcrSpec(detector, classifier, recognizer, keys, family, options);
    }

    private static HybridVlmSpec? ReadHybridVlm(PresetId id, HybridVlmDto? vlm, Dictionary<string, PackFile> files)
    {
        // The threshold must lie in (0, 1]. For example, 1 sends every text region below full
        // confidence to the VLM, while 0 or a negative value is refused.
        if (vlm is not null && vlm.TextConfidenceBelow is > 0 and <= 1)
        {
            return new HybridVlmSpec(
                ReadFile(id, vlm.Model, files), ReadFile(id, vlm.Projector, files), vlm.TextConfidenceBelow);
        }

        // An absent VLM section is allowed and yields a hybrid with no VLM stage. A present one
        // with a bad threshold fails.
        return vlm is null ? null : throw Invalid($"preset '{id}' needs a VLM textConfidenceBelow in (0, 1]");
    }

    /// <summary>The strict shape of the authored catalog.</summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record CatalogDto(IReadOnlyList<PackDto> Packs, IReadOnlyList<PresetDto> Presets);

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record PackDto(string Id, string Version, string Licence, IReadOnlyList<PackFileDto> Files);

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed partial record PackFileDto(string Name, string Url, string Sha256, long Size);
}
