using Core.Queue;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace Core.ViewModels;

/// <summary>
/// Where a hot folder's finished documents go, and what happens to the originals.
/// </summary>
public sealed class HotFolderSettingsViewModel : ViewModelBase {
  private readonly string? _globalNamePattern;
  private HotFolderPlacement _placement;
  private string? _outputFolder;
  private string _namePattern;
  private HotFolderAfterSuccess _afterSuccess;
  private bool _afterSuccessPicked;
  private bool _blankSeparators;
  private readonly ReactiveCommand<HotFolderAfterSuccess, RxVoid> _confirmDelete;
  private readonly ReactiveCommand<RxVoid, RxVoid> _enterFolderPair;

  /// <summary>
  /// Shows the output folder picker.
  /// </summary>
  public Interaction<RxVoid, string?> PickOutputFolder { get; } = new();

  /// <summary>
  /// Asks whether the originals should really be deleted.
  /// </summary>
  public Interaction<RxVoid, bool> ConfirmDelete { get; } = new();

  /// <summary>
  /// Picks a folder's own settings.
  /// </summary>
  public HotFolderSettingsViewModel(string path, int? documents, HotFolderOutput output, string? globalNamePattern) {
    Path = path;
    Documents = documents;
    _globalNamePattern = globalNamePattern;
    _placement = output.Placement;
    _outputFolder = output.Folder;
    _namePattern = output.NamePattern ?? "";
    _afterSuccess = output.AfterSuccess;
    _blankSeparators = output.BlankSeparators;
    // With no document count there is nothing in the folder to lose, so the after-success choice
    // is treated as already made and is no longer derived from placement.
    _afterSuccessPicked = documents == null;

    ChooseOutputFolderCommand = RegisterDisposable(ReactiveCommand.CreateFromTask(ChooseOutputFolderAsync));
    _confirmDelete = RegisterDisposable(ReactiveCommand.CreateFromTask<HotFolderAfterSuccess>(ConfirmDeleteAsync));
    // Entered when switching to a folder of its own: asks for the folder if none is set yet, then
    // confirms a deletion the user has not chosen explicitly, falling back to Keep if declined.
    _enterFolderPair = RegisterDisposable(ReactiveCommand.CreateFromTask(async () => {
      if (_outputFolder == null) {
        await ChooseOutputFolderAsync();
      }

      if (!_afterSuccessPicked && _afterSuccess == HotFolderAfterSuccess.Delete) {
        await ConfirmDeleteAsync(HotFolderAfterSuccess.Keep);
      }
    }));
  }

  /// <summary>
  /// The watched folder.
  /// </summary>
  public string Path { get; }

  /// <summary>
  /// How many documents the folder holds, or null when it could not be checked.
  /// </summary>
  public int? Documents { get; }

  /// <summary>
  /// Where the results go.
  /// </summary>
  public HotFolderPlacement Placement {
    get => _placement;
    private set {
      _placement = value;
      // Until the user picks what happens to originals, it follows placement: Move for a folder of
      // their own, Keep otherwise.
      if (!_afterSuccessPicked) {
        _afterSuccess = value == HotFolderPlacement.Folder ? HotFolderAfterSuccess.Move : HotFolderAfterSuccess.Keep;
      }

      RaisePlacementChanged();
      RaiseAfterSuccessChanged();
    }
  }

  /// <summary>
  /// Whether the results use the app's own output settings.
  /// </summary>
  public bool UsesOutputSettings {
    get => Placement == HotFolderPlacement.Global;
    set {
      // Radio-button style: only setting true changes placement, and clearing one option never
      // leaves placement unset.
      if (value) {
        Placement = HotFolderPlacement.Global;
      }
    }
  }

  /// <summary>
  /// Whether the results go back into the hot folder, replacing the original.
  /// </summary>
  public bool SavesBesideOriginal {
    get => Placement == HotFolderPlacement.BesideOriginal;
    set {
      if (value) {
        Placement = HotFolderPlacement.BesideOriginal;
      }
    }
  }

  /// <summary>
  /// Whether the results go to a folder of their own.
  /// </summary>
  public bool SavesToOutputFolder {
    get => Placement == HotFolderPlacement.Folder;
    set {
      // Re-selecting the current placement does not reopen the folder picker or the delete
      // confirmation.
      if (value && Placement != HotFolderPlacement.Folder) {
        Placement = HotFolderPlacement.Folder;
        _enterFolderPair.Fire(default);
      }
    }
  }

  /// <summary>
  /// The folder the results are saved into.
  /// </summary>
  public string? OutputFolder {
    get => _outputFolder;
    private set {
      this.RaiseAndSetIfChanged(ref _outputFolder, value);
      this.RaisePropertyChanged(nameof(CanSave));
    }
  }

  /// <summary>
  /// Lets the user pick the folder the results are saved into.
  /// </summary>
  public ReactiveCommand<RxVoid, RxVoid> ChooseOutputFolderCommand { get; }

  /// <summary>
  /// Whether the name pattern is used at all.
  /// </summary>
  public bool ShowsNamePattern => Placement != HotFolderPlacement.Global;

