namespace Core.Services.Notifications;

/// <summary>Displays transient notifications without exposing the concrete presentation component.</summary>
public interface IToastService
{
    /// <summary>Shows a toast and returns a handle that may dismiss that exact notification.</summary>
    ToastHandle Show(ToastRequest request);

    /// <summary>Dismisses a toast. An unknown or already closed handle is intentionally ignored.</summary>
    void Dismiss(ToastHandle handle);

    /// <summary>Dismisses visible and queued persistent toasts, leaving timed notifications untouched.</summary>
    void DismissPersistent();
}

/// <summary>Opaque identity of a displayed or requested toast.</summary>
public readonly record struct ToastHandle(Guid Value)
{
    /// <summary>
    /// A fresh Guid per call keeps handles distinct even across pending and shown toasts.
    /// </summary>
    public static ToastHandle New() => new(Guid.NewGuid());
}
