using System.Diagnostics;
using System.IO;
using Core.Services.GPU;
using Core.Services.Recognition.Catalog;
using Core.Services.Recognition.Layout;
using Core.Services.Recognition.Models;
using Core.Services.Recognition.PpOcr;
using Core.Services.Tesseract;
using Microsoft.ML.OnnxRuntime;

namespace Core.Services.Recognition;

/// <summary>Where the recognition worker lives and how many threads the engines may use, resolved once.</summary>
public sealed record RecognitionHost(string WorkerPath, int Threads, WebGpuRuntime? WebGpu = null);

/// <summary>
/// The WebGPU execution provider and the Vulkan devices it runs on, resolved once together.
/// </summary>
public sealed record WebGpuRuntime(string ProviderFileName, VulkanDevices? Vulkan = null);

/// <summary>
/// Turns a catalog preset into a working pipeline.
/// </summary>
public sealed class RecognitionEngineFactory
{
    private readonly ModelFiles models;
    private readonly RecognitionHost host;

    public RecognitionEngineFactory(ModelFiles models, RecognitionHost host)
    {
        this.models = models;
        this.host = host;
    }

    /// <summary>
    /// True when every file the preset needs is in the store AND, for a preset that needs the
    /// recognition worker, the worker is present on this machine.
    /// </summary>
    public bool IsRunnable(RecognitionPreset preset) =>
        models.IsInstalled(preset)
        && (preset.Engine is not (VlmSpec or HybridSpec { Vlm: not null }) || File.Exists(host.WorkerPath));

    /// <summary>
    /// Starts the engine against the preset's files. The returned pipeline owns every native
    /// session it built and must be disposed exactly once.
    /// </summary>
    public async Task<RecognitionPipeline> CreateAsync(RecognitionPreset preset, CancellationToken cancellationToken)
    {
        // Naming the missing file beats a generic start failure.
        PackFile? missing = preset.Engine.Files.FirstOrDefault(file => !models.IsInstalled(file));
        // Checks every file the engine spec lists, and reports only the first missing one.
        if (missing is not null)
            throw new FileNotFoundException(
                $"Model file '{missing.Pack}/{missing.Name}' of preset '{preset.Id}' is not installed.",
                models.PathOf(missing));

        // The Device passed to PpOcr and hybrid engines is the one the activator compares against
        // after start; an engine that cannot honour it reports where it actually runs.
        IRecognitionEngine core = preset.Engine switch
        {
            PpOcrSpec ppocr => new PpOcrEngine(ModelSet(ppocr), ppocr.Options, host.Threads, preset.Device, host.WebGpu),

            VlmSpec vlm => await VlmPageEngine.StartAsync(host.WorkerPath, models.PathOf(vlm.Model), models.PathOf(vlm.Projector),
                host.Threads, cancellationToken).ConfigureAwait(false),

            HybridSpec hybrid => await HybridEngine.CreateAsync(
                new HybridModels(ModelSet(hybrid.Ocr), models.PathOf(hybrid.Layout), models.PathOf(hybrid.Table)),
                hybrid.Ocr.Options, host.Threads, preset.Device, host.WebGpu,
                hybrid.Vlm is { } vlm
                    ? new VlmRegions(host.WorkerPath, models.PathOf(vlm.Model), models.PathOf(vlm.Projector), vlm.TextConfidenceBelow)
                    : null,
                cancellationToken).ConfigureAwait(false),

            TesseractSpec tesseract => Tesseract(tesseract),

            NullEngineSpec => new NullEngine(),

            // A new engine spec added without a case here lands on this line.
            _ => throw new UnreachableException($"Unknown engine spec {preset.Engine.GetType().Name}."),
        };

        // Steps run in preset order. The confidence step, when present, is appended after all of
        // them, so it sees the final post-processed page.
        IEnumerable<IPagePostprocessor> post = preset.Postprocess.Select(PageSteps.Post);

        List<IPagePreprocessor> before = [.. preset.Preprocess.Select(PageSteps.Pre)];
        List<IPagePostprocessor> after = [.. post];
        if (preset.Confidence is { } confidence)
        {
            after.Add(confidence);
        }
        return new RecognitionPipeline(core, before, after);
    }

    /// <summary>
    /// The family picks only the base set; the with expression replaces all four paths with the
    /// store's files, keeping the base's other settings.
    /// </summary>
    private RapidOcrModelSet ModelSet(PpOcrSpec spec)
        => (spec.Family == PpOcrFamily.V5 ? RapidOcrModelSet.PPOCRv5Latin : RapidOcrModelSet.PPOCRv6Tiny)
        with
        {
            DetModelPath = models.PathOf(spec.Detector), ClsModelPath = models.PathOf(spec.Classifier), RecModelPath = models.PathOf(spec.Recognizer), KeysPath = models.PathOf(spec.Keys),
        };

    private TesseractEngine Tesseract(TesseractSpec spec)
    {
        // Tesseract reads its OpenMP bound from the environment; without it every engine would
        // use every core.
        Environment.SetEnvironmentVariable("OMP_THREAD_LIMIT", host.Threads.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // TESSDATA_PREFIX overrides the language data directory; the literal path is used only
        // when it is unset.
        return new TesseractEngine(Environment.GetEnvironmentVariable("TESSDATA_PREFIX") ?? "/usr/share/tesseract-ocr/5/tessdata", spec.Languages);
    }

    /// <summary>The null engine: a blank page for every image, on the Cpu.</summary>
    private sealed class NullEngine : IRecognitionEngine
    {
        /// <summary>
        /// The activator compares this against the preset's device, so a null preset must be
        /// planned for the Cpu to start.
        /// </summary>
        public ComputeDevice Device => ComputeDevice.Cpu;
        public Task<RecognizedPage> RecognizeAsync(PageImage image, CancellationToken cancellationToken)
            => Task.FromResult(new RecognizedPage(image.Width, image.Height, []));
        public void Dispose() { }
    }
}
