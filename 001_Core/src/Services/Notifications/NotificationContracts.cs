namespace Core.Services.Notifications;

public interface IToastService
{
    ToastHandle Show(ToastRequest request);
    void Dismiss(ToastHandle handle);
    /// <summary>
    /// Clears the persistent toast, which a handle-based Dismiss would not reach otherwise.
    /// </summary>
    void DismissPersistent();
}

public enum ToastSeverity
{
    Information = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
}

/// <summary>
/// Maps to screen-reader announcement levels: Polite waits, Assertive interrupts.
/// </summary>
public enum ToastUrgency
{
    Default = 0,
    Polite = 1,
    Assertive = 2,
}
