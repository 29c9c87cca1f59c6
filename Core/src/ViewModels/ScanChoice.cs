namespace Core.ViewModels;

/// <summary>
/// One choice offered by the scanner service. The value is what the scanner service acts on; the label is
/// what the viewmodel shows. Keeping them together lets the viewmodels show a list of labels while the scanner
/// service keeps the values behind it.
/// </summary>
public sealed record ScanChoice<T>(T Value, string Label)
{
    /// <summary>
    /// Returns the label so controls that display items through ToString show the label rather than
    /// the record text.
    /// </summary>
    public override string ToString() => Label;
}
