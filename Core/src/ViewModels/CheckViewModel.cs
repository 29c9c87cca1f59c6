using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Core.Localization;
using Core.Queue;
using Core.Services.Notifications;
using NLog;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using SkiaSharp;

namespace Core.ViewModels;

/// <summary>
/// Reads the export in order: one word at a time against its page, just
/// before it, may be changed, and a click or a key keeps it and moves on.
/// </summary>
public sealed class CheckViewModel : ViewModelBase
{
	/// <summary>The properties that change with the shown word.</summary>
	private static readonly string[] WordKeys =
		[
			"Current",
			"IsFinished",
			"FileName",
			"Text",
			"GroupText",
			"KindText",
			"ConfidenceText",
			"ChecksumFails",
			"HasReadings",
			"SecondReading",
			"FirstReadingName",
			"SecondReadingName",
			"WordName",
			"KeysHelp",
			"KeyHint",
		];

	private static readonly NLog.ILogger Log = LogManager.GetCurrentClassLogger();

	/// <summary>
	/// The long edge the pages of the group's other members are drawn at.
	/// </summary>
	private const int StripLongEdge = 1200;

	private readonly Job? _job;
	private readonly ProcessingQueue _queue;
	private readonly IToastService? _toasts;
	private readonly CancellationTokenSource _closing = new();
	private readonly CancellationToken _closed;

	/// <summary>
	/// The groups to check, in order.
	/// </summary>
	private readonly List<CheckGroup> _groups = [];

	/// <summary>
	/// What was decided, in order. The group at each index is what was shown
	/// then, plus what the operator left out.
	/// </summary>
	private readonly Stack<(int Index, DocumentWord[] Words, List<CheckMember> Excluded)> _decided = new();

	private int _total;
	private int _index = -1;
	private List<CheckMember> _leftOut = [];

	/// <summary>
	/// The drawn pages by document, page and long edge, kept while the
	/// current group still needs them.
	/// </summary>
	private Dictionary<(string Document, int Page, int LongEdge), Bitmap?> _pages = [];

	private string? _editText;

	private CheckWord? _shownWord;

	private Bitmap? _pageImage;

	private IReadOnlyList<CheckOther> _others = [];

	private bool _isBusy = true;

	public CheckViewModel(Job? job, ProcessingQueue queue, IToastService? toasts = null)
	{
		_job = job;
		_queue = queue;
		_toasts = toasts;
		_closed = _closing.Token;

		var canDecide = this.WhenAnyValue(x => x.CanDecide);

		DecideCommand = this.RegisterDisposable(
			ReactiveCommand.CreateFromTask<string>(DecideAsync, canDecide));
		SkipCommand = this.RegisterDisposable(
			ReactiveCommand.CreateFromTask(
				() => StepAsync(() => Task.FromResult(Index + 1)),
				canDecide));
		UndoCommand = this.RegisterDisposable(
			ReactiveCommand.CreateFromTask(
				UndoAsync,
				this.WhenAnyValue(x => x.CanUndo)));

		var localizer = LocalizationService.Current;
		localizer.CultureChanged += OnCultureChanged;
		this.RegisterDisposable(Scope.Create(() => localizer.CultureChanged -= OnCultureChanged));
		this.RegisterDisposable(Scope.Create(Close));

		// The first step loads the groups and then shows index 0; with no groups Index 0 equals
		// the count and the view is finished at once.
		Started = StepAsync(
			async () =>
			{
				_groups.AddRange(await queue.GetCheckGroupsAsync(job?.ContentHash, _closed));
				// The total is fixed from the groups as first read; groups inserted for left-out
				// members reuse members already counted.
				_total = _groups.Sum(group => group.Members.Count);

				return 0;
			});
	}

	/// <summary>
	/// Completes once everything has been read.
	/// </summary>
	internal Task Started { get; }

	public string? FileName =>
		_job?.FileName ??
		Member?.Job.FileName ??
		LocalizationService.Current.GetString("Check.AllJobs");

	public IReadOnlyList<CheckGroup> Groups => _groups;

	public int Index
	{
		get => _index;
		private set
		{
			this.RaiseAndSetIfChanged(ref _index, value);

			foreach (var key in WordKeys)
				this.RaisePropertyChanged(key);
		}
	}

