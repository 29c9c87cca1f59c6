/*
 * Starts the worker executable with redirected standard streams and wraps the process for the
 * client. The factory adds each argument through ArgumentList, decodes output and error as UTF-8,
 * and throws when Process.Start returns null. The wrapper exposes the raw input stream and the
 * output reader. It drains standard error into debug logs in the background, and its Kill and
 * Dispose both kill the process tree.
 */
using System.Text;
using NLog;

namespace Core.Services.Recognition.Worker;

internal sealed class NativeRecognitionWorkerProcessFactory(
    string executablePath, IReadOnlyList<string> arguments) : IRecognitionWorkerProcessFactory
{
    public IRecognitionWorkerProcess Start()
    {
        System.Diagnostics.ProcessStartInfo startInfo = new(executablePath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };
        foreach (string argument in arguments)
            startInfo.ArgumentList.Add(argument);
        return new NativeRecognitionWorkerProcess(System.Diagnostics.Process.Start(startInfo)
            ?? throw new InvalidOperationException("The recognition worker did not start."));
    }
}

internal sealed class NativeRecognitionWorkerProcess : IRecognitionWorkerProcess
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private readonly System.Diagnostics.Process process;

    public NativeRecognitionWorkerProcess(System.Diagnostics.Process process)
    {
        this.process = process;
        // Not awaited; reading standard error continuously keeps the worker from blocking on a
        // full error pipe.
        _ = DrainAsync(process.StandardError);
    }

    /// <summary>
    /// The base stream lets the client write UTF-8 bytes directly, bypassing the StreamWriter.
    /// </summary>
    public Stream Input => process.StandardInput.BaseStream;

    public TextReader Output => process.StandardOutput;

    public bool WaitForExit(TimeSpan timeout) => process.WaitForExit(timeout);

    public void Kill()
    {
        try
        {
            // Kills the worker and its descendants; an InvalidOperationException is ignored, so
            // Kill is quiet when there is no process to kill.
            process.Kill(true);
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void Dispose()
    {
        // Dispose always kills the tree, even after a clean shutdown.
        Kill();
        process.Dispose();
    }

    private static async Task DrainAsync(StreamReader standardError)
    {
        try
        {
            while (await standardError.ReadLineAsync().ConfigureAwait(false) is { } line)
                Log.Debug("Recognition worker: {Event}", line);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
    }
}
