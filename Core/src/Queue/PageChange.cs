using Core.Services.Export;

namespace Core.Queue;

/// <summary>A job together with its page order before a change.</summary>
public sealed record PageChange(Job Job, IReadOnlyList<OutputPage> Before);
