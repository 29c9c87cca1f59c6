using Microsoft.Data.Sqlite;

using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace Core.Data;

public sealed class SqliteConnectionFactory(
    string path,
    bool pooling = true,
    StringComparison pathComparison = StringComparison.Ordinal)
{
    /// <summary>
    /// Registered on each connection; SQL calls CONTAINS_IGNORE_CASE(text, part) for an ordinal,
    /// case-insensitive substring test.
    /// </summary>
    public const string ContainsIgnoreCase = "CONTAINS_IGNORE_CASE";

    public static string DefaultPath => Path.Combine(AppConstants.AppDataDirectory, "app.db");

    public string DatabasePath { get; } = path;
    public string ConnectionString { get; } = SqliteConnectionPolicy.CreateConnectionString(path, pooling);
    public StringComparison PathComparison { get; } = pathComparison;

    private SqliteConnection Create()
    {
        var connection = new SqliteConnection(ConnectionString);
        // Comparisons using COLLATE PATH follow PathComparison: Ordinal orders "B" before "a",
        // while OrdinalIgnoreCase treats "a" and "A" as equal.
        connection.CreateCollation("PATH", (x, y) => string.Compare(x, y, PathComparison));
        connection.CreateFunction(
            ContainsIgnoreCase,
            (string text, string part) => text.Contains(part, StringComparison.OrdinalIgnoreCase),
            isDeterministic: true);
        return connection;
    }

    public SqliteConnection Open()
    {
        SqliteConnection connection = Create();
        try
        {
            connection.Open();
            SqliteConnectionPolicy.ApplyPragmas(connection);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    public async Task<SqliteConnection> OpenAsync(CancellationToken ct = default)
    {
        SqliteConnection connection = Create();
        try
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
            await SqliteConnectionPolicy.ApplyPragmasAsync(connection, ct).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}

internal static class SqliteConnectionPolicy
{
    public const int BusyTimeoutMilliseconds = 5000;

    // Microsoft.Data.Sqlite exposes whole-second busy timeouts.
    public const int BusyTimeoutSeconds = 5;

    /// <summary>
    /// busy_timeout is in milliseconds, so 5000 matches the 5-second timeout in the connection
    /// string.
    /// </summary>
    public static string PragmaSql { get; } =
        "PRAGMA foreign_keys = ON;\n" +
        $"PRAGMA busy_timeout = {BusyTimeoutMilliseconds};\n" +
        // Keep synchronous FULL explicit for durability.
        "PRAGMA synchronous = FULL;";

    public static string CreateConnectionString(string path, bool pooling) =>
        new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = pooling,
            ForeignKeys = true,
            DefaultTimeout = BusyTimeoutSeconds
        }.ToString();

    public static void ApplyPragmas(DbConnection connection)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = PragmaSql;
        command.ExecuteNonQuery();
    }

    public static async Task ApplyPragmasAsync(DbConnection connection, CancellationToken ct = default)
    {
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = PragmaSql;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}

/// <summary>
/// Microsoft.Data.Sqlite refuses to run a command on a connection with an open transaction unless
/// the command's Transaction is set, so Command() assigns it every time; a null transaction leaves
/// commands in autocommit.
/// </summary>
internal readonly record struct SqliteSearchSession(
    SqliteConnection Connection,
    SqliteTransaction? Transaction = null)
{
    public SqliteCommand Command()
    {
        SqliteCommand command = Connection.CreateCommand();
        command.Transaction = Transaction;
        return command;
    }

    public SqliteCommand Command(string sql)
    {
        SqliteCommand command = Command();
        command.CommandText = sql;
        return command;
    }
}

internal static class SqliteCommandExtensions
{
    /// <summary>
    /// Returns the same command so calls chain, e.g. session.Command(sql).WithParameter("$id", id).
    /// </summary>
    public static SqliteCommand WithParameter(this SqliteCommand command, string name, object value)
    {
        command.Parameters.AddWithValue(name, value);
        return command;
    }
}

internal static class TranscriptionDatabase
{
    public static int Initialize(string path, StringComparison pathComparison = StringComparison.Ordinal)
    {
        // GetDirectoryName yields null for a root path; otherwise the parent folder is created so
        // SQLite can create the file.
        var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
        if (directory is not null)
            Directory.CreateDirectory(directory);

        // With pooling off, disposing closes the database instead of returning the connection to a
        // pool.
        using var connection = new SqliteConnectionFactory(path, pooling: false, pathComparison).Open();
        int appliedPatchCount = TranscriptionSchemaUpgrader.Apply(connection);
        EnableWriteAheadLogging(connection);
        return appliedPatchCount;
    }

    private static void EnableWriteAheadLogging(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode = WAL;";
        string? mode = command.ExecuteScalar() as string;
        if (!string.Equals(mode, "wal", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"SQLite did not enter WAL mode; effective mode is '{mode ?? "(null)"}'.");
    }
}
