namespace Platform.Desktop;

/// <summary>Result of terminating a started updater process.</summary>
internal readonly record struct AppImageUpdateProcessResult(int ExitCode, bool Canceled);
