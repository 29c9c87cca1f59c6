using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using NLog;

namespace Core.Controls;

/// <summary>
/// Shows an image file, decoded off the UI thread to <see cref="DecodeWidth"/> pixels wide, while the
/// control is loaded. <see cref="Image.Source"/> stays null while there is no file, while it decodes
/// and when it cannot be read, so a placeholder bound to it can show instead.
/// </summary>
public sealed class ThumbnailImage : Image
{
	private static readonly Logger Log = LogManager.GetCurrentClassLogger();

	public static readonly StyledProperty<string?> FilePathProperty =
		AvaloniaProperty.Register<ThumbnailImage, string?>(nameof(FilePath));

	public static readonly StyledProperty<int> DecodeWidthProperty =
		AvaloniaProperty.Register<ThumbnailImage, int>(nameof(DecodeWidth), 256);

	private bool _isLoaded;
	private int _generation;

	public ThumbnailImage()
	{
		Loaded += (_, _) =>
		{
			_isLoaded = true;
			_ = LoadAsync();
		};
		Unloaded += (_, _) =>
		{
			_isLoaded = false;
			Clear();
		};
	}

	public string? FilePath
	{
		get => GetValue(FilePathProperty);
		set => SetValue(FilePathProperty, value);
	}

	public int DecodeWidth
	{
		get => GetValue(DecodeWidthProperty);
		set => SetValue(DecodeWidthProperty, value);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if ((change.Property == FilePathProperty || change.Property == DecodeWidthProperty) && _isLoaded)
			_ = LoadAsync();
	}

	private async Task LoadAsync()
	{
		Clear();
		var path = FilePath;
		var width = Math.Max(1, DecodeWidth);
		var generation = _generation;
		if (string.IsNullOrEmpty(path))
			return;

		Bitmap? bitmap;
		try
		{
			bitmap = await Task.Run(() =>
			{
				if (!File.Exists(path))
					return null;
				using var stream = File.OpenRead(path);
				return Bitmap.DecodeToWidth(stream, width);
			});
		}
		catch (Exception exception)
		{
			Log.Info(exception, "No thumbnail from {Path}", path);
			return;
		}

		if (bitmap is null)
			return;
		// A newer path, or an unload, while decoding makes this bitmap stale.
		if (generation != _generation || !Dispatcher.UIThread.CheckAccess())
		{
			bitmap.Dispose();
			return;
		}

		Source = bitmap;
	}

	private void Clear()
	{
		_generation++;
		var old = Source as IDisposable;
		Source = null;
		old?.Dispose();
	}
}
