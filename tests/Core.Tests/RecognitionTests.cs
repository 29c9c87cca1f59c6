/*
 * Drives recognition end to end on drawn pages. Each test reads the bundled catalog, copies the
 * presets' model files from the local NuGet cache into a model store under a temporary folder, and
 * builds pipelines through RecognitionEngineFactory. Render draws text onto a white page with
 * SkiaSharp, records where each word's ink falls, and can turn the page by 180 degrees;
 * AssertCovers then compares the pipeline's words with those boxes. Other tests go through the
 * activator, the starter and the preferences view model, and one edits the embedded catalog JSON
 * to check which devices the reader accepts.
 */
using System.Drawing;
using System.Text;
using System.Text.Json.Nodes;
using Core.Localization;
using Core.Queue;
using Core.Services;
using Core.Services.HardwareProbe;
using Core.Services.Recognition;
using Core.Services.Recognition.Catalog;
using Core.Services.Recognition.Models;
using Core.Services.Recognition.Selection;
using Core.ViewModels;
using ReactiveUI.Primitives;
using SkiaSharp;
using Xunit;

namespace Core.Tests;

/// <summary>
/// Recognition as the program builds it: the bundled catalog, the model store layout, the engine
/// factory and the pipeline it returns, run on pages drawn here.
/// </summary>
public sealed class RecognitionTests : IDisposable
{
    /// <summary>
    /// Within each line no word occurs earlier in that line's text, which Render's IndexOf lookup
    /// needs to place every box correctly.
    /// </summary>
    static readonly string[] Lines = ["Invoice number 4711 from Berlin", "Please pay within thirty days", "Thank you for your order"];

    /// <summary>
    /// With baselines at 100 + 80 per line, the three lines sit at 100, 180 and 260, well inside a
    /// height of 500.
    /// </summary>
    const int PageWidth = 1000;
    const int PageHeight = 500;

    /// <summary>
    /// Each test instance gets its own folder, shared by the model store, the probe store and the
    /// settings file, and Dispose removes it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("recognition-tests-").FullName;

    public static TheoryData<string> Presets => [.. RecognitionCatalogReader.ReadBundled().Presets.Select(preset => preset.Id.Value)];

    /// <summary>
    /// Only presets whose engine is PpOcrSpec or HybridSpec are given the upside-down case.
    /// </summary>
    public static TheoryData<string> UprightReadingPresets => [.. RecognitionCatalogReader.ReadBundled().Presets
        .Where(preset => preset.Engine is PpOcrSpec or HybridSpec).Select(preset => preset.Id.Value)];

    [Theory]
    [MemberData(nameof(Presets))]
    public Task A_printed_page_comes_back_with_its_words_where_they_were_printed(string id) =>
        ReadsBackAsync(id, halfTurn: false);

    [Theory]
    [MemberData(nameof(UprightReadingPresets))]
    public Task A_page_scanned_upside_down_is_read_and_its_boxes_stay_on_the_page_as_scanned(string id) =>
        ReadsBackAsync(id, halfTurn: true);

    /// <summary>The printed lines come back through the preset's pipeline, each word inside its printed box.</summary>
    private async Task ReadsBackAsync(string id, bool halfTurn)
    {
        // The expected boxes are given in the coordinates of the image as stored, so for a
        // half-turned page they are already mapped.
        var (image, expected) = Render(Lines, halfTurn);
        using var pipeline = await StartAsync(id);

        var page = await pipeline.RecognizeAsync(image, CancellationToken.None);

        var words = Words(page);
        // Texts and order must match exactly, so an upside-down page must come back in printed
        // reading order.
        Assert.Equal(expected.Select(word => word.Text), words.Select(word => word.Text));
        // Zip pairs words by position, which is meaningful because the texts have just matched.
        foreach (var (word, printed) in words.Zip(expected))
            AssertCovers(word, printed.Bounds);
    }

