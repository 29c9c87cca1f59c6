/*
 * Pairs a rectangle with a layout class and a score as one immutable record.
 */
using System.Drawing;

namespace Core.Services.Recognition.Layout;

internal sealed record LayoutRegion(RectangleF Bounds, LayoutClass Class, float Score);
