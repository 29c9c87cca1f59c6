using Microsoft.ML.OnnxRuntime;

namespace Core.Services.Recognition.PpOcr;

/// <summary>One run of an ONNX session that stops when its token is cancelled.</summary>
internal static class OrtRun
{
    /// <summary>
    /// Runs the session on <paramref name="inputs"/> and returns every output. A cancelled token
    /// sets the run's terminate flag, which ONNX Runtime checks between kernels, so a long run
    /// stops where it stands and the call throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public static IDisposableReadOnlyCollection<DisposableNamedOnnxValue> Run(InferenceSession session,
        IReadOnlyCollection<NamedOnnxValue> inputs, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var options = new RunOptions();
        using var registration = cancellationToken.Register(() => options.Terminate = true);
        try
        {
            return session.Run(inputs, session.OutputNames, options);
        }
        catch (OnnxRuntimeException) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }
}

/// <summary>Opens ONNX sessions on model files.</summary>
internal static class OrtSessions
{
    /// <summary>
    /// A session over the model at <paramref name="path"/>. The options are copied into the
    /// session, so the caller may dispose them once this returns.
    /// </summary>
    public static InferenceSession Open(string path, SessionOptions options)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"The model file '{path}' is missing.", path);
        return new InferenceSession(path, options);
    }
}
