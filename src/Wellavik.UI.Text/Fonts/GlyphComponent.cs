namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// One constituent of a composite glyph: which glyph to draw, where, and under what
/// 2x2 transform. The matrix is the 2.14 fixed-point F2Dot14 ratio set TrueType
/// composites carry, already converted to doubles - these are dimensionless ratios, not
/// size-dependent values, so unlike <see cref="TrueTypeFont"/>'s font-unit decoding there is
/// no per-call conversion left to do here.
/// </summary>
/// <param name="GlyphId">The constituent's glyph index.</param>
/// <param name="Dx">Horizontal translation, font units.</param>
/// <param name="Dy">Vertical translation, font units.</param>
/// <param name="ScaleX">Matrix entry a (and its diagonal d counterpart, <see cref="ScaleY"/>).</param>
/// <param name="Scale01">Matrix entry b.</param>
/// <param name="Scale10">Matrix entry c.</param>
/// <param name="ScaleY">Matrix entry d.</param>
public readonly record struct GlyphComponent(int GlyphId, int Dx, int Dy, double ScaleX = 1.0,
    double Scale01 = 0.0, double Scale10 = 0.0, double ScaleY = 1.0)
{
    /// <summary>True if this entry carries a pure translation with no scaling/skewing.</summary>
    public bool IsIdentity => ScaleX == 1.0 && ScaleY == 1.0 && Scale01 == 0.0 && Scale10 == 0.0;
}
