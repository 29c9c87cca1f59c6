using System.Diagnostics;
using Core.Services;

namespace Platform.Desktop.Services.RuntimeEnvironment;

/// <summary>
/// The Linux process environment: reduced motion comes from the app's override or from the desktop's
/// "enable-animations" setting (read once, through gsettings); the AppImage path from <c>APPIMAGE</c>.
/// </summary>
internal sealed class LinuxRuntimeEnvironmentService : RuntimeEnvironmentServiceBase
{
    private readonly Lazy<bool> _desktopDisablesAnimations = new(ReadDesktopDisablesAnimations);

    public override bool IsReducedMotionRequested =>
        AppReducedMotionOverrideRequested(Environment.GetEnvironmentVariable) || _desktopDisablesAnimations.Value;

    private static bool ReadDesktopDisablesAnimations()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("gsettings", ["get", "org.gnome.desktop.interface", "enable-animations"])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process is null)
            {
                return false;
            }

            string output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(2000))
            {
                process.Kill();
                return false;
            }

            return process.ExitCode == 0 && output.Trim() == "false";
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // No gsettings (or no desktop settings at all): the desktop asks for nothing.
            return false;
        }
    }
}
