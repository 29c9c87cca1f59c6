namespace Core.Services.Notifications;

/// <summary>An inline action rendered at the bottom of a toast (Undo, Retry, View, etc.).</summary>
public sealed record ToastAction(string Label, Action Execute);
