using Avalonia.Threading;
using Core.Services.Recognition;
using Core.Services.Recognition.Catalog;
using Core.Services.Recognition.Models;
using ReactiveUI;

namespace Core.Queue;

/// <summary>
/// Gets a local recognition runtime ready before the queue runs: activate
/// what is installed, and download a model first — after explicit consent —
/// when the recommended one is not installed.
/// </summary>
public sealed class RecognitionStarter(
    RecognitionActivator activator,
    IModelStore models,
    bool unattended = false)
{
    /// <summary>Asked before a model is downloaded; the handler shows the size and answers yes or no. Never consulted when the recommended model is already installed, nor when running unattended.</summary>
    public Interaction<RecognitionPreset, bool> ConfirmModelDownload { get; } = new();

    /// <summary>
    /// Activates the installed model, asking for and installing the recommended
    /// one first when it is not installed. Unattended, the installed models are
    /// used as they are, and the start fails when none is installed.
    /// </summary>
    public async Task<RecognitionPipeline> StartAsync(
        Action<double> reportDownload, CancellationToken ct)
    {
        var plan = activator.Plan();
        var preset = plan.Recommended;

        // A download is considered only when the recommended preset is missing; unattended runs
        // download only when nothing at all is installed.
        if (preset is not null && !plan.Candidates.Contains(preset)
            && (!unattended || plan.Candidates.Count <= 0))
        {
            // Unattended runs cannot ask, so reaching here unattended means no model exists and
            // starting must fail.
            if (unattended
                || !await Dispatcher.UIThread.InvokeAsync(async () => await ConfirmModelDownload.Handle(preset)))
            {
                throw new ModelDownloadDeclinedException();
            }

            // Progress is the completed fraction from 0 to 1, e.g. 30 of 120 bytes reports 0.25;
            // an unknown or zero total reports 0 rather than dividing by zero.
            await models.InstallAsync(preset,
                new InlineProgress<ModelInstallProgress>(value => reportDownload.Invoke(
                    value.TotalBytes > 0 ? (double)value.CompletedBytes / value.TotalBytes : 0)),
                ct);
        }

        // Any result other than an active runtime means this machine cannot run recognition.
        var activation = await activator.ActivateAsync(ct);
        return activation is ActiveRecognition active
            ? active.Pipeline
            : throw new PlatformNotSupportedException();
    }

    /// <summary>
    /// Reports synchronously on the caller's thread, with no captured context posting.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
