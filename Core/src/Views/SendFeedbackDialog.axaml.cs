/*
 * Shows a feedback window that closes when the view model's submit command emits, when Cancel is
 * clicked or when Escape is pressed; closing disposes the submit subscription and a disposable
 * view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Core.Services.Feedback;
using Core.ViewModels;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;

namespace Core.Views;

public partial class SendFeedbackDialog : Window
{
    private readonly MultipleDisposable _onClosed = new();
    /// <summary>
    /// Leaves DataContext unset and subscribes to nothing.
    /// </summary>
    public SendFeedbackDialog() => InitializeComponent();

    public SendFeedbackDialog(SendFeedbackViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        // Each emission closes the window; ObserveOn runs Close on the UI thread.
        _onClosed.Add(viewModel.SubmitCommand
            .ObserveOn(ReactiveUI.RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => Close()));
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marks Escape handled before base processing.
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _onClosed.Dispose();
        // The window disposes its view model when it closes.
        if (DataContext is IDisposable disposable)
        {
            disposable.Dispose();
        }

        base.OnClosed(e);
    }
}
