/*
 * Declares the start-at-login contract, where both calls return a bool asynchronously, plus enums
 * for scan colour, paper and source, theme mode and TWAIN availability.
 */
using System.Threading.Tasks;

namespace Core.Platform;

public interface IStartAtLogin
{
    Task<bool> IsEnabledAsync();
    Task<bool> SetEnabledAsync(bool enabled);
}

public enum ScanColour
{
    Colour = 0,
    Grey = 1,
    BlackAndWhite = 2,
}

public enum ScanPaper
{
    A4 = 0,
    Letter = 1,
    Legal = 2,
    Auto = 3,
}

public enum ScanSource
{
    Flatbed = 0,
    Feeder = 1,
    Duplex = 2,
}

public enum ThemeMode
{
    /// <summary>
    /// System is 0, so an unset ThemeMode value reads as System.
    /// </summary>
    System = 0,
    Light = 1,
    Dark = 2,
}

public enum TwainUnavailable
{
    WorkerMissing = 0,
    WorkerFailed = 1,
}
