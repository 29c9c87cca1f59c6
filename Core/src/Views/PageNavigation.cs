using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace Core.Views;

/// <summary>
/// Moving between the pages of the main view, and running a page's commands from its keys: a view
/// model's page is pushed onto the navigation, and the interaction that asked for it completes once
/// the page has been left for good.
/// </summary>
public static class PageNavigation
{
    /// <summary>
    /// Runs <paramref name="command"/> when it can run; whether it ran, so a key that did nothing is
    /// left to other handlers.
    /// </summary>
    public static bool Run(ICommand command, object? parameter = null)
    {
        if (!command.CanExecute(parameter))
        {
            return false;
        }

        command.Execute(parameter);
        return true;
    }

    /// <summary>
    /// Shows <paramref name="page"/> bound to the interaction's view model on top of
    /// <paramref name="navigation"/>, and completes the interaction once the page is gone from it;
    /// the view model, which lives as long as its page, is disposed then.
    /// </summary>
    public static async Task PushAsync<TViewModel>(IInteractionContext<TViewModel, RxVoid> context,
        INavigation? navigation, Page page)
    {
        var viewModel = context.Input;
        if (navigation is null)
        {
            // Nowhere to show it: the view model is let go at once.
            (viewModel as IDisposable)?.Dispose();
            context.SetOutput(RxVoid.Default);
            return;
        }

        var left = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Called after every change of the stack; the page has been left for good once the stack no
        // longer holds it. Posted, so the stack is read after the navigation has updated it.
        void Changed() => Dispatcher.UIThread.Post(() =>
        {
            if (!navigation.NavigationStack.Contains(page))
            {
                left.TrySetResult();
            }
        });
        void OnNavigatedFrom(object? sender, NavigatedFromEventArgs e) => Changed();
        void OnPagesChanged(object? sender, EventArgs e) => Changed();

        page.DataContext = viewModel;
        page.NavigatedFrom += OnNavigatedFrom;
        var multi = navigation as MultiPage;
        if (multi is not null)
        {
            multi.PagesChanged += OnPagesChanged;
        }

        try
        {
            await navigation.PushAsync(page);
            await left.Task;
        }
        finally
        {
            page.NavigatedFrom -= OnNavigatedFrom;
            if (multi is not null)
            {
                multi.PagesChanged -= OnPagesChanged;
            }
            page.DataContext = null;
            (viewModel as IDisposable)?.Dispose();
            context.SetOutput(RxVoid.Default);
        }
    }

    /// <summary>
    /// Leaves <paramref name="page"/> for the one under it, when it is the page on top of a
    /// navigation that has one to go back to.
    /// </summary>
    public static async Task GoBackAsync(Page page)
    {
        if (page.Navigation is { CanGoBack: true } navigation && navigation.NavigationStack.LastOrDefault() == page)
        {
            await navigation.PopAsync();
        }
    }
}
