using System.Drawing;

namespace Core.Services.Recognition;

/// <summary>
/// 図領域
/// </summary>
/// <param name="Bounds">領域</param>
public sealed record FigureBlock(RectangleF Bounds) : PageBlock(Bounds);
