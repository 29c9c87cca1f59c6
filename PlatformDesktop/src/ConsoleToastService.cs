using Core.Services.Notifications;

namespace Platform.Desktop;

/// <summary>
/// Minimal toast host that writes each notification to stderr.
/// </summary>
internal sealed class ConsoleToastService : IToastService
{
    /// <summary>
    /// Writes the title and message to stderr and hands back a fresh handle, which nothing ever
    /// looks up later.
    /// </summary>
    public ToastHandle Show(ToastRequest request)
    {
        Console.Error.WriteLine($"{request.Title}: {request.Message}");
        return ToastHandle.New();
    }

    /// <summary>
    /// Console output can't be taken back, so dismissing is a no-op.
    /// </summary>
    public void Dismiss(ToastHandle handle) { }

    public void DismissPersistent() { }
}