    [Fact]
    public async Task The_queue_s_starter_runs_the_pinned_preset_rather_than_the_one_ranked_first()
    {
        var catalog = RecognitionCatalogReader.ReadBundled();
        var models = Install(catalog.Presets);
        var factory = new RecognitionEngineFactory(models, new RecognitionHost("", 1));
        var machine = new HardwareProfile { LogicalCores = 1, TotalPhysicalMemoryBytes = 1L << 30, Accelerators = [] };
        // With no probe results and every preset available, Plan gives the plain ranking; the last
        // entry is pinned so that it differs from the first, which the first assertion after
        // starting checks.
        var ranked = RecognitionSelection.Plan([], catalog, catalog.Presets.Select(preset => preset.Id).ToHashSet(), null).Candidates;
        var pinned = ranked[^1].Id.Value;
        // The pin callback returns that id, and the last callback, where the other test passes
        // probe.RunAsync, completes at once, so only the pin moves the choice.
        var activator = new RecognitionActivator(() => machine, () => null, catalog, factory.IsRunnable, factory.CreateAsync,
            () => pinned, (_, _, _) => Task.CompletedTask);
        using var http = new HttpClient();

        using var pipeline = await new RecognitionStarter(activator, new ModelStore(catalog, models, http), unattended: true)
            .StartAsync(_ => { }, CancellationToken.None);

        Assert.NotEqual(ranked[0].Id.Value, pinned);
        Assert.Equal(pinned, activator.Active?.Id.Value);
        // One line is enough to show that the pinned preset's pipeline reads.
        var (image, expected) = Render(Lines[..1], halfTurn: false);
        Assert.Equal(expected.Select(word => word.Text), Words(await pipeline.RecognizeAsync(image, CancellationToken.None)).Select(word => word.Text));
    }

    [Fact]
    public async Task The_recognition_preferences_list_the_presets_pin_one_and_measure_them_again()
    {
        var catalog = RecognitionCatalogReader.ReadBundled();
        var factory = new RecognitionEngineFactory(Install(catalog.Presets), new RecognitionHost("", 1));
        var machine = new HardwareProfile { LogicalCores = 1, TotalPhysicalMemoryBytes = 1L << 30, Accelerators = [] };
        var store = new SpeedProbeStore(Path.Combine(root, "speed-probe.json"));
        // The probe runs its work directly without cancellation, and the activator reads the pin
        // from the same preferences that the view model writes.
        var probe = new SpeedProbeService(factory.CreateAsync, store, work => work(CancellationToken.None));
        var preferences = new UserPreferencesService(Path.Combine(root, "settings.json"));
        var activator = new RecognitionActivator(() => machine, store.Load, catalog, factory.IsRunnable, factory.CreateAsync,
            () => preferences.RecognitionPresetId, probe.RunAsync);
        using var page = new RecognitionPreferencesViewModel(activator, probe, preferences, new LocalizationService(preferences));

        Assert.Equal(catalog.Presets.Select(preset => preset.Id.Value), page.Presets.Select(row => row.Id));
        Assert.True(page.IsAutomatic);
        // Pinning the last row writes its id into the preferences and turns automatic choice off.
        page.Presets[^1].IsPinned = true;
        Assert.Equal(page.Presets[^1].Id, preferences.RecognitionPresetId);
        Assert.False(page.IsAutomatic);

        // The command only starts the probe; Completion waits for the measurements, and Refresh
        // reloads each row's state from them.
        await page.RerunProbeCommand.Execute().ToTask();
        await probe.Completion;
        page.Refresh();

        // Each row's Tip is the message shown if that preset stays unmeasured.
        Assert.All(page.Presets, row => Assert.True(row.State.Measured, row.State.Tip));
        Assert.All(activator.ProbeResults(), result => Assert.True(result.PagesPerSecond > 0));
        // Even after measuring, the pinned preset heads the plan.
        Assert.Equal(page.Presets[^1].Id, activator.Plan().Candidates[0].Id.Value);
    }

