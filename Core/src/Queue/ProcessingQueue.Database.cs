using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Core.Data;
using Core.Services.Export;
using Core.Services.Recognition;
using Microsoft.Data.Sqlite;
using NLog;

namespace Core.Queue;

/// <summary>The durable queue, kept as the <c>Jobs</c> table.</summary>
public sealed partial class ProcessingQueue : IDisposable
{
	/// <summary>A user document reviewed since its output was written: only such a one has a
	/// reviewed output to write.</summary>
	static readonly string OutputDue =
		$"{UserJob} AND EXISTS (SELECT 1 FROM \"Documents\" d " +
		"WHERE d.\"Hash\" = j.\"ContentHash\" AND d.\"ReviewedUtc\" > j.\"OutputWrittenUtc\")";

	static readonly Logger Log = LogManager.GetCurrentClassLogger();

	/// <summary>The checks due for <paramref name="pages"/> — one whole document at a time, leaving
	/// out the words already reviewed.</summary>
	Dictionary<string, IReadOnlyList<CheckWord>?> CheckSets(
		List<OcrPage> pages, HashSet<DocumentWord> reviewed)
	{
		// When dictionaries is null, the shipped dictionaries are used.
		var lists = dictionaries ?? Dictionaries.Shipped;
		// One check set per document hash. A null set from CheckSet.Of stays null rather than
		// becoming empty, and WithCheckCount then reports a null count.
		return pages.GroupBy(page => page.Hash).ToDictionary(
			document => document.Key,
			document => (IReadOnlyList<CheckWord>?)CheckSet.Of(
					document.Select(page => (page.Number, page.Page)),
					lists.Known(document.SelectMany(page => page.Page.TextLines())
						.SelectMany(line => line.Words).Select(word => word.Text)))
				?.Where(word => !reviewed.Contains(new DocumentWord(
					document.Key, word.Page, word.Ordinal)))
				.ToList());
	}

	/// <summary>Every page recognized for one document — or, when <paramref name="hash"/> is
	/// <c>null</c>, for every document of a finished user job — with the words already reviewed.</summary>
	async Task<(List<OcrPage> Pages, HashSet<DocumentWord> Reviewed)> RecognizedAsync(
		string? hash, CancellationToken ct)
	{
		List<OcrPage> pages = [];
		HashSet<DocumentWord> reviewed = [];
		await using var connection = await connections.OpenAsync(ct).ConfigureAwait(false);
		// AND binds tighter than OR, so this reads as "ContentHash = $hash OR ($hash IS NULL AND
		// …)". A null hash never equals a column, so only the second branch can match then. The
		// ordering keeps each document's pages together and in page order.
		await using SqliteCommand command = new SqliteSearchSession(connection).Command($"""
SELECT "ContentHash", "Number", "Layout" FROM "Pages"
WHERE "Source" = 'Recognized' AND (
    "ContentHash" = $hash OR $hash IS NULL AND "ContentHash" IN (SELECT "ContentHash" FROM "Jobs" WHERE "State" = 'Done' AND {UserJob}))
ORDER BY "ContentHash", "Number";
SELECT "ContentHash", "Page", "Ordinal" FROM "Reviews"
WHERE "ContentHash" = $hash OR $hash IS NULL AND "ContentHash" IN (SELECT "ContentHash" FROM "Jobs" WHERE "State" = 'Done' AND {UserJob});
""")
			.WithParameter("$hash", hash ?? (object)DBNull.Value);
		await using SqliteDataReader? reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
		while (await reader.ReadAsync(ct).ConfigureAwait(false))
			pages.Add(new(reader.GetString(0), reader.GetInt32(1),
				PageLayoutJson.Deserialize(reader.GetString(2))));
		// The two result sets come back in statement order. Pages must be read before reviews, or
		// the rows land in the wrong list.
		await reader.NextResultAsync(ct).ConfigureAwait(false);
		while (await reader.ReadAsync(ct).ConfigureAwait(false))
			reviewed.Add(new(reader.GetString(0), reader.GetInt32(1), reader.GetInt32(2)));
		return (pages, reviewed);
	}

	/// <summary>The reviewed text of every word of <paramref name="hash"/>, by page number and
	/// word ordinal.</summary>
	internal async Task<Dictionary<(int Number, int Ordinal), string>> FinalTextsAsync(
		string hash, CancellationToken ct)
	{
		Dictionary<(int, int), string> finals = [];
		await using var connection = await connections.OpenAsync(ct).ConfigureAwait(false);
		await using SqliteCommand command = new SqliteSearchSession(connection)
			.Command("SELECT \"Page\", \"Ordinal\", \"FinalText\" FROM \"Reviews\" WHERE \"ContentHash\" = $hash;")
			.WithParameter("$hash", hash);
		await using SqliteDataReader? reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
		while (await reader.ReadAsync(ct).ConfigureAwait(false))
			finals[(reader.GetInt32(0), reader.GetInt32(1))] = reader.GetString(2);
		return finals;
	}

