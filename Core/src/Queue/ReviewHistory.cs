namespace Core.Queue;

/// <summary>
/// Undo and redo for manual corrections. History keeps each transaction's
/// prior and final word text and replays it through
/// <see cref="ProcessingQueue.ReviewAsync"/>.
/// </summary>
internal sealed class ReviewHistory(ProcessingQueue queue)
{
    private sealed record Change(DocumentWord Word, string Before, string After);

    private readonly Stack<Change[]> _undo = new();
    private readonly Stack<Change[]> _redo = new();
    private readonly SemaphoreSlim _running = new(1, 1);

    /// <summary>
    /// Applies corrections as one history transaction; a new edit clears the
    /// redo stack. The prior review state of every group is read up front, so
    /// undo restores it whatever the group last was.
    /// </summary>
    public Task ReviewAsync(
        IReadOnlyCollection<DocumentWord> words, string finalText, CancellationToken ct = default) =>
        ReviewAsync(words.Select(word => (word, finalText)).ToList(), ct);

    /// <summary>
    /// <see cref="ReviewAsync(IReadOnlyCollection{DocumentWord}, string, CancellationToken)"/>
    /// with each group's own final text, so one transaction can cover a
    /// batch (a table column reads differently on every row).
    /// </summary>
    public async Task ReviewAsync(
        IReadOnlyCollection<(DocumentWord Word, string Final)> reviews, CancellationToken ct = default)
    {
        if (reviews.Count is 0)
        {
            return;
        }

        // One gate serialises edits, undo and redo, so the stacks and the stored texts change
        // together.
        await _running.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var before = new Dictionary<DocumentWord, string>();
            // Prior texts are fetched once per document rather than once per word.
            foreach (var document in reviews.GroupBy(review => review.Word.ContentHash))
            {
                var finals = await queue.FinalTextsAsync(document.Key, ct).ConfigureAwait(false);
                foreach (var review in document)
                {
                    // A word with no stored final text records null, so undo puts back the same
                    // missing state.
                    before[review.Word] = finals.GetValueOrDefault((review.Word.Page, review.Word.Ordinal));
                }
            }

            await queue.ReviewAsync(
                reviews.Select(review => (review.Word, review.Final)).ToList(), ct).ConfigureAwait(false);
            // The pushed after-text is trimmed, so redo replays exactly what the word reads after
            // the edit.
            _undo.Push(reviews
                .Select(review => new Change(review.Word, before[review.Word], review.Final.Trim())).ToArray());
            // Once a new edit lands, redo entries no longer follow from the current state.
            _redo.Clear();
        }
        finally
        {
            _running.Release();
        }
    }

    public Task<IReadOnlyList<DocumentWord>?> UndoAsync(CancellationToken ct = default) =>
        StepAsync(_undo, _redo, change => change.Before, ct);

    public Task<IReadOnlyList<DocumentWord>?> RedoAsync(CancellationToken ct = default) =>
        StepAsync(_redo, _undo, change => change.After, ct);

    private async Task<IReadOnlyList<DocumentWord>?> StepAsync(
        Stack<Change[]> from, Stack<Change[]> to, Func<Change, string> text, CancellationToken ct)
    {
        await _running.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Peek rather than pop, so a failed or cancelled replay leaves the transaction on its
            // stack.
            if (!from.TryPeek(out var action))
            {
                return null;
            }

            await queue.ReviewAsync(action.Select(change => (change.Word, text(change))).ToList(), ct)
                .ConfigureAwait(false);
            // Moved only after the replay succeeds, keeping undo and redo consistent.
            to.Push(from.Pop());
            // Returns the touched words so the caller can refresh them; null means nothing to
            // step.
            return action.Select(change => change.Word).ToList();
        }
        finally
        {
            _running.Release();
        }
    }
}
