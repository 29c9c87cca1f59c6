/*
 * Wraps libheif through LibraryImport. Which formats can be read is probed lazily and only once,
 * by asking whether decoders for HEVC and AV1 are present. Decode checks the format, reads the
 * file into a libheif context, decodes its primary image to interleaved RGBA, asks the caller for
 * a buffer of the decoded size, and copies the pixels in while swapping red and blue. Native
 * objects are released in a finally block whether or not decoding succeeds.
 */
using System.Runtime.InteropServices;
using Core.Services.Recognition;
using NLog;

namespace Platform.Desktop.Services.Imaging;

/// <summary>
/// Decodes HEIF and AVIF images through the system's libheif, when it is installed (AVIF only where
/// libheif has an AV1 decoder). The pixels are written as BGRA, 8 bits a channel, rows packed.
/// </summary>
internal sealed unsafe partial class LinuxImageDecoder : IPlatformImageDecoder
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The library is loaded on the first native call. If it is missing, the call throws
    /// DllNotFoundException, which Probe catches.
    /// </summary>
    private const string Library = "libheif.so.1";
    /// <summary>
    /// These constants are passed straight to libheif as its enum arguments, so they must match the
    /// values that library defines.
    /// </summary>
    private const int CompressionHevc = 1;
    private const int CompressionAv1 = 4;
    private const int ColorspaceRgb = 1;
    private const int ChromaInterleavedRgba = 11;
    private const int ChannelInterleaved = 10;

    /// <summary>
    /// Lazy with its default thread-safe mode runs Probe once, on the first read of Available,
    /// rather than when the decoder is constructed.
    /// </summary>
    private readonly Lazy<IReadOnlySet<PlatformImageFormat>> _available = new(Probe);

    public IReadOnlySet<PlatformImageFormat> Available => _available.Value;

    public void Decode(string path, PlatformImageFormat format, Func<int, int, nint> pixels)
    {
        // Checking the format before any native call means that, without libheif, Decode throws
        // InvalidDataException rather than DllNotFoundException.
        if (!Available.Contains(format))
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} needs a {format} decoder, and none is installed.");
        }

        IntPtr context = heif_context_alloc();
        // Starting at zero lets the finally block release only what was actually obtained.
        IntPtr handle = IntPtr.Zero, image = IntPtr.Zero;
        try
        {
            Check(path, heif_context_read_from_file(context, path, IntPtr.Zero));
            Check(path, heif_context_get_primary_image_handle(context, out handle));
            Check(path, heif_decode_image(handle, out image, ColorspaceRgb, ChromaInterleavedRgba, IntPtr.Zero));
            int width = heif_image_get_width(image, ChannelInterleaved);
            int height = heif_image_get_height(image, ChannelInterleaved);
            byte* source = heif_image_get_plane_readonly(image, ChannelInterleaved, out int stride);
            if (source == null || width <= 0 || height <= 0)
            {
                throw new InvalidDataException($"{Path.GetFileName(path)} holds no decodable image.");
            }

            // The callback is called once, with the decoded size. It must return a buffer of at
            // least width × height × 4 bytes with packed rows. For example, 100 × 50 pixels needs
            // 20000 bytes.
            byte* target = (byte*)pixels(width, height);
            for (int y = 0; y < height; y++)
            {
                // Source rows advance by libheif's stride, which may be wider than width × 4,
                // while target rows advance by exactly width × 4. The long casts keep the offsets
                // of large images from overflowing int.
                byte* row = source + (long)y * stride;
                byte* output = target + (long)y * width * 4;
                for (int x = 0; x < width; x++)
                {
                    // RGBA in, BGRA out.
                    output[x * 4] = row[x * 4 + 2];
                    output[x * 4 + 1] = row[x * 4 + 1];
                    output[x * 4 + 2] = row[x * 4];
                    output[x * 4 + 3] = row[x * 4 + 3];
                }
            }
        }
        finally
        {
            if (image != IntPtr.Zero) heif_image_release(image);
            if (handle != IntPtr.Zero) heif_image_handle_release(handle);
            // The image and handle are released before the context that produced them, and the
            // context is freed in every case.
            heif_context_free(context);
        }
    }

    private static IReadOnlySet<PlatformImageFormat> Probe()
    {
        var formats = new HashSet<PlatformImageFormat>();
        try
        {
            // A nonzero answer means the decoder is present. If both answers are zero, the set is
            // empty and every Decode call throws.
            if (heif_have_decoder_for_format(CompressionHevc) != 0) formats.Add(PlatformImageFormat.Heif);
            if (heif_have_decoder_for_format(CompressionAv1) != 0) formats.Add(PlatformImageFormat.Avif);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Info("libheif is not available; HEIF and AVIF images cannot be read");
        }

        return formats;
    }

    private static void Check(string path, HeifError error)
    {
        // Code 0 is success. The message text belongs to libheif and is copied into a managed
        // string before the exception is built.
        if (error.Code != 0)
        {
            string message = Marshal.PtrToStringUTF8(error.Message) ?? $"error {error.Code}";
            throw new InvalidDataException($"{Path.GetFileName(path)} cannot be decoded: {message}");
        }
    }

    /// <summary>
    /// Must mirror libheif's error struct field for field, since it is returned by value from the
    /// native calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HeifError
    {
        public int Code;
        public int Subcode;
        public IntPtr Message;
    }

    [LibraryImport(Library)] private static partial int heif_have_decoder_for_format(int format);
    [LibraryImport(Library)] private static partial IntPtr heif_context_alloc();
    [LibraryImport(Library)] private static partial void heif_context_free(IntPtr context);
    /// <summary>
    /// The path is marshalled as UTF-8, so non-ASCII file names reach libheif intact.
    /// </summary>
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] private static partial HeifError heif_context_read_from_file(IntPtr context, string path, IntPtr options);
    [LibraryImport(Library)] private static partial HeifError heif_context_get_primary_image_handle(IntPtr context, out IntPtr handle);
    [LibraryImport(Library)] private static partial HeifError heif_decode_image(IntPtr handle, out IntPtr image, int colorspace, int chroma, IntPtr options);
    [LibraryImport(Library)] private static partial int heif_image_get_width(IntPtr image, int channel);
    [LibraryImport(Library)] private static partial int heif_image_get_height(IntPtr image, int channel);
    [LibraryImport(Library)] private static partial byte* heif_image_get_plane_readonly(IntPtr image, int channel, out int stride);
    [LibraryImport(Library)] private static partial void heif_image_release(IntPtr image);
    [LibraryImport(Library)] private static partial void heif_image_handle_release(IntPtr handle);
}