	/// <summary>
	/// Index runs from -1 before loading to the group count once finished; both ends give no
	/// current group.
	/// </summary>
	public CheckGroup? Current =>
		Index < 0 || Index >= _groups.Count
			? null
			: _groups[Index];

	private CheckMember? Member => Current?.Members[0];

	private CheckWord? Word => Member?.Word;

	/// <summary>
	/// Decisions only ever advance the index by one, so it never passes the group count.
	/// </summary>
	public bool IsFinished => Index >= _groups.Count;

	public string? Text => Word?.Word.Text;

	/// <summary>
	/// How many words, and in how many documents, the group holds when it
	/// holds more than one.
	/// </summary>
	public string? GroupText =>
		Current is { Members.Count: > 1 } group
			? group.Documents == 1
				? LocalizationService.Current.Format(
					"Check.Group.OneDocument",
					group.Members.Count)
				: LocalizationService.Current.Format(
					"Check.Group",
					group.Members.Count,
					group.Documents)
			: null;

	/// <summary>
	/// What about a word stands out.
	/// </summary>
	public string? KindText =>
		Word is { } word
			? LocalizationService.Current.GetString(
				$"Check.Kind.{word.Kind}")
			: null;

	public string? ConfidenceText =>
		Word?.Word is { Confidence: { } confidence } recognized
			? LocalizationService.Current.Format(
				"Check.Confidence",
				recognized.Confidence.Value.ToString("P0", System.Globalization.CultureInfo.CurrentCulture))
			: Word is not null
				? LocalizationService.Current.GetString("Check.NoConfidence")
				: null;

	public bool ChecksumFails => Word?.ChecksumFails ?? false;

	/// <summary>
	/// Whether the recognition had two readings of the word.
	/// </summary>
	public bool HasReadings =>
		Word?.Word is { SecondReading: { } second } w && second != w.Text;

	public string? SecondReading =>
		HasReadings
			? Word!.Word.SecondReading
			: null;

	/// <summary>
	/// Each reading's name with its number.
	/// </summary>
	public string? FirstReadingName =>
		HasReadings ? Named(1, Text!) : null;

	public string? SecondReadingName =>
		HasReadings ? Named(2, SecondReading!) : null;

	private static string Named(int reading, string text) =>
		LocalizationService.Current.Format("Check.Reading", reading, text);

	/// <summary>
	/// The exported reading's characteristics as one line.
	/// </summary>
	public string? WordName =>
		Current is { }
			? LocalizationService.Current.Format("Check.Word", Text, WordDetails())
			: null;

	private string? WordDetails() =>
		string.Join(", ", new[]
		{
			GroupText,
			KindText,
			ConfidenceText,
			ChecksumFails ? LocalizationService.Current.GetString("Check.ChecksumFails") : null,
		}.OfType<string>());

	public string KeysHelp =>
		LocalizationService.Current.GetString(
			HasReadings
				? "Check.Keys.Readings"
				: "Check.Keys") +
		(Others.Count > 0
			? "; " + LocalizationService.Current.GetString("Check.Keys.Others")
			: "");

	public string KeyHint =>
		LocalizationService.Current.GetString(
			HasReadings
				? "Check.KeyHint.Readings"
				: "Check.KeyHint") +
		(Others.Count > 0
			? " · " + LocalizationService.Current.GetString("Check.KeyHint.Others")
			: "");

	/// <summary>
	/// What the operator may change the word into. It starts as the reading.
	/// </summary>
	public string? EditText
	{
		get => _editText;
		set => this.RaiseAndSetIfChanged(ref _editText, value);
	}

	/// <summary>
	/// What is known of the word on the page.
	/// </summary>
	public CheckWord? ShownWord
	{
		get => _shownWord;
		private set => this.RaiseAndSetIfChanged(ref _shownWord, value);
	}

	/// <summary>
	/// The page the word is on. Null while there is no page to show.
	///
	/// Reused until the group moves on, so that words from the same page
	/// are not drawn again and again.
	/// </summary>
	public Bitmap? PageImage
	{
		get => _pageImage;
		private set => this.RaiseAndSetIfChanged(ref _pageImage, value);
	}

	/// <summary>
	/// The group's other members, beside the one shown.
	/// </summary>
	public IReadOnlyList<CheckOther> Others
	{
		get => _others;
		private set
		{
			this.RaiseAndSetIfChanged(ref _others, value);
			this.RaisePropertyChanged(nameof(KeysHelp));
			this.RaisePropertyChanged(nameof(KeyHint));
		}
	}

