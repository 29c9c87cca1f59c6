/*
 * Names toast severity and urgency levels, each numbered explicitly from 0 upward.
 */
namespace Core.Services.Notifications;

public enum ToastSeverity
{
    Information = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
}

public enum ToastUrgency
{
    Default = 0,
    Polite = 1,
    Assertive = 2,
}
