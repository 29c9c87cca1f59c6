namespace Core.Views;

/// <summary>
/// One component the program ships, as the About dialog lists it.
/// </summary>
/// <param name="Name">The component's name.</param>
/// <param name="License">The licence, or licences, it is used under.</param>
public sealed record AttributionInfo(string Name, string License);
