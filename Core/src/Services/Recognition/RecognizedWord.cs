using System.Drawing;

namespace Core.Services.Recognition;

/// <summary>
/// 認識結果を表す
/// </summary>
/// <param name="Text">認識結果のテキスト</param>
/// <param name="Bounds">既存の表示処理対象になるように、矩形で領域を保持する。<see cref="Quad"/>と異なり軸平行</param>
/// <param name="Quad">認識結果単語を示す領域</param>
/// <param name="Confidence">認識結果の信頼度 0.0〜1.0（認識を行った場合のみ存在し、それ以外のケースでは等しく<see langword="null"/>）</param>
/// <param name="SecondReading">認識処理の途中結果の別の候補（もし存在しなかった場合は<see langword="null"/>）</param>
public sealed record RecognizedWord(string Text, RectangleF Bounds, Quad Quad, float? Confidence, string SecondReading = null);
