/*
 * Tests for text layout: line wrapping at spaces and inside long words, hard breaks, alignment and
 * paragraph direction, sections with their own size and Kennung, fallback fonts, caret and hit
 * testing, and drawing glyph runs. A shared TextFormatierer lays out text with DejaVu Sans. The
 * tests then check the lines, runs, caret positions and drawn glyph runs it produces.
 */
using Wellavik.UI.Media;

namespace Wellavik.UI.Text.Tests;

public class LayoutTests
{
    private static readonly Schrift DejaVu = Schriften.Schrift(Schriften.DejaVu);
    private static readonly TextFormatierer Formatierer = new();

    /// <summary>
    /// Rebuilds a line's text by counting its start and length in code points, not UTF-16 units.
    /// </summary>
    private static string Zeile(string text, TextZeile zeile)
    {
        int[] cps = Schriften.Cps(text);
        return string.Concat(cps.Skip(zeile.Anfang).Take(zeile.Laenge).Select(char.ConvertFromUtf32));
    }

    [Fact]
    public void Text_wraps_after_spaces_within_the_width()
    {
        const string text = "The quick brown fox jumps over the lazy dog";

        // Size 16 with a maximum width of 120.
        var layout = Formatierer.Formatiere(text, DejaVu, 16, 120);

        Assert.True(layout.Zeilen.Count >= 3);
        // The lines put back together give the whole text, so the spaces at the breaks stay on
        // their lines.
        Assert.Equal(text, string.Concat(layout.Zeilen.Select(z => Zeile(text, z))));
        Assert.All(layout.Zeilen.Skip(1), z => Assert.Equal(' ', text[z.Anfang - 1]));
        Assert.All(layout.Zeilen, z => Assert.InRange(z.Breite, 1, 120));
        Assert.Equal(layout.Zeilen.Max(z => z.Breite), layout.Breite);
        for (int i = 1; i < layout.Zeilen.Count; i++)
            Assert.Equal(layout.Zeilen[i - 1].Oben + layout.Zeilen[i - 1].Hoehe, layout.Zeilen[i].Oben);
        Assert.Equal(layout.Zeilen.Sum(z => z.Hoehe), layout.Hoehe, 6);
    }

    [Fact]
    public void Long_words_break_at_graphemes_and_hard_breaks_end_lines()
    {
        // A single word must break inside itself at width 60. The combining acute stays with its
        // e.
        var lang = Formatierer.Formatiere("Donaudampfschiffahrte\u0301", DejaVu, 16, 60);
        var zwei = Formatierer.Formatiere("a\nb", DejaVu, 16);
        var leer = Formatierer.Formatiere("a\n", DejaVu, 16);
        var crlf = Formatierer.Formatiere("a\r\nb", DejaVu, 16);

        Assert.True(lang.Zeilen.Count > 2);
        Assert.All(lang.Zeilen, z => Assert.True(lang.IstGraphemGrenze(z.Anfang)));
        // CodepointAnzahl - 1 is the index of U+0301, so the last line must not begin at the
        // combining mark.
        Assert.NotEqual(lang.CodepointAnzahl - 1, lang.Zeilen[^1].Anfang);
        // The newline belongs to the line it ends, which makes the first line two code points
        // long.
        Assert.Equal([(0, 2), (2, 1)], zwei.Zeilen.Select(z => (z.Anfang, z.Laenge)));
        // A trailing newline still opens an empty last line.
        Assert.Equal([(0, 2), (2, 0)], leer.Zeilen.Select(z => (z.Anfang, z.Laenge)));
        // CR and LF together end one line and count in its length of 3.
        Assert.Equal([(0, 3), (3, 1)], crlf.Zeilen.Select(z => (z.Anfang, z.Laenge)));
        Assert.Equal(zwei.Zeilen[0].Hoehe, leer.Zeilen[1].Hoehe);
        var nichts = Assert.Single(Formatierer.Formatiere("", DejaVu, 16).Zeilen);
        // Empty text still yields one line, as tall as a line in this font.
        Assert.Equal(leer.Zeilen[0].Hoehe, nichts.Hoehe);
    }

    [Fact]
    public void Empty_text_needs_no_font()
    {
        // With no text, the null font is never touched and the single line has height 0.
        var layout = Formatierer.Formatiere("", [new TextAbschnitt(0, null!, 12)]);

        var zeile = Assert.Single(layout.Zeilen);
        Assert.Equal((0, 0.0), (zeile.Laenge, zeile.Hoehe));
    }