	/// <summary>A page with its reviewed words given the text they were settled for. Nothing is
	/// stored.</summary>
	static RecognizedPage Reviewed(
		RecognizedPage page, int number, Dictionary<(int Number, int Ordinal), string> finals) =>
		finals.Keys.Any(key => key.Number == number)
			? page.MapWords((word, ordinal) =>
				finals.TryGetValue((number, ordinal), out var reviewed) ? word with { Text = reviewed } : word)
			: page;

	/// <summary>A finished job with its due checks counted; a hot-folder job counts none.</summary>
	static Job WithCheckCount(
		Job job, IReadOnlyDictionary<string, IReadOnlyList<CheckWord>?> checks) =>
		job is { State: JobState.Done, ContentHash: { } hash }
			? job.FromHotFolder ? job with { CheckCount = 0 } : job with
			{
				CheckCount = checks.TryGetValue(hash, out IReadOnlyList<CheckWord>? due) ? due?.Count : null,
			}
			: job;

	/// <summary>The source of every page stored for the document, by page number.</summary>
	async Task<Dictionary<int, PageSource>> PageSourcesAsync(string hash)
	{
		await using var connection = await connections.OpenAsync(CancellationToken.None).ConfigureAwait(false);
		await using SqliteCommand command = new SqliteSearchSession(connection)
			.Command("SELECT \"Number\", \"Source\" FROM \"Pages\" WHERE \"ContentHash\" = $hash;")
			.WithParameter("$hash", hash);
		Dictionary<int, PageSource> sources = [];
		await using SqliteDataReader? reader = await command.ExecuteReaderAsync(CancellationToken.None).ConfigureAwait(false);
		while (await reader.ReadAsync(CancellationToken.None).ConfigureAwait(false))
			sources[reader.GetInt32(0)] = Enum.Parse<PageSource>(reader.GetString(1));
		return sources;
	}

	/// <summary>Stores a page's layout, keeping whatever the page already has.</summary>
	Task StorePageAsync(string hash, int number, RecognizedPage page, PageSource source) =>
		ExecuteAsync("""
INSERT INTO "Pages"("ContentHash", "Number", "Layout", "Source") VALUES ($hash, $number, $layout, $source)
ON CONFLICT DO NOTHING;
""", CancellationToken.None,
			("$hash", hash), ("$number", number), ("$source", source.ToString()),
			("$layout", PageLayoutJson.Serialize(page)));

