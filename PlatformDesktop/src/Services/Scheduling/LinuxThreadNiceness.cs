using System.Runtime.InteropServices;
using NLog;

namespace Platform.Desktop.Services.Scheduling;

/// <summary>
/// Lowers the calling thread's scheduling priority. .NET thread priorities do nothing on Linux, where
/// each thread has its own nice value: setpriority with the thread id sets that thread's.
/// </summary>
internal static partial class LinuxThreadNiceness
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private const int PriorityProcess = 0;
    /// <summary>The nice value background work runs at (0 is normal, 19 the lowest).</summary>
    private const int BackgroundNice = 10;

    public static void LowerCurrentThread()
    {
        if (setpriority(PriorityProcess, gettid(), BackgroundNice) != 0)
        {
            Log.Warn("Lowering the thread's priority failed (errno {0})", Marshal.GetLastPInvokeError());
        }
    }

    [LibraryImport("libc", SetLastError = true)]
    private static partial int setpriority(int which, int who, int prio);

    [LibraryImport("libc")]
    private static partial int gettid();
}