	public string ProgressText =>
		LocalizationService.Current.Format("Check.Progress", Decided, _total);

	/// <summary>
	/// With no words at all the percentage is 0 instead of a division by zero.
	/// </summary>
	public double ProgressPercent =>
		_total == 0
			? 0
			: 100.0 * Decided / _total;

	public string ProgressPercentText =>
		LocalizationService.Current.Format(
			"Check.Percent",
			ProgressPercent / 100);

	/// <summary>
	/// Progress counts reviewed words, not groups: a group of 5 with 2 left out adds 3, and the 2
	/// count once their own group is decided.
	/// </summary>
	private int Decided => _decided.Sum(decision => decision.Words.Length);

	public bool IsBusy
	{
		get => _isBusy;
		private set
		{
			this.RaiseAndSetIfChanged(ref _isBusy, value);
			RaiseCan();
		}
	}

	public bool CanDecide => !IsBusy && Current is { };

	public bool CanUndo => !IsBusy && _decided.Count > 0;

	public ReactiveCommand<string, RxVoid> DecideCommand { get; }

	public ReactiveCommand<RxVoid, RxVoid> SkipCommand { get; }

	public ReactiveCommand<RxVoid, RxVoid> UndoCommand { get; }

	/// <summary>
	/// The shown word gets the typed text assigned. An empty text keeps.
	/// </summary>
	private Task DecideAsync(string? text)
	{
		// A blank text decides nothing, leaving the group as it was and the command ready again.
		if (string.IsNullOrWhiteSpace(text) || Current is not { } group)
		{
			return Task.CompletedTask;
		}

		var index = Index;
		// Excluded members are matched by reference against group.Members, so the CheckMember
		// instances must be the ones the group holds.
		var excluded = Others
			.Where(other => !other.IsIncluded)
			.Select(other => other.Member)
			.ToList();
		var words = group.Members
			.Except(excluded)
			.Select(member => member.Key)
			.ToArray();

		return StepAsync(
			async () =>
			{
				await _queue.ReviewAsync(words, text);

				if (excluded.Count > 0)
				{
					// Nothing the operator left out may disappear: add a
					// group holding just them, so that they are heard about
					// right away.
					_groups.Insert(index + 1, group with { Members = excluded });
				}

				// The stack entry records the words actually reviewed, which is what Decided
				// counts and what an undo deletes.
				_decided.Push((index, words, excluded));

				return index + 1;
			},
			text);
	}

	private Task UndoAsync() =>
		StepAsync(
			async () =>
			{
				// Peek before the database call and Pop only after it succeeds, so a failed delete
				// leaves the decision on the stack and the undo can be tried again.
				var (index, words, excluded) = _decided.Peek();

				await _queue.DeleteReviewsAsync(words);

				_decided.Pop();

				if (excluded.Count > 0)
				{
					// The group inserted for the left-out members sits right after the decided
					// index, so removing index + 1 takes out that group again.
					_groups.RemoveAt(index + 1);
				}

				// The members left out before are handed to StepAsync so their include boxes come
				// back unticked when the group is shown again.
				_leftOut = excluded;

				return index;
			});