    [Fact]
    public async Task An_empty_page_is_dropped_when_asked_and_a_page_with_one_line_is_kept()
    {
        using var pipeline = await StartAsync(RecognitionCatalogReader.ReadBundled().Presets[0].Id.Value);
        var (empty, _) = Render([], halfTurn: false);
        var (oneLine, _) = Render(["Page 2 of the contract"], halfTurn: false);

        // The bool asks for empty pages to be dropped: a blank page is dropped only when asked,
        // and a page with one line is kept.
        Assert.True((await pipeline.RecognizeAsync(empty, true, CancellationToken.None)).Dropped);
        Assert.False((await pipeline.RecognizeAsync(oneLine, true, CancellationToken.None)).Dropped);
        Assert.False((await pipeline.RecognizeAsync(empty, false, CancellationToken.None)).Dropped);
    }

    [Fact]
    public void The_bundled_measurements_match_every_preset_of_the_bundled_catalog()
    {
        var catalog = RecognitionCatalogReader.ReadBundled();

        Assert.Empty(catalog.StaleMeasurements);
        Assert.All(catalog.Presets, preset => Assert.NotNull(preset.Measurement));
    }

    [Theory]
    [InlineData(ComputeDevice.Cpu, true)]
    [InlineData(ComputeDevice.WebGpu, true)]
    [InlineData(ComputeDevice.Cuda, false)]
    [InlineData(ComputeDevice.Vulkan, false)]
    public void A_PP_OCR_preset_is_read_only_on_the_devices_its_engine_starts_on(ComputeDevice device, bool accepted)
    {
        // The first ppocr preset of the embedded catalog gets the device under test, and an empty
        // measurement set is paired with it so the device alone decides the outcome.
        var catalog = JsonNode.Parse(Resource("Core.Recognition.recognition-catalog.json"))!;
        var preset = catalog["presets"]!.AsArray().First(node => (string?)node!["engine"]!["kind"] == "ppocr")!;
        preset["device"] = device.ToString();
        var measurements = """{"generatedBy":"test","basis":null,"measurements":[]}"""u8.ToArray();

        // Read is wrapped in a lambda so the rejecting cases can hand it to Assert.Throws.
        var read = () => RecognitionCatalogReader.Read(Encoding.UTF8.GetBytes(catalog.ToJsonString()), measurements);

        if (accepted) Assert.Contains(read().Presets, candidate => candidate.Device == device);
        else Assert.Throws<InvalidDataException>(read);
    }

    /// <summary>
    /// Starts the preset the way the program does, over a model store holding the files the
    /// RapidOcrNet package ships, on one thread so a busy machine does not starve OpenMP.
    /// </summary>
    async Task<RecognitionPipeline> StartAsync(string id)
    {
        // Only the files of this one preset are installed.
        var preset = RecognitionCatalogReader.ReadBundled().Find(PresetId.Parse(id))!;
        return await new RecognitionEngineFactory(Install([preset]), new RecognitionHost("", 1)).CreateAsync(preset, CancellationToken.None);
    }

