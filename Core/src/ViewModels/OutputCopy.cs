using Core.Services.Export;

namespace Core.ViewModels;

/// <summary>
/// A way of getting at a job's stored output: as the stored file's bytes and as an export in a given format.
/// </summary>
/// <param name="Flat">Whether the file belongs to a flat output.</param>
public sealed record OutputCopy(string FileName,
    Func<CancellationToken, Task<byte[]>>? ReadAsync,
    Func<ExportFormat, CancellationToken, Task<byte[]>> ReadExportAsync,
    bool Flat);