	/// <summary>
	/// A decision or an undo, while the next group is got. The view is not
	/// shown anything before the database and the page both answer.
	/// </summary>
	private async Task StepAsync(Func<Task<int>> step, string? text = null)
	{
		// IsBusy disables deciding, skipping and undoing until the step and its page are done, so
		// steps never overlap.
		IsBusy = true;

		try
		{
			// Index is set before the page is loaded, so the text and details of the next word
			// appear while its page is still being drawn.
			Index = await step();
			EditText = Text;
			Others =
				Current is { } group
					? group.Members
						.Skip(1)
						.Select(member => new CheckOther(member)
						              {
							              IsIncluded = !_leftOut.Contains(member),
						              })
						.ToList()
					: [];
			// Cleared once used so that a later decision or skip starts with every member
			// included.
			_leftOut = [];
			this.RaisePropertyChanged(nameof(ProgressText));
			this.RaisePropertyChanged(nameof(ProgressPercent));
			this.RaisePropertyChanged(nameof(ProgressPercentText));

			if (Current is { } next)
			{
				await ShowLinesAsync(next);
			}
		}
		catch (OperationCanceledException) when (_closed.IsCancellationRequested)
		{
		}
		catch (Exception exception)
		{
			Log.Warn(
				exception,
				"A check step on {Path} failed",
				Member?.Job.Path ?? _job?.Path);

			_toasts?.Show(new ToastRequest
			{
				Title = LocalizationService.Current.GetString("Check.Error.Title"),
				Message = text is null
					? LocalizationService.Current.GetString("Check.Error.Message")
					: LocalizationService.Current.Format("Detail.Review.Error.Message", text.Trim()),
				Severity = ToastSeverity.Error,
			});
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Reads the pages the group needs, reusing the last one's when it was
	/// the same page again, drawing them off the UI thread and just once per
	/// page, then releasing the ones nothing needs any more.
	///
	/// The group's own full image is first, the others follow in the order
	/// shown.
	/// </summary>
	private async Task ShowLinesAsync(CheckGroup group)
	{
		// The old page is kept until the new one is ready: on a slow disk
		// reading one takes a moment, and the previous one must not be taken
		// away before anything has taken its place.
		var wanted = group.Members
			.Select((member, i) => (member, (member.Job.ContentHash, member.Word.Page, i == 0 ? DocumentDetailViewModel.PageLongEdge : StripLongEdge)))
			.ToList();

		// The previous cache is read here and only replaced after drawing, so pages the new group
		// shares with the last one are reused rather than drawn again.
		var old = _pages;
		var missing = wanted
			.Where(want => !old.ContainsKey(want.Item2))
			.DistinctBy(want => want.Item2)
			.ToList();

		var drawn = await Task.Run(
			() => missing
				.GroupBy(want => want.member.Job.ContentHash)
				.SelectMany(
					document => Draw(
						document.First().member.Job,
						document.Select(want => want.Item2).ToList()))
				.ToList(),
			_closed);

		// Closed while drawing: the pages are no longer wanted.
		if (_closed.IsCancellationRequested)
		{
			foreach (var (_, page) in drawn)
				page?.Dispose();

			return;
		}

		// The new cache holds exactly the keys this group wants; a key reused from the old cache
		// keeps its bitmap, and a key just drawn is filled in below.
		_pages = wanted
			.Select(want => want.Item2)
			.Distinct()
			.ToDictionary(key => key, key => old.GetValueOrDefault(key));

		foreach (var (key, page) in drawn)
			_pages[key] = page;

		PageImage = _pages[wanted[0].Item2];
		ShownWord = wanted[0].member.Word;

		foreach (var (other, (_, key)) in Others.Zip(wanted.Skip(1)))
			other.Page = _pages[key];

		// Only bitmaps no longer in the new cache are disposed; one still shown through PageImage
		// or an Others entry stays alive.
		foreach (var (key, page) in old)
			if (!_pages.ContainsKey(key))
				page?.Dispose();
	}

	/// <summary>
	/// Draws a document's pages from a worker thread.
	/// </summary>
	private static IEnumerable<((string, int, int), Bitmap?)> Draw(
		Job job,
		List<(string, int, int)> keys)
	{
		using var document = DocumentDetailViewModel.Open(job);

		// ToList draws every page before the document is disposed at the end of this method; a
		// lazy sequence would run after it was closed.
		return keys
			.Select(
				key => (
					       key: (key.Item1, key.Item2, key.Item3),
					       page: document is null
						       ? null
						       : DocumentDetailViewModel.Draw(document, key.Item2 - 1, key.Item3, key.Item3)))
			.ToList();
	}

	private void RaiseCan()
	{
		this.RaisePropertyChanged(nameof(CanDecide));
		this.RaisePropertyChanged(nameof(CanUndo));
	}

	private void OnCultureChanged(object? sender, EventArgs e)
	{
		foreach (var key in WordKeys.Concat(["ProgressText", "ProgressPercentText"]))
			this.RaisePropertyChanged(key);

		foreach (var other in Others)
		{
			other.RaisePropertyChanged(nameof(CheckOther.Place));
			other.RaisePropertyChanged(nameof(CheckOther.IncludeName));
		}
	}

	private void Close()
	{
		// Cancelling first lets a draw in progress see the close and dispose its own results.
		_closing.Cancel();
		_closing.Dispose();

		PageImage = null;

		foreach (var other in Others)
		{
			other.Page = null;
		}

		foreach (var image in _pages.Values)
			image?.Dispose();

		_pages = [];
	}
}
