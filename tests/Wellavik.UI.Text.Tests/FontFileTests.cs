/*
 * Tests for loading font files: WOFF and WOFF2 fonts must yield the same glyphs, names, cmap,
 * advances and bounds as the TrueType file they came from. WOFF tables must survive an sfnt write
 * and read round trip, and truncated or corrupted files must throw InvalidDataException. Further
 * tests cover text measuring with kerning and supplementary code points, composite glyph parts,
 * and glyph bounds from both glyf and CFF outlines.
 */
using Wellavik.UI.Text.Fonts;

namespace Wellavik.UI.Text.Tests;

public class FontFileTests
{
    [Theory]
    [InlineData("DejaVuSans-Latin.woff")]
    [InlineData("DejaVuSans-Latin.woff2")]
    public void Web_fonts_load_like_the_truetype_file_they_were_made_from(string name)
    {
        // The TrueType fixture is the reference the web fonts are compared against.
        var ttf = Schriften.Font(Schriften.Fixture("DejaVuSans-Latin.ttf"));
        var web = Schriften.Font(Schriften.Fixture(name));

        Assert.Equal(ttf.GlyphCount, web.GlyphCount);
        Assert.Equal("DejaVu Sans", web.FamilyName);
        Assert.Equal("Book", web.SubfamilyName);
        // Sorted by code point so that the two cmaps can be compared entry by entry.
        Assert.Equal(ttf.CmapEntries.OrderBy(e => e.Key), web.CmapEntries.OrderBy(e => e.Key));
        for (int gid = 0; gid < ttf.GlyphCount; gid++)
        {
            Assert.Equal(ttf.AdvanceWidth(gid), web.AdvanceWidth(gid));
            // Both readers must agree on whether the glyph has bounds. Empty glyphs fail on both
            // sides and leave default bounds, which compare equal below.
            Assert.True(GlyphBoundsReader.Create(ttf).TryGetBounds(gid, out var expected) == GlyphBoundsReader.Create(web).TryGetBounds(gid, out var actual));
            Assert.Equal(expected, actual);
        }
    }

    [Fact]
    public void Woff_unpacks_to_tables_that_sfnt_writer_round_trips()
    {
        // Unpack gives back plain sfnt bytes, which ReadTables splits into tagged tables and the
        // sfnt version.
        byte[] sfnt = WoffFont.Unpack(File.ReadAllBytes(Schriften.Fixture("DejaVuSans-Latin.woff")));
        var tables = SfntWriter.ReadTables(sfnt, out uint version);
        var ttf = SfntWriter.ReadTables(File.ReadAllBytes(Schriften.Fixture("DejaVuSans-Latin.ttf")), out _);

        // Writes the unpacked tables out again and reads them back to check the round trip.
        var again = SfntWriter.ReadTables(SfntWriter.Write(version, tables), out uint versionAgain);

        // The version read back shows the unpacked WOFF holds TrueType outlines.
        Assert.Equal(SfntWriter.TrueType, versionAgain);
        Assert.Equal(ttf.Select(t => t.Tag).Order(), tables.Select(t => t.Tag).Order());
        Assert.Equal(tables.Count, again.Count);
        // Only head's checksumAdjustment (bytes 8-11) depends on the file around the table.
        static byte[] Inhalt(string tag, byte[] data) => tag == "head" ? [.. data[..8], .. data[12..]] : data;
        foreach (var (tag, data) in tables)
        {
            Assert.Equal(Inhalt(tag, data), Inhalt(tag, ttf.Single(t => t.Tag == tag).Data));
            Assert.Equal(Inhalt(tag, data), Inhalt(tag, again.Single(t => t.Tag == tag).Data));
        }
    }

    [Fact]
    public void Malformed_files_are_refused()
    {
        byte[] ttf = File.ReadAllBytes(Schriften.DejaVu);
        byte[] woff2 = File.ReadAllBytes(Schriften.Fixture("DejaVuSans-Latin.woff2"));
        byte[] broken = (byte[])woff2.Clone();
        // Flips every bit of one byte near the end of the compressed WOFF2 data.
        broken[^40] ^= 0xFF;

        // Cutting the font at 2000 bytes leaves tables that point past the end.
        Assert.Throws<InvalidDataException>(() => TrueTypeFont.Parse(ttf.AsMemory(0, 2000)));
        Assert.Throws<InvalidDataException>(() => TrueTypeFont.Parse(woff2.AsMemory(0, 200)));
        Assert.Throws<InvalidDataException>(() => TrueTypeFont.Parse(broken));
        Assert.Throws<InvalidDataException>(() => WoffFont.Unpack(File.ReadAllBytes(Schriften.Fixture("DejaVuSans-Latin.woff")).AsSpan(0, 300)));
    }

    [Fact]
    public void Truetype_and_cff_fonts_measure_text()
    {
        var dejaVu = Schriften.Font(Schriften.DejaVu);
        var freeSans = Schriften.Font(Schriften.FreeSans);
        var av = dejaVu.GlyphIdsForText("AV");

        // Kerning pulls A and V together. The sum of the two advances, scaled by size over
        // UnitsPerEm, is therefore wider than the measured text.
        Assert.True(dejaVu.MeasureText("AV", 100) < (dejaVu.AdvanceWidth(av[0]) + dejaVu.AdvanceWidth(av[1])) * 100.0 / dejaVu.UnitsPerEm);
        // U+10300 takes a surrogate pair in the string but yields a single glyph, so three glyph
        // ids come back.
        Assert.Equal([dejaVu.GidForCodepoint('a'), dejaVu.GidForCodepoint(0x10300), dejaVu.GidForCodepoint('b')], dejaVu.GlyphIdsForText("a\U00010300b"));
        Assert.NotEqual(0, dejaVu.GidForCodepoint(0x10300));
        Assert.True(freeSans.HasCffOutlines);
        Assert.Equal("FreeSans", freeSans.FamilyName);
        Assert.True(freeSans.MeasureText("Hello", 10) > 0);
    }

    [Fact]
    public void Composite_glyphs_list_base_and_accent()
    {
        var font = Schriften.Font(Schriften.DejaVu);

        var parts = font.CompositeParts(font.GidForCodepoint(0xEB));

        // ë is built from the e glyph and the diaeresis glyph U+00A8, in that order.
        Assert.Equal([font.GidForCodepoint('e'), font.GidForCodepoint(0xA8)], parts.Select(p => p.GlyphId));
        Assert.Empty(font.CompositeParts(font.GidForCodepoint('e')));
    }

    [Fact]
    public void Glyph_bounds_come_from_glyf_and_cff_programs()
    {
        // DejaVu has glyf outlines and FreeSans has CFF outlines, so both bounds readers are
        // tested.
        foreach (var font in new[] { Schriften.Font(Schriften.DejaVu), Schriften.Font(Schriften.FreeSans) })
        {
            var reader = GlyphBoundsReader.Create(font);

            Assert.True(reader.TryGetBounds(font.GidForCodepoint('H'), out var h));
            // The ranges scale with the em. At 1000 units per em, XMin lies in 0..200, YMax in
            // 500..1000 and YMin in -20..20.
            Assert.InRange(h.XMin, 0, font.UnitsPerEm / 5);
            Assert.InRange(h.YMax, font.UnitsPerEm / 2, font.UnitsPerEm);
            Assert.InRange(h.YMin, -font.UnitsPerEm / 50, font.UnitsPerEm / 50);
            Assert.True(h.XMax > h.XMin);
            // A glyph id equal to GlyphCount is past the last glyph, so there are no bounds.
            Assert.False(reader.TryGetBounds(font.GlyphCount, out _));
        }
    }
}
