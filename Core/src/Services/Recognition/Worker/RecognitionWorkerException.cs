/*
 * The constructor states the failure in its message and keeps it as Failure.
 */
namespace Core.Services.Recognition.Worker;

public sealed partial class RecognitionWorkerException
{
    public RecognitionWorkerException(RecognitionWorkerFailure failure)
        : base($"The recognition worker failed: {failure}.") => Failure = failure;
}
