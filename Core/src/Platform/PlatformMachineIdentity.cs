namespace Core.Platform;

/// <summary>
/// Per-machine identity for diagnostics reporting: <see cref="StableId"/> is a stable
/// per-machine identifier, <see cref="DisplayName"/> is a human-readable machine label, and
/// <see cref="Platform"/> is the OS name.
/// </summary>
public sealed record PlatformMachineIdentity(string StableId, string DisplayName, string Platform);
