namespace Core.Services.Recognition.Models;

/// <summary>
/// How far a model install has got.
///
/// <para>
/// Byte-based on purpose: file count is a lie (~2 MB detector/angle vs ~2 GB recognizer), so a
/// "3 of 4" bar would sit frozen for most of the wait. A percentage is derived at the edge —
/// see <c>RecognitionSetupViewModel.FormatProgressLabel</c> — exactly as the pack's recommendation
/// strings are derived from a quantity. <see cref="TotalBytes"/> is the sum of the
/// <b>uncompressed</b> pack sizes, the same figure the zip's central directory records; see
/// <c>SetupSizeNote</c> for why that is deliberately not reported as a download size.
/// </para>
/// </summary>
public readonly record struct ModelInstallProgress(long CompletedBytes, long TotalBytes);
