/*
 * Opens or reveals files and opens URIs, each returning a bool result.
 */
namespace Core.Platform;

public interface IFileLauncher
{
    Task<bool> OpenAsync(string file);
    Task<bool> RevealAsync(string file);
    Task<bool> OpenUriAsync(Uri uri);
}
