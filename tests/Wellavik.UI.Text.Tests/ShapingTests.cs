using Wellavik.UI.Text.Fonts;

namespace Wellavik.UI.Text.Tests;

public class ShapingTests
{
    private static ShapedGlyph[] Forme(Schrift schrift, string text, int richtung = TextShaper.AutoBase)
        => schrift.Forme(Schriften.Cps(text), richtung);

    [Fact]
    public void Latin_is_kerned_and_takes_ligatures()
    {
        var schrift = Schriften.Schrift(Schriften.DejaVu);

        var av = Forme(schrift, "AV");
        var ffi = Forme(schrift, "ffi");

        Assert.True(av[0].XAdvance < schrift.Vorschub(av[0].Glyph));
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
        Assert.Equal(schrift.GlyphFuer(salam[3]), glyphen[0].Glyph);
        Assert.NotEqual(schrift.GlyphFuer(salam[1]), glyphen[1].Glyph);
        Assert.NotEqual(schrift.GlyphFuer(salam[0]), glyphen[2].Glyph);
        Assert.Single(lamAlef);
        Assert.Equal(0, lamAlef[0].Cluster);
    }

    [Fact]
    public void Hebrew_marks_are_positioned_by_gpos()
    {
        var schrift = Schriften.Schrift(Schriften.Noto("SansHebrew"));
        int[] text = Schriften.Cps("שָׁלוֹם");

        var glyphen = Forme(schrift, "שָׁלוֹם");

        Assert.Equal(glyphen.Length, text.Length);
        Assert.Equal(text.Length - 1, glyphen[0].Cluster);
        Assert.All(glyphen.Where(g => g.XAdvance == 0), g => Assert.True(g.XOffset != 0 || g.YOffset != 0));
        Assert.Equal(3, glyphen.Count(g => g.XAdvance == 0)); // qamats, shin dot, holam
    }

    [Fact]
    public void Devanagari_reorders_the_i_matra_and_forms_the_reph()
    {
        var schrift = Schriften.Schrift(Schriften.Noto("SansDevanagari"));

        var ki = Forme(schrift, "कि");
        var rka = Forme(schrift, "र्क");

        Assert.Equal(2, ki.Length);
        Assert.NotEqual(schrift.GlyphFuer(0x0915), ki[0].Glyph);
        Assert.Equal(schrift.GlyphFuer(0x0915), ki[1].Glyph);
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
        var glyphen = Forme(Schriften.Schrift(Schriften.Noto(font)), text);

        Assert.NotEmpty(glyphen);
        Assert.DoesNotContain(glyphen, g => g.Glyph == 0);
    }

    [Fact]
    public void Tamil_two_part_vowel_splits_around_the_consonant()
    {
        var schrift = Schriften.Schrift(Schriften.Noto("SansTamil"));

        var glyphen = Forme(schrift, "\u0B95\u0BCA");

        Assert.Equal([schrift.GlyphFuer(0x0BC6), schrift.GlyphFuer(0x0B95), schrift.GlyphFuer(0x0BBE)], glyphen.Select(g => g.Glyph));
    }

    [Fact]
    public void Thai_splits_sara_am_and_zeroes_mark_advances()
    {
        var schrift = Schriften.Schrift(Schriften.Noto("SansThai"));

        var am = Forme(schrift, "กำ");
        var marks = Forme(schrift, "กิกุ");

        Assert.Equal(3, am.Length);
        Assert.Equal(schrift.GlyphFuer(0x0E32), am[2].Glyph);
        Assert.Equal(0, am[1].XAdvance);
        Assert.Equal(0, marks[1].XAdvance);
        Assert.Equal(0, marks[3].XAdvance);
        Assert.True(marks[0].XAdvance > 0);
    }

    [Fact]
    public void Mixed_directions_come_in_visual_order_with_clusters()
    {
        var glyphen = Forme(Schriften.Schrift(Schriften.DejaVu), "abc שלום 123");

        Assert.Equal([0, 1, 2, 3, 9, 10, 11, 8, 7, 6, 5, 4], glyphen.Select(g => g.Cluster));
    }
}
