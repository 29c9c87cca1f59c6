using System.Collections.Generic;
using System.Drawing;

namespace Core.Services.Recognition;

/// <summary>
/// 表の単位領域
/// </summary>
/// <param name="Bounds">領域</param>
/// <param name="Row">行番号（0〜）</param>
/// <param name="Column">列番号（0〜）</param>
/// <param name="RowSpan">列方向に存在するセルの数（通常１）</param>
/// <param name="ColumnSpan">行方向に存在するセルの数（通常１）</param>
/// <param name="Lines">セルに含まれるテキスト行（通常１つ）</param>
public sealed record TableCell(RectangleF Bounds, int Row, int Column, int RowSpan, int ColumnSpan, IReadOnlyList<TextLine> Lines);
