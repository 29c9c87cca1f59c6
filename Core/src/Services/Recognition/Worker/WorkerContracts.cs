/*
 * Describes the recognition worker as a disposable process that a factory starts. It is written
 * through an input stream and read through a text output, and has a timed wait and a kill. Failure
 * reasons, prompts and a protocol version constant complete the contract.
 */
using System;
using System.IO;

namespace Core.Services.Recognition.Worker;

internal interface IRecognitionWorkerProcess : IDisposable
{
    Stream Input { get; }
    TextReader Output { get; }
    bool WaitForExit(TimeSpan timeout);
    void Kill();
}

internal interface IRecognitionWorkerProcessFactory
{
    IRecognitionWorkerProcess Start();
}

public enum RecognitionWorkerFailure
{
    HandshakeTimeout = 0,
    IncompatibleProtocol = 1,
    MalformedResponse = 2,
    UnexpectedExit = 3,
    ModelLoad = 4,
    GpuInitialization = 5,
    GpuOutOfMemory = 6,
    InvalidImage = 7,
    Inference = 8,
    WorkerFailure = 9,
}

internal static class RecognitionWorkerProtocol
{
    public const int Version = 1;
}

internal enum WorkerPrompt
{
    Ocr = 0,
    Table = 1,
    Formula = 2,
    Chart = 3,
    Seal = 4,
    Spotting = 5,
}
