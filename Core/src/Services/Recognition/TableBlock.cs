using System.Collections.Generic;
using System.Drawing;

namespace Core.Services.Recognition;

/// <summary>
/// 表領域。複数の<see cref="TableCell"/>を持つ
/// </summary>
/// <param name="Bounds">領域</param>
/// <param name="Cells">表を構成するセル</param>
public sealed record TableBlock(RectangleF Bounds, IReadOnlyList<TableCell> Cells) : PageBlock(Bounds);
