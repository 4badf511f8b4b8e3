/*
 * Tests for embedding fonts as PDF objects: TrueType subsets with a ToUnicode CMap, whole fonts
 * with an identity glyph map, CFF and CID-keyed CFF fonts, caller-supplied glyph text, and the CFF
 * INDEX encoding. Each embed call starts numbering objects at a given number. Objekt looks objects
 * up by that number to inspect the dictionaries, streams and CMaps they contain.
 */
using System.Text;
using System.Text.RegularExpressions;
using Wellavik.UI.Text.Fonts;
using Wellavik.UI.Text.Objects;
using Wellavik.UI.Text.Writer;

namespace Wellavik.UI.Text.Tests;

public class EmbedTests
{
    /// <summary>
    /// Single throws unless exactly one object has the given number.
    /// </summary>
    private static PdfObject Objekt(EmbeddedFontResult result, int nummer) => result.Objects.Single(o => o.Id.Number == nummer).Value;

    [Fact]
    public void Truetype_font_embeds_as_a_subset_with_tounicode()
    {
        var font = Schriften.Font(Schriften.DejaVu);
        // The set collapses the two l's, leaving four distinct glyphs.
        var used = font.GlyphIdsForText("Hëllo").ToHashSet();

        // Object numbering starts at 10.
        var result = FontEmbedder.Embed(font, used, 10, compress: true);

        // Five objects are numbered consecutively from 10, and NextObjectNumber is the first one
        // left free.
        Assert.Equal([10, 11, 12, 13, 14], result.Objects.Select(o => o.Id.Number));
        Assert.Equal(15, result.NextObjectNumber);
        // The subset also carries the component glyphs of the composite ë, so it holds more than
        // the used glyphs. It still stays far under the full font's thousand-plus glyphs.
        Assert.InRange(result.SubsetProgram.GlyphCount, used.Count + 2, 10);
        Assert.True(Schriften.HeadChecksumStimmt(result.SubsetProgram.Bytes.Span));
        Assert.True(font.GlyphCount > 1000);
        // Advance widths must survive renumbering. GlyphMap turns each old glyph id into its
        // subset id, for the used glyphs and for ë's components alike.
        foreach (int gid in used.Concat(font.CompositeComponents(font.GidForCodepoint(0xEB))))
            Assert.Equal(font.AdvanceWidth(gid), result.SubsetProgram.AdvanceWidth(result.GlyphMap[gid]));
        int subsetE = result.GlyphMap[font.GidForCodepoint(0xEB)];
        // Inside the subset, the composite ë must point at e's new id, not its old one.
        Assert.Equal(result.GlyphMap[font.GidForCodepoint('e')], result.SubsetProgram.CompositeComponents(subsetE)[0]);
        Assert.Equal("CIDFontType2", ((PdfName)((PdfDictionary)Objekt(result, 11))["Subtype"]).Value);
        Assert.All(result.Objects, o => Assert.NotEmpty(PdfObjectWriter.ToBytes(o.Value)));

        // Object 14 is the ToUnicode CMap. It was written compressed, so it is inflated before
        // reading.
        string cmap = Encoding.Latin1.GetString(PdfTests.Inflate(((PdfStream)Objekt(result, 14)).RawData));
        foreach (var (zeichen, unicode) in new[] { ('H', "0048"), ('ë', "00EB"), ('l', "006C"), ('o', "006F") })
            Assert.Contains($"<{result.GlyphMap[font.GidForCodepoint(zeichen)]:X4}> <{unicode}>", cmap);
    }

    [Fact]
    public void Whole_fonts_keep_an_identity_map()
    {
        var dejaVu = Schriften.Font(Schriften.DejaVu);
        var freeSans = Schriften.Font(Schriften.FreeSans);

        var full = FontEmbedder.EmbedFull(dejaVu, 1);
        // FreeSans has CFF outlines. The test below shows it is embedded whole, not subset.
        var cff = FontEmbedder.Embed(freeSans, freeSans.GlyphIdsForText("Hi").ToArray(), 1);

        Assert.Equal(dejaVu.GlyphCount, full.GlyphMap.Count);
        Assert.All(full.GlyphMap, e => Assert.Equal(e.Key, e.Value));
        // A bfchar block holds at most 100 entries; Ghostscript misreads longer ones.
        string cmap = Encoding.Latin1.GetString(((PdfStream)Objekt(full, 5)).RawData.Span);
        // Captures the entry count that precedes each beginbfchar keyword.
        var bloecke = Regex.Matches(cmap, @"(\d+) beginbfchar").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.True(bloecke.Count > 1);
        Assert.All(bloecke, n => Assert.InRange(n, 1, 100));
        Assert.Same(freeSans, cff.SubsetProgram);
        Assert.All(cff.GlyphMap, e => Assert.Equal(e.Key, e.Value));
        var descriptor = (PdfDictionary)Objekt(cff, 3);
        Assert.Equal("OpenType", ((PdfName)((PdfStream)Objekt(cff, 4)).Dictionary["Subtype"]).Value);
        Assert.True(descriptor.ContainsKey("FontFile3"));
        // CapHeight and Ascent are written as integers taken from FreeSans.
        Assert.Equal((729, 900), (((PdfInteger)descriptor["CapHeight"]).Value, ((PdfInteger)descriptor["Ascent"]).Value));
        // The TrueType subsetter refuses a CFF font.
        Assert.Throws<InvalidDataException>(() => TrueTypeSubsetter.SubsetWithMap(freeSans, [1]));
    }

