using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Skia.Helpers;
using Avalonia.Threading;
using Core.Services.AppPaths;
using Core.Services.Diagnostics;
using Core.Services.Installation;
using Core.Views.Feedback;
using SkiaSharp;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZXing;
using ZXing.Common;
using AvaloniaBitmap = Avalonia.Media.Imaging.Bitmap;
using AvaloniaColor = Avalonia.Media.Color;
namespace Core.Services.Feedback;
public sealed partial class FeedbackReporterService : IFeedbackReporterService {
	[JsonSerializable(typeof(DiagnosticEnvelope))]
	[JsonSerializable(typeof(FeedbackSubmission))]
	private sealed partial class DiagnosticJsonContext : JsonSerializerContext;
}
