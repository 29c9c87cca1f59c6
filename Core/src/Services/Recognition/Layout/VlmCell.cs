namespace Core.Services.Recognition.Layout;

/// <summary>
/// One recognized table cell, with its grid position, span and text.
/// </summary>
internal sealed record VlmCell(int Row, int Column, int RowSpan, int ColumnSpan, string Text);
