using Core.Services.Notifications;

namespace Core.Tests;

/// <summary>A toast service that keeps what it is asked to show, for the tests to read.</summary>
internal sealed class RecordingToasts : IToastService
{
    public List<ToastRequest> Shown { get; } = [];

    public IEnumerable<ToastRequest> Errors => Shown.Where(toast => toast.Severity == ToastSeverity.Error);

    public ToastHandle Show(ToastRequest request)
    {
        Shown.Add(request);
        return ToastHandle.New();
    }

    public void Dismiss(ToastHandle handle)
    {
    }

    public void DismissPersistent()
    {
    }
}
