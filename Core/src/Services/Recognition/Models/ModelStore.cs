/*
 * Installs, imports and prunes model files listed in a recognition catalog, checking each file
 * against its SHA-256 digest and size before it reaches its final path. Downloads and imports both
 * write to a partial path first and feed the bytes through an incremental hash. Commit then checks
 * the digest and the length, and either moves the file into place or deletes it and throws.
 * Downloads resume an existing partial file with an HTTP Range request and rehash what is already
 * on disk, so the digest covers the whole file. Prune deletes digest-named entries that no catalog
 * file references.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Core.Services.Recognition.Catalog;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Services.Recognition.Models;

public sealed class ModelStore : IModelStore
{
    private readonly RecognitionCatalog catalog;
    private readonly ModelFiles files;
    private readonly HttpClient http;
    /// <summary>
    /// Buffer size in bytes, used for the file streams and for every copy loop.
    /// </summary>
    private const int BufferSize = 65536;

    public ModelStore(
        RecognitionCatalog catalog,
        ModelFiles files,
        HttpClient http)
    {
        this.catalog = catalog;
        this.files = files;
        this.http = http;
    }

    public async Task InstallAsync(
        RecognitionPreset preset,
        IProgress<ModelInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // a file listed more than once is downloaded once
        var needed = preset.Engine.Files
            .DistinctBy(file => (file.Sha256, file.Name))
            .Where(file => !files.IsInstalled(file))
            .ToList();
        // The total counts only missing files, so progress runs from zero to what remains; missing
        // files of 100 and 300 bytes give a total of 400.
        var total = needed.Sum(file => file.Size);
        long completed = 0;

        foreach (var file in needed)
        {
            // Captured per iteration so the callback adds the current file's bytes to earlier
            // files; with 100 done, 50 bytes into the second file reports 150 of 400.
            var before = completed;
            await DownloadAsync(file,
                    bytes => progress?.Report(new ModelInstallProgress(before + bytes, total)),
                    cancellationToken)
                .ConfigureAwait(false);
            // Adds the declared size rather than the bytes transferred, because a resumed file may
            // have needed fewer.
            completed += file.Size;
        }
    }

    /// <summary>
    /// Matches each entry's relative path, in the form pack/name, against the catalog. It gathers
    /// unknown or failing entries into one exception after all entries are processed, and returns
    /// the ids of touched packs that are now complete.
    /// </summary>
    public async Task<IReadOnlyList<string>> ImportAsync(
        string path,
        CancellationToken cancellationToken)
    {
        // Keys use ordinal comparison, so entry names must match exactly; two catalog files with
        // the same pack and name would make ToDictionary throw.
        var known = catalog.Packs.SelectMany(pack => pack.Files)
            .ToDictionary(file => $"{file.Pack}/{file.Name}", StringComparer.Ordinal);
        var rejected = new List<string>();
        // Packs that had at least one recognized entry; only these can appear in the result.
        var touched = new HashSet<string>(StringComparer.Ordinal);

        async Task Stage(string name, Func<Stream> open)
        {
            if (!known.TryGetValue(name, out var file))
            {
                rejected.Add(name);
                return;
            }

            touched.Add(file.Pack);
            // An installed file is skipped without opening its stream, but it still marks its pack
            // as touched.
            if (files.IsInstalled(file))
            {
                return;
            }

            var partial = PreparePartial(file);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = open())
            {
                // FileMode.Create truncates any old partial file, so imports never resume.
                await using var target = new FileStream(partial, FileMode.Create,
                    FileAccess.Write, FileShare.None, BufferSize, true);
                // At most file.Size bytes are copied, so an oversized entry is cut at that length
                // and verified on that prefix, while a short entry fails the length check.
                await AppendAsync(source, target, file, hash, _ => { }, cancellationToken)
                    .ConfigureAwait(false);
            }

            try
            {
                Commit(file, partial, hash);
            }
            catch (InvalidDataException)
            {
                // A verification failure rejects only this entry; Commit has already deleted the
                // partial file, and the import continues.
                rejected.Add(name);
            }
        }

        if (Directory.Exists(path))
        {
            foreach (var entry in Directory.EnumerateFiles(path, "*",
                         SearchOption.AllDirectories))
            {
                // Separators are turned into forward slashes so that paths match the pack/name
                // keys.
                await Stage(Path.GetRelativePath(path, entry).Replace('\\', '/'),
                    () => File.OpenRead(entry)).ConfigureAwait(false);
            }
        }
        else
        {
            await using var zip = await ZipFile.OpenReadAsync(path, cancellationToken)
                .ConfigureAwait(false);
            // Entries ending in a slash are directory markers and carry no data.
            foreach (var entry in zip.Entries.Where(entry => !entry.FullName.EndsWith('/')))
            {
                await Stage(entry.FullName, entry.Open).ConfigureAwait(false);
            }
        }

        // Thrown only after every entry is staged, so files that passed verification stay
        // installed even when others are rejected.
        if (rejected.Count > 0)
        {
            throw new InvalidDataException(
                "Rejected model archive entries (unknown or failed verification): " +
                string.Join(", ", rejected) + ".");
        }

        var installed = new List<string>();
        // A touched pack is listed only if every one of its files is now installed, including
        // files installed earlier.
        installed.AddRange(catalog.Packs.Where(pack =>
                touched.Contains(pack.Id) && pack.Files.All(files.IsInstalled))
            .Select(pack => pack.Id));

        return installed;
    }

    /// <summary>
    /// Removes pack directories under the root, and files in .partial, whose names are 64-character
    /// lowercase hex digests matching no catalog file. Other names are left alone. Deletion errors
    /// are swallowed so that one locked entry does not stop the rest.
    /// </summary>
    public void Prune()
    {
        var referenced = catalog.Packs.SelectMany(pack => pack.Files)
            .Select(file => file.Sha256).ToHashSet(StringComparer.Ordinal);
        // Missing folders yield no children instead of throwing.
        var partial = Path.Combine(files.Root, ".partial");
        var children = new List<(string Path, bool Directory)>();
        children.AddRange((Directory.Exists(files.Root)
                ? Directory.EnumerateDirectories(files.Root)
                : Array.Empty<string>())
            .Select(path => (Path: path, Directory: true)));
        children.AddRange((Directory.Exists(partial)
                ? Directory.EnumerateFiles(partial)
                : Array.Empty<string>())
            .Select(path => (Path: path, Directory: false)));
        foreach (var (child, isDirectory) in children)
        {
            // The .partial folder is enumerated as a directory too, but it fails the name test and
            // is never removed.
            var digest = Path.GetFileName(child);
            // pack directories are named by sha256
            if (digest.Length != 64
                || !digest.All(char.IsAsciiHexDigitLower)
                || referenced.Contains(digest))
            {
                continue;
            }

            try
            {
                if (isDirectory)
                {
                    Directory.Delete(child, true);
                }
                else
                {
                    File.Delete(child);
                }
            }
            catch (Exception exception) when (exception is IOException
                                                  or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Limits only the connect phase to 10 seconds; the client timeout is set separately in the
    /// registration below.
    /// </summary>
    public static SocketsHttpHandler CreateHandler() =>
        new()
        {
            AllowAutoRedirect = true,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(10)
        };

    /// <summary>
    /// Resumes from the existing partial length when the server honours a range request, then
    /// passes the hash of the whole file to Commit.
    /// </summary>
    private async Task DownloadAsync(
        PackFile file,
        Action<long> progress,
        CancellationToken cancellationToken)
    {
        var partialPath = PreparePartial(file);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        await using (var partial = new FileStream(partialPath, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None, BufferSize, useAsync: true))
        {
            // A partial file longer than the expected size cannot be a prefix of it, so it is
            // cleared and the download restarts.
            if (partial.Length > file.Size)
            {
                partial.SetLength(0);
            }

            // A partial file of exactly the expected size needs no request; it is only hashed and
            // verified.
            if (partial.Length < file.Size)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, file.Url);
                request.Headers.UserAgent.Add(
                    new ProductInfoHeaderValue(AppConstants.StorageFolderName, null));
                if (partial.Length > 0)
                {
                    // Requests bytes from the current length onward; with 4096 bytes on disk the
                    // header is bytes=4096-.
                    request.Headers.Range = new RangeHeaderValue(partial.Length, null);
                }

                using var response = await http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
                // The partial content is kept only for a 206 reply whose Content-Range starts at
                // our offset. Any other reply must have a success status, its body is taken as the
                // whole file, and the partial content is dropped.
                if (response.StatusCode != HttpStatusCode.PartialContent
                    || response.Content.Headers.ContentRange?.From != partial.Length)
                {
                    response.EnsureSuccessStatusCode();
                    partial.SetLength(0);
                }

                // Hashes the prefix kept after any reset, so the digest includes it before new
                // bytes arrive; this must run before AppendAsync.
                await HashExistingAsync(partial, hash, cancellationToken).ConfigureAwait(false);

                await using var body = await response.Content.ReadAsStreamAsync(cancellationToken)
                    .ConfigureAwait(false);
                await AppendAsync(body, partial, file, hash, progress, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await HashExistingAsync(partial, hash, cancellationToken).ConfigureAwait(false);
            }
        }

        // Runs after the stream is disposed, so the file can be measured and moved.
        Commit(file, partialPath, hash);
    }

    /// <summary>
    /// Ensures the directory exists and returns the path; the file itself is neither created nor
    /// cleared.
    /// </summary>
    private string PreparePartial(PackFile file)
    {
        var path = files.PartialPathOf(file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    private static async Task HashExistingAsync(
        FileStream partial,
        IncrementalHash hash,
        CancellationToken cancellationToken)
    {
        // Reads from the start and leaves the position at the end.
        partial.Position = 0;
        var buffer = new byte[BufferSize];
        int read;
        while ((read = await partial.ReadAsync(buffer, cancellationToken)
                   .ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
        }
    }

    private static async Task AppendAsync(
        Stream source,
        FileStream partial,
        PackFile file,
        IncrementalHash hash,
        Action<long> progress,
        CancellationToken cancellationToken)
    {
        // Writes always go at the current end, whatever position hashing left.
        partial.Position = partial.Length;
        var buffer = new byte[BufferSize];
        // Stops at the declared size, so surplus source bytes are not copied, or earlier when the
        // source ends; a short file is left for Commit to reject.
        while (partial.Length < file.Size)
        {
            // Caps each read at the bytes still missing; with 10,000 missing, only 10,000 of the
            // 65,536-byte buffer are requested.
            var wanted = (int)Math.Min(buffer.Length, file.Size - partial.Length);
            var read = await source.ReadAsync(buffer.AsMemory(0, wanted), cancellationToken)
                .ConfigureAwait(false);
            if (read <= 0)
            {
                break;
            }

            hash.AppendData(buffer, 0, read);
            await partial.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                .ConfigureAwait(false);
            // Reports the total length on disk, which includes any resumed prefix.
            progress(partial.Length);
        }
    }

    private void Commit(PackFile file, string partialPath, IncrementalHash hash)
    {
        // Finalizes the digest over every appended byte: the rehashed prefix and the new data.
        var actual = Convert.ToHexStringLower(hash.GetHashAndReset());
        // On any mismatch the partial file is deleted, so the next attempt starts from zero.
        if (actual != file.Sha256 ||
            new FileInfo(partialPath).Length != file.Size)
        {
            File.Delete(partialPath);
            throw new InvalidDataException(
                $"Model file '{file.Pack}/{file.Name}' failed verification: expected sha256 {file.Sha256} ({file.Size} bytes), got {actual}.");
        }

        var destination = files.PathOf(file);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Overwrites any file already at the destination.
        File.Move(partialPath, destination, true);
    }
}

public static class RecognitionHttpClientRegistration
{
    /// <summary>
    /// Registers a named client; callers must ask for it by the name recognition-models to get
    /// these settings.
    /// </summary>
    public static IServiceCollection AddRecognitionModelHttpClient(
        this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddHttpClient("recognition-models")
            // no overall timeout: a slow connection must not abort a large download midway
            .ConfigureHttpClient(client => client.Timeout = Timeout.InfiniteTimeSpan)
            .ConfigurePrimaryHttpMessageHandler(ModelStore.CreateHandler);
        return services;
    }
}
