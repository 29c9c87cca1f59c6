namespace Core.Platform;

public interface IScanner
{
    /// <summary>
    /// List available scanners.
    /// </summary>
    Task<ScannerList> ListAsync(CancellationToken ct);

    /// <summary>
    /// Run the scan and stream pages as they become available.
    /// </summary>
    IAsyncEnumerable<ScanPage> ScanAsync(Scanner scanner, ScanSettings settings, CancellationToken ct);
}
