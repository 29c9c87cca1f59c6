/*
 * Declares the recognition pipeline. Preprocessing turns a PageImage into a PreprocessedImage,
 * recognition returns a RecognizedPage, and postprocessing maps one RecognizedPage to another. A
 * decoder lists the platform image formats it reads, and the enums describe outcomes, roles,
 * devices, pixel formats, rotations and regions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Services.Recognition;

public enum AttemptOutcome
{
    Started = 0,
    NotInstalled = 1,
    StartFailed = 2,
    DeviceMismatch = 3,
}

public enum BlockRole
{
    Body = 0,
    Heading = 1,
    Header = 2,
    Footer = 3,
    ListItem = 4,
    Caption = 5,
    Title = 6,
}

public enum ComputeDevice
{
    Cpu = 0,
    WebGpu = 1,
    Vulkan = 2,
    Cuda = 3,
}

public interface IPagePostprocessor
{
    RecognizedPage Process(RecognizedPage page);
}

public interface IPagePreprocessor
{
    PreprocessedImage Process(PageImage image);
}

/// <summary>
/// Because Available is an IReadOnlySet, callers can test a format with Contains before calling
/// Decode.
/// </summary>
public interface IPlatformImageDecoder
{
    IReadOnlySet<PlatformImageFormat> Available { get; }
    void Decode(string path, PlatformImageFormat format, Func<int, int, nint> pixels);
}

public interface IReadsUpright
{
    /// <summary>
    /// The postprocess parameter has the same shape as IPagePostprocessor.Process, so that method
    /// can be passed here directly.
    /// </summary>
    Task<RecognizedPage> RecognizeAsync(
        PageImage image,
        Func<RecognizedPage, RecognizedPage> postprocess,
        CancellationToken cancellationToken);
}

public enum PagePixelFormat
{
    Gray8 = 0,
    Bgra8888 = 1,
}

internal enum PageRotation
{
    None = 0,
    Clockwise = 1,
    UpsideDown = 2,
    Counterclockwise = 3,
}

public enum PlatformImageFormat
{
    Heif = 0,
    Avif = 1,
    JpegXl = 2,
}

public enum RegionKind
{
    Text = 0,
    Table = 1,
}
