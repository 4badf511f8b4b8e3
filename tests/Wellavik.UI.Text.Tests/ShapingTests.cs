/*
 * Tests that Schrift.Forme and TextFormatierer produce the expected glyphs, clusters and positions
 * for Latin, Arabic, Hebrew, Indic, Southeast Asian and mixed-direction text. The Forme helper
 * shapes a string's code points. The Gesetzt helper lays out one line at a size equal to
 * unitsPerEm, so positions come out in font units. Many expectations are exact glyph ids and
 * coordinates, so they depend on the exact font files read.
 */
using Wellavik.UI.Text.Fonts;

namespace Wellavik.UI.Text.Tests;

public class ShapingTests
{
    /// <summary>
    /// TextShaper.AutoBase lets the shaper take the base direction from the text itself.
    /// </summary>
    private static ShapedGlyph[] Forme(Schrift schrift, string text, int richtung = TextShaper.AutoBase)
        => schrift.Forme(Schriften.Cps(text), richtung);

    [Fact]
    public void Latin_is_kerned_and_takes_ligatures()
    {
        var schrift = Schriften.Schrift(Schriften.DejaVu);

        var av = Forme(schrift, "AV");
        var ffi = Forme(schrift, "ffi");

        // Kerning narrows the AV pair, so the shaped advance of 'A' falls below its plain advance
        // from Vorschub.
        Assert.True(av[0].XAdvance < schrift.Vorschub(av[0].Glyph));
        // The three letters f, f, i collapse to the font's glyph for U+FB03, and the ligature
        // keeps the cluster of its first code point.
        Assert.Equal(schrift.GlyphFuer(0xFB03), Assert.Single(ffi).Glyph);
        Assert.Equal(0, ffi[0].Cluster);
    }

    [Fact]
    public void Arabic_takes_positional_forms_and_lam_alef_in_visual_order()
    {
        var schrift = Schriften.Schrift(Schriften.Noto("NaskhArabic"));
        int[] salam = Schriften.Cps("سلام");

        var glyphen = Forme(schrift, "سلام");
        var lamAlef = Forme(schrift, "لا");

        // initial seen, the lam-alef ligature (lam medial, alef final), isolated meem; right to left.
        Assert.Equal([3, 1, 0], glyphen.Select(g => g.Cluster));
        // In visual order glyph 0 is the final meem, which keeps its plain cmap glyph; the
        // lam-alef ligature and the initial seen must differ from the nominal glyphs of lam and
        // seen.
        Assert.Equal(schrift.GlyphFuer(salam[3]), glyphen[0].Glyph);
        Assert.NotEqual(schrift.GlyphFuer(salam[1]), glyphen[1].Glyph);
        Assert.NotEqual(schrift.GlyphFuer(salam[0]), glyphen[2].Glyph);
        // Lam followed by alef on its own also becomes a single ligature glyph with cluster 0.
        Assert.Single(lamAlef);
        Assert.Equal(0, lamAlef[0].Cluster);
    }

    [Fact]
    public void Hebrew_marks_are_positioned_by_gpos()
    {
        var schrift = Schriften.Schrift(Schriften.Noto("SansHebrew"));
        int[] text = Schriften.Cps("שָׁלוֹם");

        var glyphen = Forme(schrift, "שָׁלוֹם");

        // The seven code points are shin, two marks, lamed, vav, holam and final mem, and each
        // keeps a glyph of its own.
        Assert.Equal(glyphen.Length, text.Length);
        // Right-to-left output starts with the last code point, so the first glyph's cluster is
        // text.Length - 1.
        Assert.Equal(text.Length - 1, glyphen[0].Cluster);
        // Every zero-advance glyph is a mark, and GPOS must have moved it away from the origin.
        Assert.All(glyphen.Where(g => g.XAdvance == 0), g => Assert.True(g.XOffset != 0 || g.YOffset != 0));
        Assert.Equal(3, glyphen.Count(g => g.XAdvance == 0)); // qamats, shin dot, holam
    }