    /// <summary>A model store holding the presets' files, as .ci/install-models lays them out.</summary>
    ModelFiles Install(IEnumerable<RecognitionPreset> presets)
    {
        var models = new ModelFiles(root);
        // The source is the models/v5 folder of rapidocrnet 4.2.0 in the NuGet cache, taken from
        // NUGET_PACKAGES when it is set and from ~/.nuget/packages otherwise.
        var packaged = Path.Combine(Environment.GetEnvironmentVariable("NUGET_PACKAGES")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages"),
            "rapidocrnet", "4.2.0", "models", "v5");
        foreach (var file in presets.SelectMany(preset => preset.Engine.Files))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(models.PathOf(file))!);
            // Files are copied by name to the path the store assigns; overwrite lets a later
            // Install in the same test reuse the folder.
            File.Copy(Path.Combine(packaged, file.Name), models.PathOf(file), overwrite: true);
        }
        return models;
    }

    /// <summary>
    /// The lines printed on a white page, and where each word's ink landed; with
    /// <paramref name="halfTurn"/> the page is turned upside down after printing.
    /// </summary>
    static (PageImage Image, List<(string Text, RectangleF Bounds)> Words) Render(string[] lines, bool halfTurn)
    {
        // Premultiplied Bgra8888 matches the PagePixelFormat handed to PageImage.
        var info = new SKImageInfo(PageWidth, PageHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
        var bitmap = new SKBitmap(info);
        var words = new List<(string, RectangleF)>();
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 36))
        using (var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            // The canvas is turned about the page's centre before drawing, so the ink lands upside
            // down while the measured boxes stay in unturned coordinates.
            if (halfTurn) canvas.RotateDegrees(180, PageWidth / 2f, PageHeight / 2f);
            for (var i = 0; i < lines.Length; i++)
            {
                // Each line starts 60 pixels in; the third line's baseline is 100 + 80·2 = 260.
                var (x, y) = (60f, 100f + 80 * i);
                canvas.DrawText(lines[i], x, y, font, ink);
                foreach (var word in lines[i].Split(' '))
                {
                    // IndexOf finds the first occurrence, so a word's box is right only while the
                    // word does not appear earlier in its line.
                    var at = lines[i].IndexOf(word, StringComparison.Ordinal);
                    font.MeasureText(word, out var glyphs);
                    // MeasureText's bounds are relative to the pen on the baseline, with Top
                    // negative above it. The word's pen position is the advance of the text before
                    // it, and adding the bounds to that position and to the baseline gives the ink
                    // box.
                    var left = x + font.MeasureText(lines[i][..at]);
                    var box = RectangleF.FromLTRB(left + glyphs.Left, y + glyphs.Top, left + glyphs.Right, y + glyphs.Bottom);
                    // A half-turn maps (x, y) to (1000 − x, 500 − y), so the right and bottom
                    // edges become the new left and top; a box spanning 60 to 200 across becomes
                    // one spanning 800 to 940.
                    words.Add((word, halfTurn
                        ? new RectangleF(PageWidth - box.Right, PageHeight - box.Bottom, box.Width, box.Height)
                        : box));
                }
            }
        }
        // The image takes the bitmap's bytes with the row stride from its info.
        return (new PageImage(PageWidth, PageHeight, info.RowBytes, PagePixelFormat.Bgra8888, bitmap.Bytes, 200), words);
    }

    /// <summary>
    /// Only TextBlock blocks count; words are flattened in block, line and word order.
    /// </summary>
    static List<RecognizedWord> Words(RecognizedPage page) =>
        [.. page.Blocks.OfType<TextBlock>().SelectMany(block => block.Lines).SelectMany(line => line.Words)];

    /// <summary>The word's box spans most of the printed word's width and holds its middle.</summary>
    static void AssertCovers(RecognizedWord word, RectangleF printed)
    {
        // across is the overlap of the two horizontal extents and span is their union; it goes
        // negative when they are disjoint. For printed 100–200 and recognized 110–220, the ratio
        // is 90/120 = 0.75, which passes as long as the recognized box also holds the printed
        // box's vertical middle.
        var across = Math.Min(word.Bounds.Right, printed.Right) - Math.Max(word.Bounds.Left, printed.Left);
        var span = Math.Max(word.Bounds.Right, printed.Right) - Math.Min(word.Bounds.Left, printed.Left);
        var middle = printed.Top + printed.Height / 2;
        Assert.True(across / span > 0.6 && word.Bounds.Top <= middle && middle <= word.Bounds.Bottom,
            $"'{word.Text}' at {word.Bounds} is not where it was printed, {printed}.");
    }

    static byte[] Resource(string name)
    {
        // Copies an embedded resource of the assembly that holds RecognitionCatalogReader into a
        // byte array.
        using var stream = typeof(RecognitionCatalogReader).Assembly.GetManifestResourceStream(name)!;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    public void Dispose() => Directory.Delete(root, recursive: true);
}
