using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;

namespace Core.Controls;

/// <summary>
/// Shows an encoded image byte array (PNG, JPEG, etc.) as an image. Set
/// <see cref="EncodedSource"/> instead of <see cref="Image.Source"/>; the bytes are
/// decoded while the control is loaded and decoded again whenever they change.
/// </summary>
public sealed class EncodedImage : Image
{
	/// <summary>
	/// The image actually shown: <see cref="Source"/> paired with the disposable that owns
	/// the resources behind it, so it can be released exactly once when unloaded or replaced.
	/// </summary>
	internal readonly record struct DecodedImage(IImage Source, IDisposable Lifetime);

	public static readonly StyledProperty<byte[]?> EncodedSourceProperty =
		AvaloniaProperty.Register<EncodedImage, byte[]?>(nameof(EncodedSource));

	private readonly Func<byte[], DecodedImage> _decode;

	private IDisposable? _decodedLifetime;

	private bool _isLoaded;

	/// <summary>
	/// Standard constructor; decodes with <see cref="Bitmap"/>.
	/// </summary>
	public EncodedImage() : this(DecodeBitmap)
	{
	}

	/// <summary>
	/// Constructor that swaps the decoder, e.g. for tests that must not depend on the
	/// platform imaging layer.
	/// </summary>
	internal EncodedImage(Func<byte[], DecodedImage> decode)
	{
		_decode = decode;
		Loaded += (_, _) =>
		          {
			          _isLoaded = true;
			          DecodeSource();
		          };
		Unloaded += (_, _) =>
		            {
			            _isLoaded = false;
			            ClearDecodedSource();
		            };
	}

	public byte[]? EncodedSource
	{
		get => GetValue(EncodedSourceProperty);
		set => SetValue(EncodedSourceProperty, value);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);

		// Changes while unloaded are only stored; the Loaded handler decodes the current bytes
		// later, so nothing is decoded off screen.
		if (change.Property == EncodedSourceProperty && _isLoaded)
			DecodeSource();
	}

	private void DecodeSource()
	{
		// The previous decode is released before anything else, so empty or null bytes leave no
		// image shown, and a throwing decoder leaves the control blank rather than holding a stale
		// image.
		ClearDecodedSource();

		var bytes = EncodedSource;
		if (bytes is null || bytes.Length <= 0)
			return;

		var decoded = _decode(bytes);
		Source = decoded.Source;
		_decodedLifetime = decoded.Lifetime;
	}

	private void ClearDecodedSource()
	{
		// Source is cleared before the lifetime is disposed, so the control never holds an image
		// whose resources are already released.
		Source = null;
		_decodedLifetime?.Dispose();
		_decodedLifetime = null;
	}

	private static DecodedImage DecodeBitmap(byte[] bytes)
	{
		// The stream is disposed after the constructor returns.
		using var stream = new System.IO.MemoryStream(bytes);
		var bitmap = new Bitmap(stream);
		// The bitmap is both the shown source and its own lifetime.
		return new DecodedImage(bitmap, bitmap);
	}
}
