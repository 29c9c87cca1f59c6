using Core.Queue;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.Primitives.Disposables;

namespace Core.ViewModels;

/// <summary>
/// A list row for one hot folder, showing its switch and any problem the watcher reports for it.
/// </summary>
public sealed class HotFolderRow : ViewModelBase {
  private readonly Func<bool> _unlocked;
  private bool _isEnabled;
  private HotFolderProblem? _problem;
  private readonly MutableDisposable _revert = new();

  internal HotFolderRow(HotFolder folder, HotFolderWatcher watcher, Func<bool> unlocked) {
    _unlocked = unlocked;
    RegisterDisposable(_revert);
    Folder = folder;
    _isEnabled = folder.Enabled;
    SetEnabledCommand = RegisterDisposable(ReactiveCommand.CreateFromTask<bool>(
      enabled => watcher.SetEnabledAsync(folder.Id, enabled)));

    // Only changes in this folder's own problem reach the UI, on the main thread, so other
    // folders' updates raise nothing here.
    RegisterDisposable(watcher.Problems
      .Select(problems => problems.TryGetValue(folder.Id, out var problem) ? problem : (HotFolderProblem?)null)
      .DistinctUntilChanged()
      .ObserveOn(RxSchedulers.MainThreadScheduler)
      .Subscribe(problem => {
        _problem = problem;
        this.RaisePropertyChanged(nameof(IsMissing));
        this.RaisePropertyChanged(nameof(IsUnreadable));
      }));
  }

  /// <summary>
  /// Which folder this row is about.
  /// </summary>
  internal HotFolder Folder { get; }

  /// <summary>
  /// The watched folder.
  /// </summary>
  public string Path => Folder.Path;

  /// <summary>
  /// Whether the app's own output settings decide the name and format.
  /// </summary>
  public bool UsesOutputSettings => Folder.Output.Placement == HotFolderPlacement.Global;

  /// <summary>
  /// Whether results go back into the hot folder, replacing the original.
  /// </summary>
  public bool SavesBesideOriginal => Folder.Output.Placement == HotFolderPlacement.BesideOriginal;

  /// <summary>
  /// The folder results are saved into, for folders that choose their own.
  /// </summary>
  public string? OutputFolder => Folder.Output.Folder;

  /// <summary>
  /// Whether the folder is scanned for new documents.
  /// </summary>
  public bool IsEnabled {
    get => _isEnabled;
    set {
      if (value == _isEnabled) {
        return;
      }

      // Checked before raising the change, so a locked licence lets the switch flip visibly and
      // then springs it back.
      var unlocked = _unlocked();
      this.RaiseAndSetIfChanged(ref _isEnabled, value);
      if (unlocked) {
        SetEnabledCommand.Fire(value);
      } else {
        // Reverting is scheduled rather than done inline so the control first sees the new value
        // and then gets a fresh change back to the old one; a later toggle replaces any pending
        // revert.
        _revert.Disposable = RxSchedulers.MainThreadScheduler.Schedule(this, (_, row) => {
          // Set directly, bypassing the setter, so the revert does not fire the command or
          // schedule another revert.
          row._isEnabled = !value;
          row.RaisePropertyChanged(nameof(IsEnabled));
          return Scope.Empty;
        });
      }
    }
  }

  /// <summary>
  /// Turns watching the folder on or off.
  /// </summary>
  public ReactiveCommand<bool, RxVoid> SetEnabledCommand { get; }

  /// <summary>
  /// Whether the folder has been moved, renamed or deleted.
  /// </summary>
  public bool IsMissing => _problem == HotFolderProblem.Missing;

  /// <summary>
  /// Whether the folder cannot be read.
  /// </summary>
  public bool IsUnreadable => _problem == HotFolderProblem.Unreadable;
}
