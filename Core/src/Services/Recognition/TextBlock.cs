using System.Collections.Generic;
using System.Drawing;

namespace Core.Services.Recognition;

/// <summary>
/// テキスト領域。複数の<see cref="TextLine"/>を保持する。<para/>
///
/// １つ以上の<see cref="TextLine"/>で必ず構成されることが保証される。
/// </summary>
/// <param name="Bounds">領域</param>
/// <param name="Role">領域の役割</param>
/// <param name="Lines">領域を構成する行のリスト</param>
public sealed record TextBlock(RectangleF Bounds, BlockRole Role, IReadOnlyList<TextLine> Lines) : PageBlock(Bounds);
