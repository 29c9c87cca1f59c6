using System.Collections.Generic;
using System.Drawing;

namespace Core.Services.Recognition;

/// <summary>
/// 行領域。複数の<see cref="RecognizedWord"/>を保持する。<para/>
///
/// １つ以上の単語で必ず構成されることが保証される。
/// </summary>
/// <param name="Bounds">既存の表示処理対象になるように、矩形で領域を保持する。<see cref="Quad"/>と異なり軸平行</param>
/// <param name="Quad">行領域</param>
/// <param name="Words">認識結果</param>
public sealed record TextLine(RectangleF Bounds, Quad Quad, IReadOnlyList<RecognizedWord> Words);
