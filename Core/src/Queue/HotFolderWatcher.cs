using System.Data.Common;
using Core.Data;
using Microsoft.Data.Sqlite;
using ReactiveUI.Primitives.Signals;
using Core.Services.Recognition;
using NLog;
using ReactiveUI.Primitives;

namespace Core.Queue;

/// <summary>
/// Watches the registered Hot folders and queues the new documents in them. A <see cref="FileSystemWatcher" />
/// per enabled Hot folder signals changes, and the folders are rescanned at least every <b>Rescan</b> as well.
/// A supported file is queued once it has <b>settled</b> - kept the same size and timestamp for <b>Settle</b>,
/// and opens exclusively - so a file that is still being written is not picked up.
/// <para>
/// While the queue pauses the Hot folders (see <see cref="HotFolderPause" />), nothing is watched and nothing
/// is queued.
/// </para>
/// </summary>
public sealed class HotFolderWatcher : IDisposable
{
    /// <summary>
    /// Settle is both the loop's interval and how long a file must stay unchanged. A file is
    /// therefore queued at the second or a later look after its last change.
    /// </summary>
    static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);
    static readonly TimeSpan Rescan = TimeSpan.FromSeconds(60);
    static readonly NLog.ILogger Log = LogManager.GetCurrentClassLogger();

    readonly TimeProvider _clock;
    readonly SqliteConnectionFactory _connections;
    readonly ProcessingQueue _queue;
    readonly CancellationTokenSource _stopping = new();
    readonly Dictionary<long, FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Keyed by full path, this holds the size and timestamp a file had when it was first seen
    /// unchanged, and when that was. It is replaced at every look that reads the folders.
    /// </summary>
    Dictionary<string, (long Length, DateTime LastWriteUtc, DateTimeOffset Seen)> _settling = [];
    IReadOnlyDictionary<long, HotFolderProblem> _problemsSeen = new Dictionary<long, HotFolderProblem>();
    /// <summary>
    /// MinValue makes the first look a rescan.
    /// </summary>
    DateTimeOffset _rescanned = DateTimeOffset.MinValue;
    readonly BehaviorSignal<IReadOnlyDictionary<long, HotFolderProblem>> _problems = new(new Dictionary<long, HotFolderProblem>());
    /// <summary>
    /// This starts at 1, so the first look reads the folders. Watcher events set it from other
    /// threads, which is why it is only touched through Interlocked.
    /// </summary>
    int _changed = 1;
    Task? _loop;
    const string FolderColumns = """
                                 "Id", "Path", "Enabled", "OutputPlacement", "OutputFolder", "OutputNamePattern", "AfterSuccess", "BlankSeparators"
                                 """;

    public HotFolderWatcher(SqliteConnectionFactory connections, ProcessingQueue queue,
                            TimeProvider? clock = null)
    {
        _connections = connections;
        _queue = queue;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The Hot folders that are missing or cannot be read, keyed by the folder's id.</summary>
    public IObservable<IReadOnlyDictionary<long, HotFolderProblem>> Problems => _problems;

    /// <summary>
    /// Whether, and why, the Hot folders are paused, as of the last look at them; published only when it
    /// changes.
    /// </summary>
    public IObservable<HotFolderPause> Pause => _pause.DistinctUntilChanged();
    /// <summary>
    /// The initial None is what Pause publishes until the first look.
    /// </summary>
    readonly BehaviorSignal<HotFolderPause> _pause = new(HotFolderPause.None);

    /// <summary>
    /// Starts the loop that looks at the folders every <see cref="Settle" /> interval. Calling it again once
    /// the loop runs does nothing.
    /// </summary>
    public void Start()
    {
        _loop ??= Task.Run(RunAsync);
    }

    /// <summary>The registered Hot folders, ordered by id.</summary>
    public async Task<IReadOnlyList<HotFolder>> GetFoldersAsync(CancellationToken ct = default)
    {
        await using SqliteConnection connection = await _connections.OpenAsync(ct).ConfigureAwait(false);
        await using SqliteCommand command = new SqliteSearchSession(connection).Command($"""
                                                                                         SELECT {FolderColumns} FROM "HotFolders" ORDER BY "Id";
                                                                                         """);
        return await ReadFoldersAsync(command, ct).ConfigureAwait(false);
    }

    /// <summary>Whether the Hot folders are not paused and at least one of them is enabled.</summary>
    public async Task<bool> WatchesAnyAsync(CancellationToken ct = default)
    {
        // The pause is checked first, so the folders are not read while paused.
        return await _queue.HotFolderPauseAsync(ct).ConfigureAwait(false) == HotFolderPause.None && (await GetFoldersAsync(ct).ConfigureAwait(false)).Any(folder => folder.Enabled);
    }

    /// <summary>
    /// Registers a folder with the global output. A folder that is already registered is enabled again.
    /// </summary>
    public Task<HotFolder> AddAsync(
        string path,
        CancellationToken ct = default)
    {
        return AddAsync(path, HotFolderOutput.Global, ct);
    }

    /// <summary>Registers a folder, by its full path, with the given <i>output</i>. A folder that is already registered is enabled again and takes the new output.</summary>
    public async Task<HotFolder> AddAsync(
        string path,
        HotFolderOutput output,
        CancellationToken ct = default)
    {
        await using SqliteConnection connection = await _connections.OpenAsync(ct).ConfigureAwait(false);
        await using (SqliteCommand command = WithOutput(new SqliteSearchSession(connection).Command($"""
                                                                                          INSERT INTO "HotFolders"("Path", "OutputPlacement", "OutputFolder", "OutputNamePattern", "AfterSuccess", "BlankSeparators")
                                                                                          VALUES ($path, $placement, $folder, $pattern, $afterSuccess, $blankSeparators)
                                                                                          ON CONFLICT ("Path") DO UPDATE SET "Enabled" = 1, "OutputPlacement" = $placement, "OutputFolder" = $folder,
                                                                                              "OutputNamePattern" = $pattern, "AfterSuccess" = $afterSuccess, "BlankSeparators" = $blankSeparators
                                                                                          RETURNING {FolderColumns};
                                                                                          """), output)
                                         .WithParameter("$path", Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))))
        {
            HotFolder folder = (await ReadFoldersAsync(command, ct).ConfigureAwait(false))[0];
            // This makes the next look read the folders, so a new or re-enabled folder is watched
            // without waiting for a rescan.
            Interlocked.Exchange(ref _changed, 1);
            return folder;
        }
    }

    /// <summary>
    /// Changes where and how a folder's documents are output.
    /// </summary>
    public async Task SetOutputAsync(
        long id, HotFolderOutput output, CancellationToken ct = default)
    {
        await using SqliteConnection connection = await _connections.OpenAsync(ct).ConfigureAwait(false);
        await using SqliteCommand command =
            WithOutput(new SqliteSearchSession(connection).Command("""
                                                        UPDATE "HotFolders" SET "OutputPlacement" = $placement, "OutputFolder" = $folder, "OutputNamePattern" = $pattern,
                                                            "AfterSuccess" = $afterSuccess, "BlankSeparators" = $blankSeparators
                                                        WHERE "Id" = $id;
                                                        """), output)
                .WithParameter("$id", id);
        // _changed is not set here: the output does not affect what is watched or queued.
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Switches a folder on or off.</summary>
    public async Task SetEnabledAsync(
        long id,
        bool enabled,
        CancellationToken ct = default)
    {
        await ExecuteAsync("UPDATE \"HotFolders\" SET \"Enabled\" = $enabled WHERE \"Id\" = $id;", ct,
                           ("$id", id), ("$enabled", enabled)).ConfigureAwait(false);
        Interlocked.Exchange(ref _changed, 1);
    }

    /// <summary>Takes a folder off the list - the files in it are not touched.</summary>
    public async Task RemoveAsync(
        long id,
        CancellationToken ct = default)
    {
        await ExecuteAsync("DELETE FROM \"HotFolders\" WHERE \"Id\" = $id;", ct,
                           ("$id", id)).ConfigureAwait(false);
        Interlocked.Exchange(ref _changed, 1);
    }

    /// <summary>The number of supported documents directly in a directory.</summary>
    public static int CountDocuments(string path)
    {
        return Directory.EnumerateFiles(path).Count(DocumentPages.IsSupported);
    }

    /// <summary>Stops the loop and, if it has stopped within five seconds, disposes the watchers.</summary>
    public void Dispose()
    {
        _stopping.Cancel();
        bool stopped = true;
        try
        {
            // Wait with a timeout returns false if the loop still runs after five seconds. It
            // throws AggregateException if the task faulted, and in that case the loop has ended.
            stopped = _loop?.Wait(TimeSpan.FromSeconds(5), CancellationToken.None) ?? true;
        }
        catch (AggregateException exception)
        {
            Log.Warn(exception, "The Hot folder watcher stopped with an error");
        }

        // _stopping is not disposed either, because the running loop still holds its token.
        if (!stopped)
            return; // The loop is still running and may still use the watchers.
        foreach (FileSystemWatcher watcher in _watchers.Values)
            watcher.Dispose();
        _stopping.Dispose();
    }

    /// <summary>Looks at the folders, then waits <see cref="Settle" />, until the watcher is stopped.</summary>
    async Task RunAsync()
    {
        CancellationToken ct = _stopping.Token;
        while (true)
        {
            try
            {
                await LookAsync(ct).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                Log.Error(exception, "Looking at the Hot folders failed");
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                await Task.Delay(Settle, _clock, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Looks at the folders once, if a watcher signalled a change, a rescan is due (at most one every
    /// <see cref="Rescan" />) or documents are settling: queues the documents that have settled, and
    /// publishes the folders that cannot be read. <i>_changed</i> is reset before the folders are read, so a
    /// change a watcher signals while this looks at them causes another look rather than being lost.
    /// </summary>
    async Task LookAsync(CancellationToken ct)
    {
        HotFolderPause pause = await _queue.HotFolderPauseAsync(ct).ConfigureAwait(false);
        _pause.OnNext(pause);
        if (pause != HotFolderPause.None)
        {
            // While paused nothing is watched and nothing is settling; the next look after the pause starts afresh.
            Watch([]);
            _settling = [];
            // This forces a full read at the first look after the pause. Without it the look would
            // be skipped until a rescan was due, because nothing is settling and no watcher
            // exists.
            Interlocked.Exchange(ref _changed, 1);
            return;
        }

        DateTimeOffset now = _clock.GetUtcNow();
        bool rescan = now - _rescanned >= Rescan;
        // The exchange resets the flag even when nothing else is due, so a change signalled from
        // here on sets it to 1 again and is seen at the next look.
        if (Interlocked.Exchange(ref _changed, 0) == 0 && !rescan && _settling.Count == 0)
            return;
        if (rescan)
            _rescanned = now;

        IReadOnlyList<HotFolder> folders = (await GetFoldersAsync(ct).ConfigureAwait(false)).Where(folder => folder.Enabled).ToList();
        Dictionary<string, (long Length, DateTime LastWriteUtc, DateTimeOffset Seen)> settling = [];
        Dictionary<long, HotFolderProblem> problems = [];
        List<HotFolderFile> arrived = [];
        foreach (HotFolder folder in folders)
        {
            // Files already recorded for this folder under the same name, size and timestamp are
            // skipped. A file that is replaced under the same name with a different size or
            // timestamp is picked up again.
            HashSet<(string Name, long Length, DateTime LastWriteUtc)> known = await KnownAsync(folder.Id, ct).ConfigureAwait(false);
            try
            {
                foreach (FileInfo file in new DirectoryInfo(folder.Path).EnumerateFiles())
                {
                    var identity = (file.Name, file.Length, file.LastWriteTimeUtc);
                    if (!DocumentPages.IsSupported(file.Name) || known.Contains(identity))
                        continue;
                    // A document is queued only once it has kept its size and timestamp for Settle, so one that is still being written is not read.
                    if (_settling.TryGetValue(file.FullName, out var earlier) && earlier.Length == file.Length &&
                        earlier.LastWriteUtc == file.LastWriteTimeUtc)
                    {
                        // Both conditions must hold at the same look. Take a file first seen at
                        // 10:00:00 with the same size and timestamp at 10:00:02: it is queued then
                        // only if no other process still has it open. Otherwise it keeps its first
                        // Seen and is tried again at the next look.
                        if (now - earlier.Seen >= Settle && OpensExclusively(file.FullName))
                            arrived.Add(new HotFolderFile(folder.Id, file.FullName, file.Length, file.LastWriteTimeUtc));
                        else
                            settling[file.FullName] = earlier;
                    }
                    else
                        settling[file.FullName] = (file.Length, file.LastWriteTimeUtc, now);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An IOException that is not DirectoryNotFoundException can still mean the folder
                // is gone, for example when it vanished mid-enumeration. Directory.Exists
                // separates a missing folder from one that cannot be read.
                problems[folder.Id] = exception is DirectoryNotFoundException || !Directory.Exists(folder.Path)
                    ? HotFolderProblem.Missing
                    : HotFolderProblem.Unreadable;
                // Logged only when the folder was not a problem at the previous look.
                if (!_problemsSeen.ContainsKey(folder.Id))
                    Log.Info(exception, "Cannot read the Hot folder {Path}", folder.Path);
            }
        }

        // The map is rebuilt from the files seen at this look. A file that vanished, was queued or
        // is now known drops out, and so does every file of a folder that could not be read.
        _settling = settling;
        // Folders with a problem lose their watcher. Once a folder reads again, Watch creates a
        // new one and sets _changed, so the next look reads it straight away.
        Watch(folders.Where(folder => !problems.ContainsKey(folder.Id)).ToList());
        // The problems are published only when the set of folders or the kind of problem changes,
        // so subscribers are not told the same thing again at every look.
        if (problems.Count != _problemsSeen.Count ||
            problems.Any(problem => !_problemsSeen.TryGetValue(problem.Key, out HotFolderProblem previous) || previous != problem.Value))
        {
            _problemsSeen = problems;
            _problems.OnNext(problems);
        }

        if (arrived.Count != 0)
            await _queue.EnqueueAsync(arrived, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps a watcher on each of the folders and none on any other.
    /// </summary>
    void Watch(List<HotFolder> folders)
    {
        // The keys are copied with ToList before the loop, because removing from a dictionary
        // while enumerating its keys throws.
        foreach (long id in _watchers.Keys.Where(id => folders.All(folder => folder.Id != id)).ToList())
        {
            _watchers.Remove(id, out FileSystemWatcher? watcher);
            watcher!.Dispose();
        }

        foreach (HotFolder folder in folders.Where(folder => !_watchers.ContainsKey(folder.Id)))
        {
            try
            {
                FileSystemWatcher watcher = new(folder.Path)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                watcher.Created += OnChanged;
                watcher.Changed += OnChanged;
                watcher.Renamed += OnChanged;
                watcher.Error += (_, _) =>
                {
                    // After a watcher error, such as a buffer overflow, events may have been lost,
                    // so the folder is read again.
                    Interlocked.Exchange(ref _changed, 1);
                };
                watcher.EnableRaisingEvents = true;
                _watchers[folder.Id] = watcher;
                // A new watcher can only report changes made after it was created, so the folder
                // is read again at the next look to catch anything missed before.
                Interlocked.Exchange(ref _changed, 1);
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
            {
                // The folder cannot be watched - the rescan still finds the documents in it.
                Log.Info(exception, "Cannot watch the Hot folder {Path}", folder.Path);
            }
        }
    }

    /// <summary>Marks the folders as changed, so that the next look reads them.</summary>
    void OnChanged(object sender, FileSystemEventArgs e)
    {
        Interlocked.Exchange(ref _changed, 1);
    }

    /// <summary>Whether the file can be opened with no sharing, which fails while another process still has it open.</summary>
    static bool OpensExclusively(string path)
    {
        try
        {
            using FileStream _ = new(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    async Task<HashSet<(string Name, long Length, DateTime LastWriteUtc)>> KnownAsync(long id, CancellationToken ct)
    {
        HashSet<(string Name, long Length, DateTime LastWriteUtc)> known = [];
        await using SqliteConnection connection = await _connections.OpenAsync(ct).ConfigureAwait(false);
        await using SqliteCommand command = new SqliteSearchSession(connection)
                                            .Command("SELECT \"FileName\", \"Length\", \"LastWriteUtc\" FROM \"HotFolderFiles\" WHERE \"HotFolderId\" = $id;")
                                            .WithParameter("$id", id);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            known.Add((reader.GetString(0), reader.GetInt64(1),
                       DateTime.SpecifyKind(reader.GetDateTime(2), DateTimeKind.Utc)));
        return known;
    }

    async Task ExecuteAsync(string sql, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        await using SqliteConnection connection = await _connections.OpenAsync(ct).ConfigureAwait(false);
        await using SqliteCommand command = new SqliteSearchSession(connection).Command(sql);
        foreach ((string name, object value) in parameters)
            command.WithParameter(name, value);
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    static async Task<IReadOnlyList<HotFolder>> ReadFoldersAsync(SqliteCommand command, CancellationToken ct)
    {
        List<HotFolder> folders = [];
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            folders.Add(new HotFolder(reader.GetInt64(0), reader.GetString(1), reader.GetBoolean(2),
                                      HotFolderOutput.Read(reader, 3)));
        return folders;
    }

    /// <summary>Sets a Hot folder's output as parameters on a command.</summary>
    static SqliteCommand WithOutput(SqliteCommand command, HotFolderOutput output)
    {
        return command
               .WithParameter("$placement", output.Placement.ToString())
               .WithParameter("$folder", (object?)output.Folder ?? DBNull.Value)
               .WithParameter("$pattern", (object?)output.NamePattern ?? DBNull.Value)
               .WithParameter("$afterSuccess", output.AfterSuccess.ToString())
               .WithParameter("$blankSeparators", output.BlankSeparators);
    }
}
