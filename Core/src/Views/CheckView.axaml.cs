using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Core.Platform;
using Core.ViewModels;

namespace Core.Views;

/// <summary>
/// Check: one word at a time on its line of the page, decided with the typed text or one of its
/// readings, skipped or undone, with the other places the same spelling stands.
/// </summary>
public partial class CheckView : ContentPage
{
    private CheckViewModel? _viewModel;

    public CheckView()
    {
        InitializeComponent();
        // Tunnelled, so Tab and Enter are seen before the word box and the focus handling use them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelChanged;
        }
        _viewModel = DataContext as CheckViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelChanged;
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        FocusWord();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each new word is put in the box selected, so typing replaces it at once.
        if (e.PropertyName == nameof(CheckViewModel.Text))
        {
            FocusWord();
        }
    }

    private void FocusWord() => Dispatcher.UIThread.Post(() =>
    {
        if (WordBox.IsEffectivelyVisible)
        {
            WordBox.Focus(NavigationMethod.Tab);
            WordBox.SelectAll();
        }
        else
        {
            // The finished page's Done, so the page still sees Enter and Escape.
            DoneButton.Focus(NavigationMethod.Tab);
        }
    }, DispatcherPriority.Loaded);

    /// <summary>The word box still holds the reading as it was put there, untouched and selected.</summary>
    private bool Untouched => !WordBox.IsFocused
        || (WordBox.Text ?? "") == (_viewModel?.Text ?? "") && WordBox.SelectedText == (WordBox.Text ?? "");

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel is not { } vm)
        {
            return;
        }

        var command = AppKeyboardShortcuts.Current.CommandModifier;
        if (e.KeyModifiers == KeyModifiers.None)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    _ = PageNavigation.GoBackAsync(this);
                    return;
                case Key.Enter:
                    e.Handled = vm.IsFinished
                        ? Back()
                        : PageNavigation.Run(vm.DecideCommand, vm.EditText);
                    return;
                case Key.Tab:
                    e.Handled = PageNavigation.Run(vm.SkipCommand);
                    return;
                case Key.Space when vm.Others.Count > 0 && Untouched:
                    // All the other places are switched together: off when any is on.
                    var include = !vm.Others.Any(other => other.IsIncluded);
                    foreach (var other in vm.Others)
                    {
                        other.IsIncluded = include;
                    }
                    e.Handled = true;
                    return;
            }

            // 1 to 9 pick a reading, while the word box hasn't been typed into.
            if (vm.HasReadings && Untouched && Reading(e.Key) is { } reading)
            {
                var text = reading switch { 1 => vm.Text, 2 => vm.SecondReading, _ => null };
                e.Handled = text is not null && PageNavigation.Run(vm.DecideCommand, text);
            }
            return;
        }

        // The box's own undo first, the last decision's once it has none.
        if (e.KeyModifiers == command && e.Key == Key.Z && !(WordBox.IsFocused && WordBox.CanUndo))
        {
            e.Handled = PageNavigation.Run(vm.UndoCommand);
        }
    }

    private static int? Reading(Key key) => key switch
    {
        >= Key.D1 and <= Key.D9 => key - Key.D0,
        >= Key.NumPad1 and <= Key.NumPad9 => key - Key.NumPad0,
        _ => null,
    };

    private bool Back()
    {
        _ = PageNavigation.GoBackAsync(this);
        return true;
    }

    private async void OnBackClick(object? sender, RoutedEventArgs e)
    {
        await PageNavigation.GoBackAsync(this);
    }
}
