namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Ein geformtes Glyph: Glyphnummer, Vorschub, horizontaler und vertikaler Versatz
/// sowie der Index des erzeugenden Codepunkts im Urtext (<see cref="Cluster"/>).
/// </summary>
internal readonly record struct ShapedGlyph(int Glyph, int XAdvance, int XOffset, int YOffset, int Cluster = 0)
{
}