    [Fact]
    public void Devanagari_reorders_the_i_matra_and_forms_the_reph()
    {
        var schrift = Schriften.Schrift(Schriften.Noto("SansDevanagari"));

        var ki = Forme(schrift, "कि");
        var rka = Forme(schrift, "र्क");

        // The i matra is written left of its consonant, so after reordering the matra glyph comes
        // first and ka second.
        Assert.Equal(2, ki.Length);
        Assert.NotEqual(schrift.GlyphFuer(0x0915), ki[0].Glyph);
        Assert.Equal(schrift.GlyphFuer(0x0915), ki[1].Glyph);
        // Ra plus virama before ka forms a reph: two glyphs, ka first, and no plain ra glyph left.
        Assert.Equal(2, rka.Length);
        Assert.Equal(schrift.GlyphFuer(0x0915), rka[0].Glyph);
        Assert.DoesNotContain(rka, g => g.Glyph == schrift.GlyphFuer(0x0930));
    }

    [Theory]
    [InlineData("SansTamil", "கொ தமிழ்")]
    [InlineData("SansBengali", "বাংলা ক্ষ র্ক ৎ")]
    [InlineData("SansMalayalam", "മലയാളം ൽ ക്ക")]
    [InlineData("SansTelugu", "తెలుగు క్క")]
    [InlineData("SansKannada", "ಕನ್ನಡ ಕೊ")]
    [InlineData("SansKhmer", "ខ្មែរ ក្ស")]
    [InlineData("SansMyanmar", "မြန်မာ က္က")]
    public void Brahmic_scripts_shape_to_glyphs_the_font_has(string font, string text)
    {
        // The check is only that shaping yields glyphs and that none of them is glyph 0, the
        // .notdef that unmapped input would fall back to.
        var glyphen = Forme(Schriften.Schrift(Schriften.Noto(font)), text);

        Assert.NotEmpty(glyphen);
        Assert.DoesNotContain(glyphen, g => g.Glyph == 0);
    }

    [Fact]
    public void Tamil_two_part_vowel_splits_around_the_consonant()
    {
        var schrift = Schriften.Schrift(Schriften.Noto("SansTamil"));

        var glyphen = Forme(schrift, "\u0B95\u0BCA");

        // U+0BCA decomposes canonically into U+0BC6 and U+0BBE. The first part is drawn before the
        // consonant and the second after it.
        Assert.Equal([schrift.GlyphFuer(0x0BC6), schrift.GlyphFuer(0x0B95), schrift.GlyphFuer(0x0BBE)], glyphen.Select(g => g.Glyph));
    }

    [Fact]
    public void Thai_splits_sara_am_and_zeroes_mark_advances()
    {
        var schrift = Schriften.Schrift(Schriften.Noto("SansThai"));

        var am = Forme(schrift, "กำ");
        var marks = Forme(schrift, "กิกุ");

        // Sara am (U+0E33) splits into nikhahit and sara aa, so ka plus am gives three glyphs: aa
        // last and the zero-width nikhahit in the middle.
        Assert.Equal(3, am.Length);
        Assert.Equal(schrift.GlyphFuer(0x0E32), am[2].Glyph);
        Assert.Equal(0, am[1].XAdvance);
        Assert.Equal(0, marks[1].XAdvance);
        Assert.Equal(0, marks[3].XAdvance);
        // Marks above and below get no advance, while the base consonant keeps a positive one.
        Assert.True(marks[0].XAdvance > 0);
    }

    // Gesetzt in Schrifteinheiten (Grösse = unitsPerEm): je Glyph (Glyph, x, YOffset) in sichtbarer Reihenfolge.
    private static (int Glyph, int X, int Y)[] Gesetzt(string pfad, string text)
    {
        var schrift = Schriften.Schrift(pfad);
        // Passing UnitsPerEm as the size makes one layout unit equal one font unit, and only the
        // first line is read.
        var zeile = new TextFormatierer().Formatiere(text, schrift, schrift.UnitsPerEm).Zeilen[0];
        // Each glyph's x is the run's X plus its position, truncated to int, and the sign of Y is
        // flipped.
        return [.. zeile.Laeufe.SelectMany(l => Enumerable.Range(0, l.Glyphen.Length)
            .Select(i => (l.Glyphen[i], (int)(l.X + l.Positionen[i].X), (int)-l.Positionen[i].Y)))];
    }

