using Avalonia.Media.Imaging;
using Core.Localization;
using Core.Queue;
using ReactiveUI;

namespace Core.ViewModels;

/// <summary>
/// The observable part of a page in the document preview: the processed page's data, if the page was stored,
/// and its position in the document.
/// </summary>
public sealed class DocumentPageViewModel(int number) : ViewModelBase
{
    private Core.Queue.DocumentPage page;
    private bool isWaiting;
    private int position = number;
    private Bitmap thumbnail;

    /// <summary>
    /// The processed page's data, if the page was stored.
    /// </summary>
    public Core.Queue.DocumentPage Page
    {
        get => page;
        internal set
        {
            this.RaiseAndSetIfChanged(ref page, value);
            // Every derived property reads Page, so each must be raised here; a property that
            // reads Page but is missing from this list would keep showing stale values.
            foreach (var name in new[] { nameof(IsStored), nameof(IsDropped), nameof(CheckCount),
                nameof(HasCheckWords), nameof(Description), nameof(Origin), nameof(OriginText) })
                this.RaisePropertyChanged(name);

            if (value is null)
                // Nulling the data also drops the thumbnail, which disposes it.
                Thumbnail = null;
        }
    }

    /// <summary>Whether the page is still awaited. Decides whether the description shows a pending state
    /// instead of a final one.</summary>
    internal bool IsWaiting
    {
        get => isWaiting;
        set
        {
            if (isWaiting == value)
                return;

            isWaiting = value;
            // Only Description depends on the waiting state, so only it is raised; the guard above
            // keeps a repeated value from raising anything.
            this.RaisePropertyChanged(nameof(Description));
        }
    }

    /// <summary>
    /// The page's number, fixed for the page's lifetime.
    /// </summary>
    public int Number { get; } = number;

    /// <summary>The position shown in the page's description.</summary>
    public int Position
    {
        get => position;
        internal set
        {
            this.RaiseAndSetIfChanged(ref position, value);
            // Raised even when the position is unchanged, since RaiseAndSetIfChanged only covers
            // Position itself.
            this.RaisePropertyChanged(nameof(Description));
        }
    }

    /// <summary>Whether the processed page's data was stored.</summary>
    public bool IsStored => Page is not null;

    /// <summary>How many words are marked for checking.</summary>
    public int CheckCount => Page?.CheckWords.Count ?? 0;

    /// <summary>Whether there is anything to mark for checking.</summary>
    public bool HasCheckWords => CheckCount > 0;

    /// <summary>Whether the page was dropped.</summary>
    public bool IsDropped => Page?.Layout.Dropped == true;

    /// <summary>The origin of the page as stored.</summary>
    public string Origin => Page?.Origin;

    /// <summary>The origin as the document window's line, or <c>null</c> where there is none.</summary>
    public string OriginText => Origin is { } origin
        ? LocalizationService.Current.Format("Detail.Page.Origin", origin)
        : null;

    /// <summary>
    /// The page's thumbnail. The bitmap is owned here and disposed when superseded.
    /// </summary>
    public Bitmap Thumbnail
    {
        get => thumbnail;
        set
        {
            // The old bitmap is taken before the swap so it can be disposed once the new one is
            // raised; setting the same instance again leaves it undisposed.
            var old = thumbnail;
            this.RaiseAndSetIfChanged(ref thumbnail, value);
            if (old is not null && !ReferenceEquals(old, value))
                old.Dispose();
        }
    }

    /// <summary>
    /// The document window's line for the page: a pending or not-recognized text when there is no data,
    /// a dropped text when the page was dropped, the number of words to check when there are any, and the
    /// position otherwise.
    /// </summary>
    public string Description
    {
        get
        {
            var item = Page;
            var check = CheckCount;

            // Checked in order: dropped wins over words to check, and both need stored data. With
            // no data the key gets a ".Pending" or ".NotRecognized" suffix by IsWaiting; with data
            // and nothing to check the suffix is null, giving the bare "Detail.Page" key with only
            // the position.
            return item is { Layout.Dropped: true }
                ? LocalizationService.Current.Format("Detail.Page.Dropped", Position)
                : item is not null && check > 0
                    ? LocalizationService.Current.Format("Detail.Page.ToCheck", Position, CheckCount)
                    : LocalizationService.Current.Format("Detail.Page" + (item is null
                        ? isWaiting ? ".Pending" : ".NotRecognized"
                        : null), Position);
        }
    }

    /// <summary>Raises change notifications for the localized texts.</summary>
    internal void RefreshTexts()
    {
        // Only these two read localized texts, so a language change needs nothing else raised.
        this.RaisePropertyChanged(nameof(Description));
        this.RaisePropertyChanged(nameof(OriginText));
    }
}