	async Task ExecuteAsync(
		string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
	{
		await using var connection = await connections.OpenAsync(ct).ConfigureAwait(false);
		await using var command = Command(connection, sql, parameters);
		await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
	}

	async Task<Job?> SingleAsync(string sql, params (string Name, object? Value)[] parameters)
	{
		await using var connection = await connections.OpenAsync(CancellationToken.None).ConfigureAwait(false);
		await using var command = Command(connection, sql, parameters);
		return (await ReadJobsAsync(command, CancellationToken.None).ConfigureAwait(false)).SingleOrDefault();
	}

	/// <summary>Creates a command with its parameters bound, a <c>null</c> value as
	/// <see cref="DBNull"/>.</summary>
	static SqliteCommand Command(
		SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
	{
		SqliteCommand command = new SqliteSearchSession(connection).Command(sql);
		foreach ((string name, object? value) in parameters)
			command.WithParameter(name, value ?? DBNull.Value);
		return command;
	}

	/// <summary>Reads a statement that selects the table's own columns followed by each job's
	/// exports, as a JSON array of <c>[format, state, message]</c> triples.</summary>
	static async Task<IReadOnlyList<Job>> ReadJobsAsync(
		SqliteCommand command, CancellationToken ct)
	{
		List<Job> jobs = [];
		await using SqliteDataReader? reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
		// Columns are read by position, not name. Any change to the column order must be made here
		// and in every statement that feeds this, such as the RETURNING list in PreviewAsync.
		while (await reader.ReadAsync(ct).ConfigureAwait(false))
			jobs.Add(new(
				reader.GetInt64(0), reader.GetString(1), reader.GetString(2), (JobPriority)reader.GetInt32(3),
				Enum.Parse<JobState>(reader.GetString(4)),
				Utc(reader.GetDateTime(5)),
				reader.IsDBNull(6) ? null : Utc(reader.GetDateTime(6)),
				reader.IsDBNull(7) ? null : Utc(reader.GetDateTime(7)),
				reader.IsDBNull(8) ? null : reader.GetString(8),
				reader.IsDBNull(9) ? null : reader.GetInt32(9),
				reader.GetInt32(10),
				reader.IsDBNull(11) ? null : reader.GetString(11),
				reader.IsDBNull(12) ? null : Enum.Parse<JobFailure>(reader.GetString(12)),
				null,
				OutputWrittenUtc: reader.IsDBNull(13) ? null : Utc(reader.GetDateTime(13)),
				OutputWatermarked: reader.IsDBNull(14) ? null : reader.GetBoolean(14),
				TextPath: reader.IsDBNull(15) ? null : reader.GetString(15),
				OriginalSigned: reader.GetBoolean(16),
				OutputNotPdfA: reader.GetBoolean(17),
				OutputLength: reader.IsDBNull(18) ? null : reader.GetInt64(18),
				OutputFilingRisks: (FilingRisks)reader.GetInt32(19),
				Origin: reader.IsDBNull(20) ? null : Enum.Parse<JobOrigin>(reader.GetString(20)),
				OriginalLength: reader.IsDBNull(21) ? null : reader.GetInt64(21),
				OutputPageCount: reader.IsDBNull(23) ? null : reader.GetInt32(23),
				OutputEncoding: reader.IsDBNull(24) ? null : Enum.Parse<PageEncoding>(reader.GetString(24)))
			{
				// Column 22 is the exports subquery. json_group_array yields "[]" when a job has
				// no exports, so this column is never NULL.
				Exports = Exports(reader.GetString(22)),
				ShrinkSizes = reader.IsDBNull(25) ? null : JsonSerializer.Deserialize<long[]>(reader.GetString(25)),
			});
		return jobs;
	}

	static IReadOnlyList<JobExport> Exports(string json)
	{
		using var document = JsonDocument.Parse(json);
		JsonElement triples = document.RootElement;
		List<JobExport> exports = [];
		for (int i = 0; i < triples.GetArrayLength(); i++)
			exports.Add(new(triples[i][0].GetString()!,
				Enum.Parse<ExportState>(triples[i][1].GetString()!), triples[i][2].GetString()));
		return exports;
	}

	/// <summary>Marks a time read from SQLite as UTC.</summary>
	static DateTime Utc(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Utc);

	/// <summary>What can be read without rasterizing a page: the document's hash, its page count and
	/// its thumbnail. Rendering and the file read are done on a worker thread, since they can be
	/// slow.</summary>
	async Task<Job?> PreviewAsync(Job job, CancellationToken ct)
	{
		string hash;
		try
		{
			hash = await HashAsync(job.Path, ct).ConfigureAwait(false);
			// A failure inside the task is rethrown by the await, so the catch below also covers
			// opening the file. Cancellation is not caught and propagates.
			int? pages = await Task.Run<int?>(() =>
			{
				using DocumentPages document = DocumentPages.Open(job.Path);
				return TryWriteThumbnail(document, hash) ? document.Count : null;
			}, ct).ConfigureAwait(false);
			// The update matches only a job still 'Queued'. If the job has moved on meanwhile, no
			// row comes back and the result is null. A failed thumbnail also gives null, and then
			// nothing is stored.
			return pages is null ? null : await SingleAsync(
				"""
UPDATE "Jobs" SET "ContentHash" = $hash, "PageCount" = $pages WHERE "Id" = $id AND "State" = 'Queued'
RETURNING "Id", "Path", "FileName", "Priority", "State", "EnqueuedUtc", "StartedUtc", "FinishedUtc", "ContentHash",
"PageCount", "PagesDone", "OutputPath", "FailureReason", "OutputWrittenUtc", "OutputWatermarked", "TextPath",
"OriginalSigned", "OutputNotPdfA", "OutputLength", "OutputFilingRisks", "Origin", "OriginalLength",
(SELECT json_group_array(json_array("Format", "State", "Message") ORDER BY rowid) FROM "JobExports" WHERE "JobId" = "Id"),
json_array_length("OutputPages"), "OutputEncoding", "ShrinkSizes";
""",
				("$id", job.Id), ("$hash", hash), ("$pages", pages)).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
			or InvalidDataException)
		{
			Log.Info(exception, "No thumbnail for {Path}", job.Path);
			return null;
		}
	}

	/// <summary>Writes the thumbnail of the first page unless it is already cached. Returns false
	/// only when it could not be written.</summary>
	bool TryWriteThumbnail(DocumentPages document, string hash)
	{
		string path = ThumbnailPath(hash);
		try
		{
			// An empty document, or a thumbnail already cached, writes nothing and still counts as
			// success.
			if (document.Count > 0 && !File.Exists(path)) Thumbnail.Write(document, path);
			return true;
		}
		catch (Exception exception) when (exception is IOException
			or UnauthorizedAccessException or InvalidDataException)
		{
			Log.Info(exception, "No thumbnail for {Hash}", hash);
			return false;
		}
	}

	static async Task<string> HashAsync(string path, CancellationToken ct)
	{
		// FileShare.Read lets others read the file while it is hashed, but not write it.
		var file = new FileStream(path, FileMode.Open, FileAccess.Read,
			FileShare.Read, bufferSize: 64 * 1024, useAsync: true);
		await using var disposal = file.ConfigureAwait(false);
		byte[] hash = await SHA256.HashDataAsync(file, ct).ConfigureAwait(false);
		// Gives 64 lowercase hex characters, the key used for pages, reviews and thumbnails.
		return Convert.ToHexStringLower(hash);
	}

	sealed partial record ConversionTarget(
		string Output, IReadOnlyList<ExportFormat> Formats, bool Overwrite)
	{
		public bool Text => Formats.Any(format => format.Id == ExportFormats.Text.Id);
	}
}
