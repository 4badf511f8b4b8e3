/*
 * Splits Sara Am into two codepoints, maps every codepoint to its nominal glyph and gives marks no
 * advance. Each above or below mark is then placed against the nearest preceding non-mark glyph.
 * Placement uses the font's mark anchors when MarkPositioning yields an offset; otherwise it uses
 * the glyph bounds or the font's metrics. The optional cluster list receives one source index per
 * output glyph, in output order.
 */
namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Formt Thai: Sara Am zerfällt in Nikhahit und Sara Aa, Ober- und Unterzeichen
/// erhalten keinen Vorschub und werden über die Markenanker der Schrift gesetzt oder,
/// ohne Anker, mittig über bzw. unter den vorangehenden Grundbuchstaben.
/// </summary>
internal sealed class ThaiShaper
{
    private const int SaraAm = 0x0E33;
    private const int Nikhahit = 0x0E4D;
    private const int SaraAa = 0x0E32;

    private readonly TrueTypeFont _font;
    private readonly MarkPositioning? _marks;
    private readonly GlyphBoundsReader _bounds;

    private ThaiShaper(TrueTypeFont font, MarkPositioning? marks)
    {
        _font = font;
        _marks = marks;
        _bounds = GlyphBoundsReader.Create(font);
    }

    public static ThaiShaper For(TrueTypeFont font) =>
        new ThaiShaper(font, MarkPositioning.Build(font, Array.Empty<string>()));

    public ShapedGlyph[] ShapePositioned(IReadOnlyList<int> codepoints) =>
        ShapePositionedTracked(codepoints, null);

    internal ShapedGlyph[] ShapePositionedTracked(IReadOnlyList<int> codepoints, List<int>? cluster)
    {
        ArgumentNullException.ThrowIfNull(codepoints);

        // Sara Am wird zerlegt; beide Teile gehören zum selben Codepunkt.
        List<int> expanded = new(codepoints.Count + 2);
        for (int i = 0; i < codepoints.Count; i++)
        {
            if (codepoints[i] == SaraAm)
            {
                expanded.Add(Nikhahit);
                expanded.Add(SaraAa);
                cluster?.Add(i);
                cluster?.Add(i);
            }
            else
            {
                expanded.Add(codepoints[i]);
                cluster?.Add(i);
            }
        }

        ShapedGlyph[] glyphs = new ShapedGlyph[expanded.Count];
        for (int i = 0; i < expanded.Count; i++)
        {
            int gid = _font.GidForCodepoint(expanded[i]);
            // Marks get zero advance, so after the base glyph the pen already stands at the base's
            // right edge when the mark is drawn.
            glyphs[i] = new ShapedGlyph(gid, IsMark(expanded[i]) ? 0 : _font.AdvanceWidth(gid), 0, 0);
        }

        for (int i = 0; i < expanded.Count; i++)
        {
            bool above = IsAboveMark(expanded[i]);
            if (!above && !IsBelowMark(expanded[i]))
            {
                continue;
            }

            // Walking back over marks makes stacked marks share one base; for example, with a base
            // at 0 and marks at 1 and 2, both marks use basis 0.
            int basis = i - 1;
            while (basis >= 0 && IsMark(expanded[basis]))
            {
                basis--;
            }

            // A mark with no base before it in the run keeps zero offsets.
            if (basis < 0)
            {
                continue;
            }

            int baseGid = glyphs[basis].Glyph;
            int markGid = glyphs[i].Glyph;
            if (_marks != null && _marks.TryOffset(baseGid, markGid, out int dx, out int dy))
            {
                // The anchor offset is measured from the base origin, but the pen already stands
                // after the base, so the base advance is subtracted; dx 300 with advance 600 gives
                // XOffset −300.
                glyphs[i] = glyphs[i] with { XOffset = dx - glyphs[basis].XAdvance, YOffset = dy };
            }
            else
            {
                // Centers the mark over the base; a base advance of 600 and a mark advance of 0
                // give x = −300.
                int x = -(_font.AdvanceWidth(baseGid) / 2) - _font.AdvanceWidth(markGid) / 2;
                int y = above ? AboveOffset(baseGid) : BelowOffset(baseGid);
                glyphs[i] = glyphs[i] with { XOffset = x, YOffset = y };
            }
        }

        return glyphs;
    }

    private int AboveOffset(int baseGid)
    {
        // Empty or degenerate bounds (YMax ≤ YMin) fall back to the font ascent.
        int top = _bounds.TryGetBounds(baseGid, out GlyphBounds bounds) && bounds.YMax > bounds.YMin
            ? bounds.YMax
            : _font.Ascent;
        // The gap is one twentieth of the em, at least 1 unit; for example, UnitsPerEm 1000 gives
        // 50.
        return top + Math.Max(1, _font.UnitsPerEm / 20);
    }

    private int BelowOffset(int baseGid)
    {
        int bottom = _bounds.TryGetBounds(baseGid, out GlyphBounds bounds) && bounds.YMax > bounds.YMin
            ? bounds.YMin
            : 0;
        // The result is clamped so the mark never sits lower than the font descent.
        return Math.Max(bottom - Math.Max(1, _font.UnitsPerEm / 20), _font.Descent);
    }

    private static bool IsMark(int cp) => IsAboveMark(cp) || IsBelowMark(cp);

    private static bool IsAboveMark(int cp) =>
        cp == 0x0E31 || cp is >= 0x0E34 and <= 0x0E37 || cp is >= 0x0E47 and <= 0x0E4E;

    private static bool IsBelowMark(int cp) => cp is >= 0x0E38 and <= 0x0E3A;
}
