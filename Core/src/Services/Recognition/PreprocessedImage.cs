/*
 * Pairs a page image with a 3x2 transform and a dropped flag that defaults to false.
 */
using System.Drawing;
using System.Numerics;

namespace Core.Services.Recognition;

public sealed record PreprocessedImage(PageImage Image, Matrix3x2 ToInput, bool Dropped = false);
