namespace Core.Platform;

/// <summary>
/// A scanner-host backend's probe result: the scanners enumerated, plus — so the UI can say what's
/// going on rather than just showing nothing — whether the SANE process itself failed to start
/// (<see cref="SaneMissing"/>, distinguishing "SANE is broken on this machine" from "SANE works,
/// there's just nothing plugged in", which an empty <see cref="Scanners"/> alone can't) and
/// <see cref="TwainUnavailable"/>, Windows-only: why the TWAIN scanner can't be used right now.
/// </summary>
public sealed record ScannerList(
    IReadOnlyList<Scanner> Scanners,
    bool SaneMissing = false,
    TwainUnavailable? TwainUnavailable = null);
