namespace Core.Queue;

/// The download was declined (or not approved).
public sealed class ModelDownloadDeclinedException() : Exception("The recognition models were not downloaded.");
