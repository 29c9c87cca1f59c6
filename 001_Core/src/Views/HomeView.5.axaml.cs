using Avalonia.Controls;

namespace Core.Views;

public partial class HomeView : ContentPage
{
}
