using System.Drawing;

namespace Core.Services.Recognition;

/// <summary>
/// <see cref="Page"/>に含まれる要素
/// </summary>
/// <param name="Bounds">領域</param>
public abstract record PageBlock(RectangleF Bounds);