  /// <summary>
  /// The pattern that would be used with the name left blank, for showing as a placeholder.
  /// </summary>
  public string DefaultNamePattern => new HotFolderOutput(Placement, null, null, HotFolderAfterSuccess.Keep, false)
    .DefaultNamePattern(_globalNamePattern);

  /// <summary>
  /// Output name pattern. Empty string means automatic.
  /// </summary>
  public string NamePattern {
    get => _namePattern;
    set {
      this.RaiseAndSetIfChanged(ref _namePattern, value);
      this.RaisePropertyChanged(nameof(IsNamePatternValid));
      this.RaisePropertyChanged(nameof(CanSave));
    }
  }

  /// <summary>
  /// Whether the pattern is usable. Only checked when it is used.
  /// </summary>
  public bool IsNamePatternValid => _namePattern.Length == 0 || JobOutput.IsValidNamePattern(_namePattern);

  /// <summary>
  /// Whether Done is allowed.
  /// </summary>
  public bool CanSave => Placement switch {
    HotFolderPlacement.Global => true,
    HotFolderPlacement.Folder => _outputFolder != null && IsNamePatternValid,
    _ => IsNamePatternValid,
  };

  /// <summary>
  /// Leaves the original in the folder.
  /// </summary>
  public bool KeepsOriginals {
    get => _afterSuccess == HotFolderAfterSuccess.Keep;
    set {
      if (value) {
        PickAfterSuccess(HotFolderAfterSuccess.Keep);
      }
    }
  }

  /// <summary>
  /// Removes the original from the folder once its result has been saved.
  /// </summary>
  public bool MovesOriginals {
    get => _afterSuccess == HotFolderAfterSuccess.Move;
    set {
      if (value) {
        PickAfterSuccess(HotFolderAfterSuccess.Move);
      }
    }
  }

  /// <summary>
  /// Deletes the original once its result has been saved.
  /// </summary>
  public bool DeletesOriginals {
    get => _afterSuccess == HotFolderAfterSuccess.Delete;
    set {
      // Delete is applied at once and reverted to the previous choice if the confirmation is
      // declined.
      if (!value || _afterSuccess == HotFolderAfterSuccess.Delete) {
        return;
      }

      var before = _afterSuccess;
      SetAfterSuccess(HotFolderAfterSuccess.Delete);
      // The previous value is passed along so a declined confirmation can restore it.
      _confirmDelete.Fire(before);
    }
  }

  /// <summary>
  /// Whether to put a blank separator page between documents in a PDF, for scanners that do not divide on their own.
  /// </summary>
  public bool BlankSeparators {
    get => _blankSeparators;
    set => this.RaiseAndSetIfChanged(ref _blankSeparators, value);
  }

  /// <summary>
  /// The chosen settings.
  /// </summary>
  public HotFolderOutput Output => Placement == HotFolderPlacement.Global
    ? HotFolderOutput.Global with { AfterSuccess = _afterSuccess, BlankSeparators = _blankSeparators }
    : new HotFolderOutput(
        Placement,
        Placement == HotFolderPlacement.Folder ? _outputFolder : null,
        _namePattern.Length == 0 ? null : _namePattern,
        _afterSuccess,
        _blankSeparators);

  private async Task ChooseOutputFolderAsync() {
    var folder = await PickOutputFolder.Handle(RxVoid.Default);
    // A cancelled picker leaves the current folder as it is.
    if (folder != null) {
      OutputFolder = folder;
    }
  }

  private async Task ConfirmDeleteAsync(HotFolderAfterSuccess before) {
    var confirmed = await ConfirmDelete.Handle(RxVoid.Default);
    // Marked as picked whether or not confirmed, so later placement changes stop overriding the
    // choice.
    _afterSuccessPicked = true;
    if (!confirmed) {
      SetAfterSuccess(before);
    }
  }

  private void PickAfterSuccess(HotFolderAfterSuccess afterSuccess) {
    _afterSuccessPicked = true;
    SetAfterSuccess(afterSuccess);
  }

  private void SetAfterSuccess(HotFolderAfterSuccess afterSuccess) {
    _afterSuccess = afterSuccess;
    RaiseAfterSuccessChanged();
  }

  /// <summary>
  /// All three are raised together because they are views of the one after-success value.
  /// </summary>
  private void RaiseAfterSuccessChanged() {
    this.RaisePropertyChanged(nameof(KeepsOriginals));
    this.RaisePropertyChanged(nameof(MovesOriginals));
    this.RaisePropertyChanged(nameof(DeletesOriginals));
  }

  private void RaisePlacementChanged() {
    this.RaisePropertyChanged(nameof(Placement));
    this.RaisePropertyChanged(nameof(UsesOutputSettings));
    this.RaisePropertyChanged(nameof(SavesBesideOriginal));
    this.RaisePropertyChanged(nameof(SavesToOutputFolder));
    this.RaisePropertyChanged(nameof(ShowsNamePattern));
    this.RaisePropertyChanged(nameof(DefaultNamePattern));
    this.RaisePropertyChanged(nameof(CanSave));
  }
}