    [Fact]
    public void Thai_marks_sit_on_their_anchors()
    {
        // Each mark lands at the x of its base's anchor rather than after the base's advance.
        Assert.Equal([(29, 0, 0), (92, 598, 0)], Gesetzt(Schriften.Noto("SansThai"), "กิ"));
        Assert.Equal([(80, 0, 0), (103, 591, 0)], Gesetzt(Schriften.Noto("SansThai"), "ปู"));
    }

    [Fact]
    public void Devanagari_marks_are_positioned_by_gpos()
    {
        // Both marks attach to the same base anchor, so they share x = 541.
        Assert.Equal([(25, 0, 0), (69, 541, 0), (6, 541, 0)], Gesetzt(Schriften.Noto("SansDevanagari"), "कुं"));
        Assert.Equal([(25, 0, 0), (71, 541, 0)], Gesetzt(Schriften.Noto("SansDevanagari"), "कृ"));
    }

    [Fact]
    public void Marks_meet_only_the_base_anchors_of_their_own_lookup()
    {
        var kasras = Gesetzt(Schriften.DejaVu, "بِسْمِ الله").Where(g => g.Glyph == 1401);

        // Each kasra takes its offset from a base anchor of its own lookup, giving the two
        // distinct positions listed here.
        Assert.Equal([(3348, -600), (6597, -350)], kasras.Select(g => (g.X, g.Y)));
    }

    [Fact]
    public void Myanmar_syllable_ends_after_an_asat()
    {
        // An asat ends the syllable, so the last two glyphs match those of the following word
        // shaped on its own, with the e sign reordered independently.
        Assert.Equal([5, 8, 381, 372, 29], Gesetzt(Schriften.Noto("SansMyanmar"), "ခင်မေ").Select(g => g.Glyph));
        Assert.Equal([372, 29], Gesetzt(Schriften.Noto("SansMyanmar"), "မေ").Select(g => g.Glyph));
    }

    [Fact]
    public void Hebrew_pairs_are_kerned_in_logical_order()
    {
        // yod + tav: the pair (yod, tav) of the kern lookup narrows the gap by 20 units; (tav, yod) would give 14.
        Assert.Equal([(107, 0, 0), (138, 665, 0)], Gesetzt(Schriften.Noto("SansHebrew"), "ית"));
    }

    [Fact]
    public void Fonts_take_the_lookups_of_the_default_language_systems_and_the_new_indic_tags()
    {
        // ನ್ನ: blwf of knd2 joins virama + na behind the base; knda's (na + virama) put it in front.
        Assert.Equal([23, 42, 115, 35], Gesetzt(Schriften.Noto("SansKannada"), "ಕನ್ನಡ").Select(g => g.Glyph));
        // ल: the locl of the Marathi language system (glyph 580) is not for every Devanagari text.
        Assert.Equal([54], Gesetzt(Schriften.Noto("SansDevanagari"), "ल").Select(g => g.Glyph));
    }

    /// <summary>
    /// The mixed-direction sample covers a Latin word, a Hebrew word and digits in one paragraph.
    /// </summary>
    [Fact]
    public void Mixed_directions_come_in_visual_order_with_clusters()
    {
        var glyphen = Forme(Schriften.Schrift(Schriften.DejaVu), "abc שלום 123");

        // In the left-to-right paragraph the space between the Hebrew word and the digits resolves
        // right to left. Hebrew, space and digits therefore reverse together, while the digits
        // keep their own order: 9, 10, 11, then 8 down to 4.
        Assert.Equal([0, 1, 2, 3, 9, 10, 11, 8, 7, 6, 5, 4], glyphen.Select(g => g.Cluster));
    }
}