    [Fact]
    public void Lines_align_to_the_paragraph_direction()
    {
        const string text = "aaa aaaaaaaaa";
        var links = Formatierer.Formatiere(text, DejaVu, 16, 100, TextAusrichtung.Links);
        var rechts = Formatierer.Formatiere(text, DejaVu, 16, 100, TextAusrichtung.Rechts);
        var mitte = Formatierer.Formatiere(text, DejaVu, 16, 100, TextAusrichtung.Mitte);
        var hebraeisch = Formatierer.Formatiere("שלום עולם", DejaVu, 16, 200);
        // With infinite width there is no edge to align to, so the end-aligned line stays at X 0.
        var ende = Formatierer.Formatiere(text, DejaVu, 16, double.PositiveInfinity, TextAusrichtung.Ende);
        var absaetze = Formatierer.Formatiere("Hello\nשלום!", DejaVu, 16, 200);

        Assert.All(links.Zeilen, z => Assert.Equal(0, z.X));
        Assert.All(rechts.Zeilen, z => Assert.Equal(100, z.X + z.Breite, 6));
        Assert.All(mitte.Zeilen, z => Assert.Equal(50, z.X + z.Breite / 2, 6));
        Assert.True(hebraeisch.Zeilen[0].RechtsNachLinks);
        // The Hebrew paragraph runs right to left, so its line ends at the right edge of 200.
        Assert.Equal(200, hebraeisch.Zeilen[0].X + hebraeisch.Zeilen[0].Breite, 6);
        Assert.Equal(0, ende.Zeilen[0].X);
        // each paragraph takes its own direction: the Hebrew one after the English one is right to left.
        Assert.Equal([false, true], absaetze.Zeilen.Select(z => z.RechtsNachLinks));
        Assert.Equal(200, absaetze.Zeilen[1].X + absaetze.Zeilen[1].Breite, 6);
        // In the right-aligned left-to-right line, caret 0 sits at the line's left edge, not at
        // the box's.
        Assert.Equal(0, rechts.Caret(0).X - rechts.Zeilen[0].X, 6);
    }

    [Fact]
    public void Sections_carry_their_size_and_kennung_and_are_checked()
    {
        var schrift = DejaVu;
        // Each section gives a length in code points, a font, a size and a Kennung: "klein " is 6
        // code points at 12, and "GROSS" is 5 at 30.
        TextAbschnitt[] abschnitte = [new(6, schrift, 12, 1), new(5, schrift, 30, 2)];

        var layout = Formatierer.Formatiere("klein GROSS", abschnitte);

        var laeufe = layout.Zeilen[0].Laeufe;
        Assert.Equal([(1, 12.0), (2, 30.0)], laeufe.Select(l => (l.Kennung, l.Groesse)));
        // The taller section sets the line height, which equals that of "GROSS" alone at 30.
        Assert.Equal(Formatierer.Formatiere("GROSS", schrift, 30).Hoehe, layout.Hoehe, 6);
        // A size of 0 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => Formatierer.Formatiere("ab", [new TextAbschnitt(2, schrift, 0)]));
        // The section lengths must add up to the text's length, and 1 does not match 2.
        Assert.Throws<ArgumentException>(() => Formatierer.Formatiere("ab", [new TextAbschnitt(1, schrift, 12)]));
        // The sum of 3 and -1 is 2, yet a negative length is refused.
        Assert.Throws<ArgumentException>(() => Formatierer.Formatiere("ab", [new TextAbschnitt(3, schrift, 12), new TextAbschnitt(-1, schrift, 12)]));
        // Unlike empty text, text with content needs a font.
        Assert.Throws<ArgumentNullException>(() => Formatierer.Formatiere("ab", [new TextAbschnitt(2, null!, 12)]));
    }

    [Fact]
    public void Missing_characters_come_from_the_fallback_fonts()
    {
        var bibliothek = new Schriftbibliothek();
        bibliothek.HinzufuegenDatei(Schriften.Noto("SansThai"));
        bibliothek.SetzeErsatzfamilien(["Noto Sans Thai"]);

        var layout = new TextFormatierer(bibliothek).Formatiere("ab สวัสดี", DejaVu, 16);

        var laeufe = layout.Zeilen[0].Laeufe;
        Assert.Equal(["DejaVu Sans", "Noto Sans Thai"], laeufe.Select(l => l.Schrift.Familie));
        // Glyph 0 would be the missing glyph, so none of the Thai characters fell back to it.
        Assert.DoesNotContain(0, laeufe[1].Glyphen.ToArray());
    }

