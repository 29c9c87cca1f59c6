// Parameterless constructor is required by Avalonia's XAML runtime loader.

using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Core.Localization;
using Core.Platform;
using Core.Versioning;
using Avalonia;
using Splat;

namespace Core.Views;

public partial class AboutDialog : Window
{
    private readonly ApplicationVersion _applicationVersion;
    private readonly ApplicationBuildConfiguration _buildConfiguration;
    /// <summary>
    /// The constructor subscribes to CultureChanged and OnClosed unsubscribes. Without that, a
    /// longer-lived service would keep the dialog reachable through its handler.
    /// </summary>
    private readonly ILocalizationService _localizer = LocalizationService.Current;

    public static string AppName => "Inklight";

    /// <summary>
    /// This direct property is registered with only a getter. The private setter's SetAndRaise
    /// notifies bindings when the culture changes.
    /// </summary>
    public static readonly DirectProperty<AboutDialog, string> VersionProperty =
        AvaloniaProperty.RegisterDirect<AboutDialog, string>(
            nameof(Version),
            dialog => dialog.Version);

    public string Version
    {
        get => _version;
        private set => SetAndRaise(VersionProperty, ref _version, value);
    }

    public static readonly DirectProperty<AboutDialog, IReadOnlyList<AttributionInfo>>
        AttributionsProperty =
            AvaloniaProperty.RegisterDirect<AboutDialog, IReadOnlyList<AttributionInfo>>(
                nameof(Attributions),
                dialog => dialog.Attributions);

    public IReadOnlyList<AttributionInfo> Attributions
    {
        get => _attributions;
        private set => SetAndRaise(AttributionsProperty, ref _attributions, value);
    }

    /// <summary>
    /// The backing fields start empty so the getters never return null before RefreshLocalizedText
    /// runs.
    /// </summary>
    private string _version = string.Empty;
    private IReadOnlyList<AttributionInfo> _attributions = System.Array.Empty<AttributionInfo>();

    /// <summary>
    /// Uses the process-wide version and build configuration. The internal constructor lets callers
    /// supply both values.
    /// </summary>
    public AboutDialog()
        : this(ApplicationVersion.Current, ApplicationBuildConfiguration.Current)
    {
    }

    internal AboutDialog(
        ApplicationVersion applicationVersion,
        ApplicationBuildConfiguration buildConfiguration)
    {
        _applicationVersion = applicationVersion;
        _buildConfiguration = buildConfiguration;
        // Texts are computed and the dialog becomes its own DataContext before InitializeComponent
        // loads the XAML, so bindings resolve against populated values.
        RefreshLocalizedText();
        _localizer.CultureChanged += OnCultureChanged;
        DataContext = this;
        InitializeComponent();
    }

    protected override void OnClosed(EventArgs e)
    {
        _localizer.CultureChanged -= OnCultureChanged;
        base.OnClosed(e);
    }

    private void OnCultureChanged(object? sender, EventArgs e)
        => RefreshLocalizedText();

    private void RefreshLocalizedText()
    {
        // Both values are rebuilt on each culture change because both contain localized text.
        Version = FormatVersion(_localizer, _applicationVersion, _buildConfiguration);
        Attributions = BuildAttributions();
    }

    /// <summary>
    /// Production builds format About.Version with the user-visible version alone. Any other
    /// configuration also passes its Name as the second argument to
    /// About.VersionWithBuildConfiguration.
    /// </summary>
    internal static string FormatVersion(
        ILocalizationService localizer,
        ApplicationVersion applicationVersion,
        ApplicationBuildConfiguration buildConfiguration) =>
        buildConfiguration.IsProduction
            ? localizer.Format("About.Version", applicationVersion.UserVisibleVersion)
            : localizer.Format(
                "About.VersionWithBuildConfiguration",
                applicationVersion.UserVisibleVersion,
                buildConfiguration.Name);

    /// <summary>
    /// Returns a new list on each call, so SetAndRaise sees a changed reference on every refresh.
    /// Only the first entry uses the localizer.
    /// </summary>
    private IReadOnlyList<AttributionInfo> BuildAttributions()
    {
        return
        [
            new AttributionInfo("SQLite / SQLitePCLRaw",
                                _localizer.GetString("About.PublicDomain") + " / Apache-2.0"),
            new AttributionInfo("PDFium", "BSD-3-Clause, Apache-2.0"),
            new AttributionInfo("Skia / SkiaSharp", "MIT, BSD-3-Clause"),
            new AttributionInfo("llama.cpp / ggml", "MIT"),
            new AttributionInfo("LLVM OpenMP runtime (libomp, Windows only)",
                                "Apache-2.0 WITH LLVM-exception"),
            new AttributionInfo("ONNX Runtime", "MIT"),
            new AttributionInfo("LibTiff.NET", "BSD-3-Clause"),
            new AttributionInfo("NAPS2.Sdk", "LGPL-2.1-or-later"),
            new AttributionInfo("NAPS2 drivers and helpers", "MIT"),
            new AttributionInfo("Protocol Buffers (Google.Protobuf)", "BSD-3-Clause"),
            new AttributionInfo("ImageSharp, gRPC and other Apache-2.0 dependencies", "Apache-2.0"),
            new AttributionInfo("Inter", "OFL-1.1"),
            new AttributionInfo("Font Awesome Free", "OFL-1.1"),
            new AttributionInfo("PP-OCR, PP-DocLayout, SLANet, PaddleOCR-VL", "Apache-2.0"),
            new AttributionInfo("stopwords-iso", "MIT")
        ];
    }

    /// <summary>
    /// The notices file is resolved beside the application binaries, independent of the working
    /// directory.
    /// </summary>
    internal static string NoticesPath =>
        System.IO.Path.Combine(System.AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");

    private static async void ShowLicenses_Click(object? sender, RoutedEventArgs e)
    {
        // The launcher is resolved through Splat at click time. When none is registered, the click
        // does nothing.
        var fileLauncher = Locator.Current.GetService<IFileLauncher>();
        if (fileLauncher is not null)
            await fileLauncher.OpenAsync(NoticesPath);
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape closes the dialog and marks the key handled before the base handler runs.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }
}
