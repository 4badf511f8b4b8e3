/*
 * Tests loading fonts into Schrift from three sources: single TrueType files, a WOFF2 web font,
 * and members of a font collection picked by index. They also cover the shaping cache, and glyph
 * outlines served through IGlyphTypeface. Fonts come from system font directories or test fixtures
 * through the Schriften helpers.
 */
using Wellavik.UI.Media;

namespace Wellavik.UI.Text.Tests;

public class SchriftTests
{
    [Fact]
    public void Schrift_loads_single_fonts_web_fonts_and_collection_members()
    {
        // The collection is read into one buffer so Laden and AnzahlInSammlung can be called on
        // the same bytes with different indices.
        byte[] cjk = File.ReadAllBytes(Schriften.NotoCjk);

        var dejaVu = Schriften.Schrift(Schriften.DejaVu);
        var woff2 = Schriften.Schrift(Schriften.Fixture("DejaVuSans-Latin.woff2"));
        var bold = Schriften.Schrift(Schriften.DejaVuOrdner + "DejaVuSansCondensed-BoldOblique.ttf");
        // Indices 0 and 1 select two members of the collection, which the assertions below expect
        // to report different families.
        var erste = Schrift.Laden(cjk, 0);
        var zweite = Schrift.Laden(cjk, 1);

        // Weight 400 and width class 5 are the regular and normal values of the OS/2 table.
        Assert.Equal(("DejaVu Sans", 400, 5, false), (dejaVu.Familie, dejaVu.Gewicht, dejaVu.Breite, dejaVu.Kursiv));
        // The WOFF2 fixture must decode to the same family and the same advance for 'A' as the
        // plain file, so decompression keeps metrics intact.
        Assert.Equal(("DejaVu Sans", dejaVu.Vorschub(dejaVu.GlyphFuer('A'))), (woff2.Familie, woff2.Vorschub(woff2.GlyphFuer('A'))));
        // Condensed bold oblique gives weight 700, width class 4 (semi-condensed) and the italic
        // flag.
        Assert.Equal((700, 4, true), (bold.Gewicht, bold.Breite, bold.Kursiv));
        Assert.True(Schrift.AnzahlInSammlung(cjk) > 1);
        Assert.Equal(1, Schrift.AnzahlInSammlung(File.ReadAllBytes(Schriften.DejaVu)));
        Assert.StartsWith("Noto Sans CJK", erste.Familie);
        Assert.NotEqual(erste.Familie, zweite.Familie);
        Assert.True(erste.HatZeichen('漢'));
        // An index equal to the member count is one past the end and must throw rather than wrap
        // or clamp.
        Assert.Throws<InvalidDataException>(() => Schrift.Laden(cjk, Schrift.AnzahlInSammlung(cjk)));
        // A single font counts as a collection of one, so index 1 is already out of range.
        Assert.Throws<InvalidDataException>(() => Schrift.Laden(File.ReadAllBytes(Schriften.DejaVu), 1));
    }

    [Fact]
    public void Shaping_results_are_cached_per_string_and_direction()
    {
        var schrift = Schriften.Schrift(Schriften.DejaVu);

        var erste = schrift.Forme(Schriften.Cps("Hallo"), 0);
        // A new list with the same code points checks that the cache compares content, not the
        // list reference.
        var zweite = schrift.Forme(new List<int>(Schriften.Cps("Hallo")), 0);
        schrift.Forme(Schriften.Cps("Hallo"), 1);

        Assert.Same(erste, zweite);
        // Only two real shapings ran, the first call and the one with direction 1; the repeated
        // call was served from the cache.
        Assert.Equal(2, schrift.FormungsAnzahl);
    }

    [Fact]
    public void Glyph_outlines_reach_the_renderer_through_the_typeface()
    {
        IGlyphTypeface dejaVu = Schriften.Schrift(Schriften.DejaVu);
        IGlyphTypeface freeSans = Schriften.Schrift(Schriften.FreeSans);

        var o = dejaVu.Umriss(dejaVu.GlyphFuer('O'));
        var e = dejaVu.Umriss(dejaVu.GlyphFuer('ë'));
        var s = freeSans.Umriss(freeSans.GlyphFuer('S'));

        // 'O' has an outer and an inner contour, both closed, and TrueType outlines use quadratic
        // curves.
        Assert.Equal(2, o.Figures.Count);
        Assert.All(o.Figures, f => Assert.True(f.IsClosed));
        Assert.Contains(o.Figures.SelectMany(f => f.Segments), g => g.Kind == PathSegmentKind.Quadratic);
        // Outlines are cached per glyph, so a second request returns the same instance.
        Assert.Same(o, dejaVu.Umriss(dejaVu.GlyphFuer('O')));
        // 'ë' is composite: its figures are those of 'e' plus those of the diaeresis, merged into
        // one outline.
        Assert.Equal(dejaVu.Umriss(dejaVu.GlyphFuer('e')).Figures.Count + dejaVu.Umriss(dejaVu.GlyphFuer('¨')).Figures.Count, e.Figures.Count);
        Assert.Contains(s.Figures.SelectMany(f => f.Segments), g => g.Kind == PathSegmentKind.Cubic);
        // A space has no contours, and an out-of-range id such as -1 gives an empty outline
        // instead of throwing.
        Assert.Empty(dejaVu.Umriss(dejaVu.GlyphFuer(' ')).Figures);
        Assert.Empty(dejaVu.Umriss(-1).Figures);
        Assert.Equal(4, freeSans.Umriss(0).Figures.Count);
        // the fixture's .notdef has no outline: the box of two figures stands in.
        IGlyphTypeface ohneNotdef = Schriften.Schrift(Schriften.Fixture("DejaVuSans-Latin.ttf"));
        Assert.Equal(2, ohneNotdef.Umriss(0).Figures.Count);
    }
}
