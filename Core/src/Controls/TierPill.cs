using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Core.Controls;

/// <summary>
/// A small rounded label naming a licence tier, such as the Free tier a watermarked output was
/// written under.
/// </summary>
public sealed class TierPill : Border
{
	public static readonly StyledProperty<string?> TextProperty =
		AvaloniaProperty.Register<TierPill, string?>(nameof(Text));

	private readonly TextBlock _text = new()
	{
		FontSize = 10,
		FontWeight = FontWeight.SemiBold,
		VerticalAlignment = VerticalAlignment.Center,
	};

	public TierPill()
	{
		Classes.Add("tierPill");
		CornerRadius = new CornerRadius(8);
		Padding = new Thickness(6, 1);
		VerticalAlignment = VerticalAlignment.Center;
		BorderThickness = new Thickness(1);
		this.Bind(BorderBrushProperty, this.GetResourceObservable("AccentBrush"));
		_text.Bind(TextBlock.ForegroundProperty, _text.GetResourceObservable("AccentBrush"));
		Child = _text;
	}

	public string? Text
	{
		get => GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == TextProperty)
			_text.Text = Text;
	}
}
