using Avalonia.Controls;

namespace Core.Views;

/// <summary>The main window: its data context is the <see cref="ViewModels.MainViewModel"/> and its content the <see cref="MainView"/>.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
