/*
 * Backs a preferences pane that lists the folders known to HotFolderWatcher and lets the user add,
 * edit and remove them. The constructor wires the commands, fires an initial load, and subscribes
 * to license, pause and culture changes, registering each for disposal. Add and edit go through
 * two interactions the view must handle: a folder picker and a settings dialog. Changes are
 * written to the watcher before the row list is updated. Folders holds disposable rows, so every
 * path that drops a row also disposes it.
 */
using System.Collections.ObjectModel;
using Core.Queue;
using Core.Services;
using Core.Services.Licensing;
using Core.Localization;
using ReactiveUI;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.Primitives;
namespace Core.ViewModels;

/// <summary>The Preferences → Hot Folders pane (Pro): add/remove watched folders
/// and edit each one's settings. Locked state follows the license; while locked,
/// the add command shows the upsell instead.</summary>
public sealed class HotFoldersPreferencesViewModel : ViewModelBase
{
    private readonly HotFolderWatcher _watcher;
    private readonly ILicenseService _licenses;
    private readonly ILocalizationService _localizer;
    private readonly IUserPreferencesService _preferences;

    private HotFolderPause _pause;

    public HotFoldersPreferencesViewModel(
        HotFolderWatcher watcher,
        ILicenseService licenses,
        IProUpsellService? upsell,
        ILocalizationService localizer,
        IUserPreferencesService preferences)
    {
        _watcher = watcher;
        _licenses = licenses;
        _localizer = localizer;
        _preferences = preferences;

        // IsEmpty is computed from Folders.Count, so every add, remove, replace or clear has to
        // raise its change notification from here.
        Folders.CollectionChanged += (_, _) => this.RaisePropertyChanged(nameof(IsEmpty));

        ShowUpsellCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask(
            () => upsell?.ShowAsync(GatedFeature.HotFolders) ?? Task.CompletedTask));
        AddCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask(AddAsync));
        EditCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask<HotFolderRow>(EditAsync));
        RemoveCommand = this.RegisterDisposable(ReactiveCommand.CreateFromTask<HotFolderRow>(RemoveAsync));
        // Ties ClearRows to the view model's disposal, so rows still in Folders are disposed as
        // well.
        this.RegisterDisposable(Scope.Create(ClearRows));

        // Fired once at construction; rows appear only when GetFoldersAsync completes.
        this.RegisterDisposable(ReactiveCommand.CreateFromTask(LoadAsync))
            .Fire();

        // The license can change while the pane is open (activation, expiry).
        this.RegisterDisposable(licenses.StateChanged.ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(IsLocked))));

        // The pause reason text follows the watcher's pause state and the UI language.
        this.RegisterDisposable(watcher.Pause.ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(pause =>
            {
                // Stored because IsPaused and PauseText are computed from this field on each read.
                _pause = pause;
                this.RaisePropertyChanged(nameof(IsPaused));
                this.RaisePropertyChanged(nameof(PauseText));
            }));
        localizer.CultureChanged += OnCultureChanged;
        this.RegisterDisposable(Scope.Create(() => localizer.CultureChanged -= OnCultureChanged));
    }

    /// <summary>The folders to watch — interactions drive the folder picker and the settings
    /// dialog (both belong to the pane's View).</summary>
    public ObservableCollection<HotFolderRow> Folders { get; } = new();

    public Interaction<RxVoid, string?> PickFolder { get; } = new();

    public Interaction<HotFolderSettingsViewModel, bool> EditSettings { get; } = new();

    public bool IsLocked => !_licenses.CanUse(GatedFeature.HotFolders);

    public bool IsPaused => _pause != HotFolderPause.None;

    /// <summary>
    /// Any other pause value, including None, gives an empty string, so no reason text is shown.
    /// </summary>
    public string PauseText => _pause switch
    {
        HotFolderPause.NeedsBusiness => _localizer.GetString("Preferences.HotFolders.Paused.NeedsBusiness"),
        HotFolderPause.TrialCap => _localizer.Format(
            "Preferences.HotFolders.Paused.TrialCap", 100),
        _ => string.Empty,
    };

    public ReactiveCommand<RxVoid, RxVoid> ShowUpsellCommand { get; }
    public bool IsEmpty => Folders.Count == 0;

    public ReactiveCommand<RxVoid, RxVoid> AddCommand { get; }
    public ReactiveCommand<HotFolderRow, RxVoid> EditCommand { get; }
    public ReactiveCommand<HotFolderRow, RxVoid> RemoveCommand { get; }

    /// <summary>
    /// Falls back to "{name}_ocr" when the preferences service or its pattern is null. The result
    /// is handed to each settings editor.
    /// </summary>
    private string GlobalNamePattern => _preferences?.OutputNamePattern ?? "{name}_ocr";

    private async Task AddAsync()
    {
        // When locked, Unlocked fires the upsell and returns false, so no picker is shown.
        if (!Unlocked()) return;
        var path = await PickFolder.Handle(RxVoid.Default);
        if (path is null) return; // cancelled
        // Counting runs on the thread pool so that a large folder does not block the UI thread
        // while the dialog waits.
        var count = await Task.Run(() => HotFolderWatcher.CountDocuments(path));
        // The editor is disposed when AddAsync returns, after its Output has been read.
        using var editor = new HotFolderSettingsViewModel(
            path, count, HotFolderOutput.Global, GlobalNamePattern);
        if (!await EditSettings.Handle(editor)) return; // cancelled
        await _watcher.AddAsync(path, editor.Output);
        // A full reload rebuilds every row instead of inserting one, so the new folder appears as
        // the watcher returns it.
        await LoadAsync();
    }

    private async Task EditAsync(HotFolderRow row)
    {
        if (!Unlocked()) return;
        // No existing-document count on an edit.
        using var editor = new HotFolderSettingsViewModel(
            row.Path, null, row.Folder.Output, GlobalNamePattern);
        if (!await EditSettings.Handle(editor)) return;
        await _watcher.SetOutputAsync(row.Folder.Id, editor.Output);
        var index = Folders.IndexOf(row);
        if (index >= 0)
        {
            // The row is replaced rather than changed in place. Enabled comes from the row's
            // IsEnabled, so a toggle made on the row survives the new output. If the row has
            // already left Folders, the watcher is still updated but no row changes.
            Folders[index] = Row(row.Folder with { Enabled = row.IsEnabled, Output = editor.Output });
            row.Dispose();
        }
    }

    private async Task LoadAsync()
    {
        var folders = await _watcher.GetFoldersAsync();
        // Clearing after the await keeps the old rows visible until the new list has arrived.
        ClearRows();
        foreach (var folder in folders) Folders.Add(Row(folder));
    }

    private HotFolderRow Row(HotFolder folder)
        => new(folder, _watcher, Unlocked);

    private bool Unlocked()
    {
        if (!IsLocked) return true;
        ShowUpsellCommand.Fire();
        return false;
    }

    private void OnCultureChanged(object? sender, EventArgs e)
        => this.RaisePropertyChanged(nameof(PauseText));

    private async Task RemoveAsync(HotFolderRow row)
    {
        // Removal is not gated by Unlocked, so folders can be removed while locked.
        await _watcher.RemoveAsync(row.Folder.Id);
        Folders.Remove(row);
        row.Dispose();
    }

    private void ClearRows()
    {
        // Each row is disposed before Clear, because Clear drops the only references held here.
        foreach (var row in Folders) row.Dispose();
        Folders.Clear();
    }
}
