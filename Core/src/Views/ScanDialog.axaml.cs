namespace Core.Views;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Core.ViewModels;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;

public partial class ScanDialog : Window
{
    private readonly ScanDialogViewModel? _scan;
    private readonly MultipleDisposable _onClosed = new();

    /// <summary>
    /// this constructor leaves _scan null, which is why every use of it below is null-conditional
    /// </summary>
    public ScanDialog()
    {
        InitializeComponent();
    }

    public ScanDialog(ScanDialogViewModel scan)
    {
        _scan = scan;
        DataContext = scan;

        InitializeComponent();

        // the scan runs async so the dialog stays interactive. move focus to the
        // dialog when a scan starts so a stray Space/Enter doesn't hit whatever
        // control had focus
        _onClosed.Add(scan.ScanCommand.IsExecuting.ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(scanning =>
        {
            if (scanning)
            {
                DialogRoot.Focus();
            }
        }));

        // the queue is appended back on the main thread, so accept once it's done
        _onClosed.Add(scan.ScanCommand.ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(scanned =>
        {
            // the result is observed on the main thread after the scan ends, so the window may
            // already be closed by then; only close while it's still shown
            if (scanned && IsVisible)
            {
                Close(true);
            }
        }));
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        DialogRoot.Focus();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Cancel();
            // mark the key handled before base runs so Escape isn't also acted on further along
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    // cancel whatever's in flight so ScanCommand unwinds even when the window
    // closes on its own, e.g. when the main window is shut down under the dialog
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        _scan?.CancelScan();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // drop both ScanCommand subscriptions so the view model can't focus or close this window
        // after it's gone
        _onClosed.Dispose();
        base.OnClosed(e);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Cancel();

    private void Cancel()
    {
        // the first Cancel or Escape only stops a running scan; a second one closes the dialog
        // with false
        if (_scan?.IsScanning == true)
        {
            _scan.CancelScan();
        }
        else
        {
            Close(false);
        }
    }
}
