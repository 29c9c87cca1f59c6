using System;

namespace Core.Services.Recognition.Worker;

/// <summary>
/// One recognized page: its text, the tokens it took, the prompt and decode times,
/// and <see cref="Device"/>, the device that ran it.
/// </summary>
internal sealed record WorkerRecognition(
    string Text,
    int Tokens,
    TimeSpan PromptTime,
    TimeSpan DecodeTime,
    ComputeDevice Device);

/// <summary>
/// A failure the worker reported, in the terms the tab uses to tell failures apart.
/// </summary>
public sealed partial class RecognitionWorkerException : Exception
{
    /// <summary>What the worker said, as the tab decides what to do about it.</summary>
    public RecognitionWorkerFailure Failure { get; }

    /// <summary>
    /// The worker's own code, translated. A code this build does not know reads as
    /// <see cref="RecognitionWorkerFailure.WorkerFailure"/>, because the tab and
    /// the worker ship in one bundle and the gap between them is a version skew the
    /// user can be told about, not state to soften.
    /// </summary>
    public static RecognitionWorkerException FromCode(string? code) => new(code switch
    {
        "model_load_failed" => RecognitionWorkerFailure.ModelLoad,
        "gpu_initialization_failed" => RecognitionWorkerFailure.GpuInitialization,
        "gpu_out_of_memory" => RecognitionWorkerFailure.GpuOutOfMemory,
        "invalid_image" => RecognitionWorkerFailure.InvalidImage,
        "inference_failed" => RecognitionWorkerFailure.Inference,
        _ => RecognitionWorkerFailure.WorkerFailure,
    });
}
