using Avalonia.Headless;
using BitMiracle.LibTiff.Classic;
using Core.Data;
using Core.Platform;
using Core.Queue;
using Core.Services;
using Core.Services.Licensing;
using Core.ViewModels;
using Platform.Desktop.Services.Scan;
using ReactiveUI.Primitives;
using SkiaSharp;
using Xunit;

namespace Core.Tests;

/// <summary>
/// File > Scan as the program joins it: the scan dialog's view model over Naps2Scanner (on the
/// SDK stand-in's folder scanner, as the Linux registrar builds it) and the processing queue.
/// </summary>
public sealed class ScanTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("scan-tests-").FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(NAPS2.Scan.ScanController.FolderVariable, null);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public Task Scan_FromTheFeeder_WritesOneFileOfThePagesAndQueuesIt() => Ui(async () =>
    {
        string pages = Directory.CreateDirectory(Path.Combine(_root, "pages")).FullName;
        WritePage(Path.Combine(pages, "1.png"));
        WritePage(Path.Combine(pages, "2.png"));
        File.WriteAllBytes(Path.Combine(pages, "3.png"), Blank());
        Environment.SetEnvironmentVariable(NAPS2.Scan.ScanController.FolderVariable, pages);
        var preferences = new UserPreferencesService(Path.Combine(_root, "settings.json"))
        {
            ScansFolder = Path.Combine(_root, "scans"),
        };
        using var queue = new ProcessingQueue(Database(), (_, _) => throw new InvalidOperationException("Recognition is not started here."), preferences, new LicenseService());
        using var scanner = new Naps2Scanner(NAPS2.Scan.Driver.Sane, NAPS2.Scan.Driver.Escl);
        using var viewModel = new ScanDialogViewModel(scanner, preferences, queue, toasts: null);
        await viewModel.RefreshCommand.Execute().ToTask();

        Scanner listed = Assert.Single(viewModel.Scanners);
        Assert.Equal("eSCL", listed.Driver);
        viewModel.Source = viewModel.Sources.Single(source => source.Value == ScanSource.Feeder);
        viewModel.Colour = viewModel.Colours.Single(colour => colour.Value == ScanColour.Grey);
        bool closes = await viewModel.ScanCommand.Execute().ToTask();

        Assert.True(closes);
        Job job = Assert.Single(await queue.GetJobsAsync(0, 10));
        Assert.True(job.FromScan);
        Assert.Equal(Path.Combine(_root, "scans"), Path.GetDirectoryName(job.Path));
        // The blank third sheet is left out, as "skip blank pages" asks by default.
        using Tiff tiff = Tiff.Open(job.Path, "r");
        Assert.Equal(2, tiff.NumberOfDirectories());
        Assert.Equal(8, tiff.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt());
        // The page's own pixels: white paper above the row of marks, ink within it. JPEG rows
        // are read in order.
        byte[][] rows = [.. Enumerable.Range(0, 49).Select(y =>
        {
            byte[] row = new byte[tiff.ScanlineSize()];
            Assert.True(tiff.ReadScanline(row, y));
            return row;
        })];
        Assert.All(rows[10], level => Assert.True(level > 200));
        Assert.True(rows[48][25] < 60);
        Assert.Equal(ScanSettings.Default(listed, System.Globalization.CultureInfo.CurrentCulture) with
        {
            Source = ScanSource.Feeder,
            Colour = ScanColour.Grey,
        }, preferences.ScannerSettings[listed.Id]);
    });

    [Fact]
    public async Task Refresh_WithNoScannerFolder_ListsNothingAndSaysSo()
    {
        Environment.SetEnvironmentVariable(NAPS2.Scan.ScanController.FolderVariable, null);
        var preferences = new UserPreferencesService(Path.Combine(_root, "settings.json"));
        using var queue = new ProcessingQueue(Database(), (_, _) => throw new InvalidOperationException("Recognition is not started here."), preferences, new LicenseService());
        using var scanner = new Naps2Scanner(NAPS2.Scan.Driver.Escl);
        using var viewModel = new ScanDialogViewModel(scanner, preferences, queue, toasts: null);

        await viewModel.RefreshCommand.Execute().ToTask();

        Assert.Empty(viewModel.Scanners);
        Assert.True(viewModel.IsEmpty);
        Assert.False(viewModel.CanScan);
    }

    /// <summary>
    /// Runs a test on the headless UI thread, where the program runs the dialog's view model, so
    /// the listing it starts on opening and a refresh take turns.
    /// </summary>
    private static Task Ui(Func<Task> test) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ScanTests).Assembly).Dispatch(async () =>
        {
            await test();
            return true;
        }, CancellationToken.None);

    private SqliteConnectionFactory Database()
    {
        var connections = new SqliteConnectionFactory(Path.Combine(_root, "app.db"), pooling: false);
        using var connection = connections.Open();
        TranscriptionSchemaUpgrader.Apply(connection);
        return connections;
    }

    /// <summary>A sheet with a line of dark marks across it.</summary>
    private static void WritePage(string path)
    {
        using var bitmap = new SKBitmap(300, 200);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var ink = new SKPaint { Color = SKColors.Black };
            for (int x = 20; x < 280; x += 20)
                canvas.DrawRect(x, 40, 12, 16, ink);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
    }

    private static byte[] Blank()
    {
        using var bitmap = new SKBitmap(300, 200);
        bitmap.Erase(SKColors.White);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