    [Fact]
    public void Caret_moves_over_graphemes_and_hits_lines()
    {
        const string text = "e\u0301\U0001F600x yz";
        // Width 60 forces more than one line.
        var layout = Formatierer.Formatiere(text + " abc", DejaVu, 20, 60);

        Assert.Equal(2, layout.NaechsteGrenze(0));
        Assert.Equal(4, layout.NaechsteGrenze(2));
        // From 2 the next boundary is 4, so 3 lies inside a grapheme.
        Assert.Equal(2, layout.VorigeGrenze(4));
        Assert.Equal(0, layout.VorigeGrenze(2));
        Assert.False(layout.IstGraphemGrenze(3));

        var zweite = layout.Zeilen[1];
        // A point in the vertical middle of the second line, one pixel from the left.
        int mitte = layout.IndexBei(new Point(1, zweite.Oben + zweite.Hoehe / 2));
        Assert.Equal(1, layout.ZeileVon(mitte));
        var x = layout.Caret(5);
        Assert.Equal(0, layout.Caret(0).X);
        Assert.True(x.X > layout.Caret(4).X);
        // One pixel right of caret 4 still hits character 4.
        Assert.Equal(4, layout.ZeichenBei(new Point(layout.Caret(4).X + 1, 1)));
        Assert.Equal(-1, layout.ZeichenBei(new Point(5, -1)));
        // Points above the layout or past its right side hit no character.
        Assert.Equal(-1, layout.ZeichenBei(new Point(500, 1)));

        var auswahl = new List<Rect>();
        layout.Auswahl(0, layout.Laenge, auswahl);
        // Selecting everything gives one rectangle per line.
        Assert.Equal(layout.Zeilen.Count, auswahl.Count);
    }

    [Fact]
    public void Caret_edges_follow_visual_order_in_mixed_text()
    {
        var layout = Formatierer.Formatiere("ab אב", DejaVu, 20);

        Assert.True(layout.Caret(1).X < layout.Caret(2).X);
        // In the Hebrew run, index 4 lies to the left of index 3.
        Assert.True(layout.Caret(3).X > layout.Caret(4).X);
        Assert.True(layout.Caret(4).X > layout.Caret(2).X);
    }

    [Fact]
    public void Layouts_draw_one_glyph_run_per_run_at_the_baseline()
    {
        // Two sections with the same font and size but different Kennungen still make two runs.
        TextAbschnitt[] abschnitte = [new(3, DejaVu, 12, 0), new(3, DejaVu, 12, 5)];
        var layout = Formatierer.Formatiere("abcdef", abschnitte);
        var zeile = layout.Zeilen[0];
        Brush rot = new(), blau = new();

        var dc = new DrawingContext();
        dc.DrawTextLayout(rot, layout, new Point(10, 20));
        // With a list of brushes, this call draws the first run in rot and the second in blau.
        dc.DrawTextLayout([rot, blau], layout, new Point(10, 20));
        dc.DrawGlyphenLauf(blau, zeile.Laeufe[0], new Point(1, 2));

        Assert.Equal(5, dc.Drawn.Count);
        Assert.Equal([rot, rot, rot, blau, blau], dc.Drawn.Select(d => d.Brush));
        // A run's origin is the drawing origin plus the line's X and the run's X, with y at the
        // line's baseline.
        Assert.Equal(new Point(10 + zeile.X + zeile.Laeufe[1].X, 20 + zeile.Grundlinie), dc.Drawn[1].Run.Origin);
        // Drawing the same layout again reuses the same GlyphRun object for the first run.
        Assert.Same(dc.Drawn[0].Run, dc.Drawn[2].Run);
        Assert.Equal(zeile.Laeufe[0].Glyphen.ToArray(), dc.Drawn[4].Run.Glyphs);
        // DrawGlyphenLauf places a single run at exactly the given point, with no line offset
        // added.
        Assert.Equal(new Point(1, 2), dc.Drawn[4].Run.Origin);
    }
}
