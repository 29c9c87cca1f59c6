/*
 * ITextBox adds Text to the SkiaSharp integer points from IBoxPoints, and WordType stores its
 * values in a byte.
 */
using SkiaSharp;

namespace Core.Services.Recognition.PpOcr;

internal interface IBoxPoints
{
    SKPointI[] BoxPoints { get; }
}

internal interface ITextBox : IBoxPoints
{
    string Text { get; }
}

internal enum WordType : byte
{
    Cn = 0,
    EnNum = 1,
}
