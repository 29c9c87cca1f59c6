/*
 * Brings an open transcription SQLite database up to the embedded schema scripts in three steps. A
 * journal table with the right columns under another name ending in SchemaVersions is first
 * renamed to the canonical journal name. The database is then refused if its journal lists scripts
 * that are not a leading run of the embedded scripts. Last, DbUp runs the pending scripts on the
 * caller's connection inside a transaction and logs through NLog. Both checks and DbUp compare
 * names in ordinal order, so the journal and ScriptNames line up as ordered lists.
 */
using System.Data.Common;
using System.Reflection;
using DbUp;
using DbUp.Engine;
using DbUp.Engine.Output;
using DbUp.Sqlite.Helpers;
using Microsoft.Data.Sqlite;
using NLog;

namespace Core.Data;

/// <summary>
/// Applies the transcription database schema migrations with DbUp.
/// </summary>
internal static class TranscriptionSchemaUpgrader
{
    /// <summary>
    /// The only journal name DbUp writes to, and the name JournalExists looks for by exact match.
    /// </summary>
    public const string JournalTable = "__SchemaVersions";

    /// <summary>
    /// IsScript needs this prefix and a ".sql" suffix, so "Core.Data.Scripts.001.sql" counts as a
    /// script and "Core.Data.Other.sql" does not.
    /// </summary>
    private const string ScriptResourcePrefix = "Core.Data.Scripts.";

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private static readonly Assembly ScriptAssembly = typeof(TranscriptionSchemaUpgrader).Assembly;

    /// <summary>
    /// The embedded schema scripts, in ordinal name order.
    /// </summary>
    public static IReadOnlyList<string> ScriptNames { get; } =
        ScriptAssembly
            .GetManifestResourceNames()
            .Where(IsScript)
            .Order(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Applies every pending schema script to an open database connection.
    /// </summary>
    /// <param name="connection">An open connection to the transcription database.</param>
    /// <returns>The number of scripts that ran.</returns>
    public static int Apply(SqliteConnection connection)
    {
        // The rename must run before the check, or a journal under another name would go unseen
        // and DbUp would start a new journal and run every script again.
        NormalizeJournalName(connection);
        RejectUnsupportedSchema(connection);

        // Lets DbUp work on the caller's already open connection, and it is disposed when Apply
        // returns.
        using var pipe = new SharedConnection(connection);
        // The ordinal comparer matches the order of ScriptNames, disabled variables leave "$" text
        // in scripts as written, and the transaction makes a failed run leave no script
        // half-recorded.
        var result = DeployChanges.To
            .SqliteDatabase(pipe)
            .WithScriptsEmbeddedInAssembly(ScriptAssembly, IsScript)
            .JournalToSqliteTable(JournalTable)
            .WithScriptNameComparer(StringComparer.Ordinal)
            .WithVariablesDisabled()
            .WithTransaction()
            .LogTo(new NLogUpgradeLog())
            .Build()
            .PerformUpgrade();

        // The message names the failing script, or "(unknown)" when DbUp reports none, and DbUp's
        // error is kept as the inner exception.
        if (!result.Successful)
        {
            throw new InvalidOperationException(
                $"Applying the database schema failed at '{result.ErrorScript?.Name ?? "(unknown)"}'.",
                result.Error);
        }

        // Counts only the scripts run now, so an up-to-date database returns 0.
        return result.Scripts.Count();
    }

    private static bool IsScript(string resourceName) =>
        resourceName.StartsWith(ScriptResourcePrefix, StringComparison.Ordinal) &&
        resourceName.EndsWith(".sql", StringComparison.Ordinal);

    /// <summary>
    /// Renames a single existing journal table whose name ends in "SchemaVersions"
    /// to <see cref="JournalTable"/>, provided its recorded scripts are a prefix of
    /// the embedded scripts.
    /// </summary>
    private static void NormalizeJournalName(SqliteConnection connection)
    {
        if (JournalExists(connection))
        {
            return;
        }

        // Ties the scan, the journal read and the rename together, so a throw before Commit rolls
        // back on dispose.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // GLOB is case-sensitive, and the three columns must appear in exactly this order, so a
        // table named SchemaVersions with those columns qualifies.
        command.CommandText = """
            SELECT journal.name
            FROM sqlite_master AS journal
            WHERE journal.type = 'table' AND journal.name GLOB '*SchemaVersions'
              AND (SELECT group_concat(name, ',') FROM pragma_table_info(journal.name))
                  = 'SchemaVersionID,ScriptName,Applied';
            """;

        var candidates = new List<string>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                candidates.Add(reader.GetString(0));
            }
        }

        if (candidates.Count == 0)
        {
            return;
        }

        // With two or more matching tables there is no way to tell which one holds the real
        // history.
        if (candidates.Count != 1)
        {
            throw new InvalidOperationException(
                "The database schema journal is ambiguous.");
        }

        // With embedded 001, 002 and 003, a journal of 001 and 002 passes, but 002 alone, 001 to
        // 004, or an empty journal throws.
        var scriptNames = ReadJournal(connection, candidates[0], transaction);
        if (scriptNames.Count == 0 ||
            scriptNames.Count > ScriptNames.Count ||
            !scriptNames.SequenceEqual(ScriptNames.Take(scriptNames.Count)))
        {
            throw new InvalidOperationException(
                "The database schema version is not supported by this build.");
        }

        // Doubling any double quote keeps the name a single quoted SQLite identifier.
        var tableName = candidates[0].Replace("\"", "\"\"", StringComparison.Ordinal);
        command.CommandText = $"ALTER TABLE \"{tableName}\" RENAME TO \"{JournalTable}\";";
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    private static void RejectUnsupportedSchema(SqliteConnection connection)
    {
        if (!JournalExists(connection))
        {
            return;
        }

        var scriptNames = ReadJournal(connection, JournalTable);
        // An empty journal passes here, unlike in NormalizeJournalName, and DbUp then runs every
        // script.
        if (scriptNames.Count <= ScriptNames.Count &&
            scriptNames.SequenceEqual(ScriptNames.Take(scriptNames.Count)))
        {
            return;
        }

        throw new InvalidOperationException(
            "The database schema version is not supported by this build.");
    }

    private static bool JournalExists(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name LIMIT 1;";
        command.Parameters.AddWithValue("$name", JournalTable);
        return command.ExecuteScalar() is not null;
    }

    private static List<string> ReadJournal(
        SqliteConnection connection,
        string tableName,
        SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        var quotedName = tableName.Replace("\"", "\"\"", StringComparison.Ordinal);
        // SQLite's default BINARY ordering agrees with ordinal order for ASCII names, and
        // SequenceEqual relies on that match.
        command.CommandText = $"SELECT \"ScriptName\" FROM \"{quotedName}\" ORDER BY \"ScriptName\";";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }
        return names;
    }

    /// <summary>
    /// Sends each DbUp log call to the class logger at the matching level, passing the format and
    /// arguments through unchanged.
    /// </summary>
    private sealed class NLogUpgradeLog : IUpgradeLog
    {
        public void LogTrace(string format, params object[] args) => Log.Trace(format, args);

        public void LogDebug(string format, params object[] args) => Log.Debug(format, args);

        public void LogInformation(string format, params object[] args) => Log.Info(format, args);

        public void LogWarning(string format, params object[] args) => Log.Warn(format, args);

        public void LogError(string format, params object[] args) => Log.Error(format, args);

        public void LogError(Exception ex, string format, params object[] args) => Log.Error(ex, format, args);
    }
}