    [Fact]
    public void Cid_keyed_cff_font_embeds_through_the_cff_subsetter()
    {
        // The second argument of Schrift is passed as 0 here.
        var font = Schriften.Schrift(Schriften.NotoCjk, 0).Font;
        var used = font.GlyphIdsForText("漢字");
        Assert.True(font.IsCidKeyedCff);

        var result = FontEmbedder.Embed(font, used.ToArray(), 1, compress: true);

        var cidFont = (PdfDictionary)Objekt(result, 2);
        var fontFile = (PdfStream)Objekt(result, 4);
        Assert.Equal("CIDFontType0", ((PdfName)cidFont["Subtype"]).Value);
        Assert.Equal("CIDFontType0C", ((PdfName)fontFile.Dictionary["Subtype"]).Value);
        // The CFF subsetter keeps every glyph slot, so the glyph count stays equal to the full
        // font's.
        Assert.Equal(font.GlyphCount, result.SubsetProgram.GlyphCount);
        Assert.True(Schriften.HeadChecksumStimmt(result.SubsetProgram.Bytes.Span));
        var cids = font.CidKeyedGidToCid()!;
        // For a CID-keyed font the map leads from each glyph id to its CID, not to a new glyph id.
        Assert.All(used, gid => Assert.Equal(cids[gid], result.GlyphMap[gid]));
        var charStrings = CffSubsetter.ExtractCharStrings(result.SubsetProgram);
        // In Type 2 charstrings, 14 is the endchar operator. The unused glyph after the first used
        // one is reduced to that single byte.
        Assert.Equal([14], charStrings[used[0] + 1]);
        Assert.True(charStrings[used[0]].Length > 10);
    }

    [Fact]
    public void Cid_keyed_cff_font_takes_the_callers_glyph_text()
    {
        var font = Schriften.Schrift(Schriften.NotoCjk, 0).Font;
        int eins = font.GidForCodepoint('一'), mensch = font.GidForCodepoint('人');

        // The dictionary supplies the text for each glyph, which goes into the ToUnicode CMap in
        // object 5.
        var result = FontEmbedder.Embed(font, [eins, mensch], 1, compress: true, new Dictionary<int, string> { [eins] = "一", [mensch] = "人" });

        string cmap = Encoding.Latin1.GetString(PdfTests.Inflate(((PdfStream)Objekt(result, 5)).RawData));
        // 4E00 and 4EBA are the UTF-16 values of 一 and 人.
        Assert.Contains($"<{result.GlyphMap[eins]:X4}> <4E00>", cmap);
        Assert.Contains($"<{result.GlyphMap[mensch]:X4}> <4EBA>", cmap);
    }

    [Fact]
    public void Cff_index_uses_the_smallest_offset_size()
    {
        // An empty INDEX is just its two-byte count of zero, with no offset size or offsets.
        Assert.Equal([0, 0], CffSubsetter.EncodeIndex([]));
        // Trace: count 0,2, then offset size 1, then offsets 1,3,4 (offsets start at 1), then the
        // data bytes 1,2,3.
        Assert.Equal([0, 2, 1, 1, 3, 4, 1, 2, 3], CffSubsetter.EncodeIndex([[1, 2], [3]]));
        byte[] gross = CffSubsetter.EncodeIndex([new byte[300]]);
        // The end offset 1+300=301 does not fit one byte, so the offset size is 2 and the offsets
        // are 0,1 and 1,45, since 1·256+45=301.
        Assert.Equal([0, 1, 2, 0, 1, 1, 45], gross[..7]);
        // Header 2 + offset size 1 + two offsets of 2 bytes each = 7, followed by the 300 data
        // bytes.
        Assert.Equal(7 + 300, gross.Length);
    }
}
