/*
 * Builds the five indirect PDF objects that embed a font as a Type0 composite font with Identity-H
 * encoding: the Type0 font dictionary, its CID font descendant, the font descriptor, the font
 * program stream and a ToUnicode CMap stream. Build numbers these objects consecutively from the
 * given start and links them by reference, so the caller reserves five numbers and continues at
 * the number returned in the result. For CID-keyed CFF fonts, a GID-to-CID table redirects the
 * widths and the ToUnicode codes to CIDs; otherwise every code equals the glyph index.
 * ComposeBaseFont, SubsetTag and SanitizePdfName produce the shared BaseFont name, and
 * BuildToUnicode uses Utf16BeHex to write the CMap text.
 */
using Wellavik.UI.Text.Filters;
using Wellavik.UI.Text.Objects;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Bettet ein <see cref="TrueTypeFont"/> als <b>Type0</b>-Font mit CIDFontType2- bzw.
/// CIDFontType0-Nachfahre ein.
/// </summary>
/// <remarks>
/// Es entsteht ein Objektcluster: Font-Dictionary → CID-Font-Dictionary → FontDescriptor →
/// Font-Datei-Stream, dazu die ToUnicode-CMap. Die Kodierung ist Identity-H.
/// </remarks>
public static class Type0FontBuilder
{
    /// <summary>PDF-Basisschriftname, wenn die Schrift keinen verwendbaren PostScript-Namen hat.</summary>
    private const string BaseFont = "WellavikTTF";

    /// <summary>
    /// Baut den Objektcluster für eine Schrift ab der gegebenen Startnummer (fünf Objektnummern je Cluster).
    /// </summary>
    public static EmbeddedFont Build(TrueTypeFont font, int firstObjectNumber,
        bool compress = false,
        IReadOnlyDictionary<int, string>? glyphToText = null)
    {
        ArgumentNullException.ThrowIfNull(font);

        // Einheitlicher PDF-Schriftname (Subset-Tag + PostScript-Name).
        string baseFont = ComposeBaseFont(font);

        // The slots are fixed: font dictionary at n, descendant at n+1, descriptor at n+2, font
        // file at n+3 and ToUnicode at n+4. All references below depend on this layout. For
        // example, a start of 10 uses objects 10 to 14 and returns 15 as the next free number.
        var fontObj = new PdfObjectId(firstObjectNumber, 0);
        var descendantObj = new PdfObjectId(firstObjectNumber + 1, 0);
        var descriptorObj = new PdfObjectId(firstObjectNumber + 2, 0);
        var streamObj = new PdfObjectId(firstObjectNumber + 3, 0);
        var toUnicodeObj = new PdfObjectId(firstObjectNumber + 4, 0);

        // Example: with UnitsPerEm 2048 the scale is about 0.48828, so an advance of 1229 becomes
        // 600.07, which Scaled rounds to 600.
        double scale = 1000.0 / font.UnitsPerEm; // 1 em → 1000 PDF-Einheiten

        // CID-zu-GID-Abbildung: bei CID-keyed-CFF tragen die W-Tabelle und die ToUnicode-CMap
        // die CID der Glyphe statt des Glyph-Index.
        var gidToCid = font.CidKeyedGidToCid();
        int Scaled(int gs) => (int)System.Math.Round(gs * scale);
        // If there is no table, or the GID lies outside it, the GID itself is used as the code.
        int CodeForGid(int gid) => gidToCid is null || gid < 0 || gid >= gidToCid.Count ? gid : gidToCid[gid];

        // CIDSystemInfo: bei CID-keyed-CFF aus der Schrift, sonst Adobe-Identity-0.
        (string Registry, string Ordering, int Supplement)? cidSystemInfo = gidToCid is null
            ? null : font.CidSystemInfo();
        // Registry and Ordering are written as ASCII literal strings. Without CID-keyed CFF, the
        // Adobe/Identity/0 system info goes with the Identity-H encoding.
        PdfDictionary cidSystemInfoObject = cidSystemInfo.HasValue
            ? new PdfDictionary
            {
                ["Registry"] = new PdfString(System.Text.Encoding.ASCII.GetBytes(cidSystemInfo.Value.Registry), false),
                ["Ordering"] = new PdfString(System.Text.Encoding.ASCII.GetBytes(cidSystemInfo.Value.Ordering), false),
                ["Supplement"] = new PdfInteger(cidSystemInfo.Value.Supplement),
            }
            : new PdfDictionary
            {
                ["Registry"] = new PdfString("Adobe"u8.ToArray(), false),
                ["Ordering"] = new PdfString("Identity"u8.ToArray(), false),
                ["Supplement"] = new PdfInteger(0),
            };

        // /W-Tabelle: bei CID-keyed-CFF ein Eintrag je Glyphe unter ihrer CID, sonst eine
        // zusammenhängende Liste ab CID 0.
        PdfArray wArray;
        // CIDs need not be contiguous, so each glyph gets its own "cid [width]" pair. For example,
        // glyph 3 mapped to CID 120 with width 500 produces 120 [500].
        if (gidToCid is not null)
        {
            wArray = [];
            for (int gid = 0; gid < font.GlyphCount; gid++)
            {
                wArray.Add(new PdfInteger(CodeForGid(gid)));
                wArray.Add(new PdfArray { new PdfInteger(Scaled(font.AdvanceWidth(gid))) });
            }
        }
        else
        {
            var widths = new PdfArray();
            for (int gid = 0; gid < font.GlyphCount; gid++)
                widths.Add(new PdfInteger(Scaled(font.AdvanceWidth(gid))));
            // This is a single run starting at 0, so the i-th width belongs to code i.
            wArray = [new PdfInteger(0), widths]; // [0 [w0 w1 …]] — GID/CID 0 = .notdef
        }

        // glyf-Outlines → CIDFontType2 (FontFile2), CFF-Outlines → CIDFontType0 (FontFile3).
        bool cffOutlines = font.HasCffOutlines;

        // The Subtype follows the outline format. DW takes glyph 0's width as the default for any
        // code that W does not list.
        var cidFont = new PdfDictionary
        {
            ["Type"] = new PdfName("Font"),
            ["Subtype"] = new PdfName(cffOutlines ? "CIDFontType0" : "CIDFontType2"),
            ["BaseFont"] = new PdfName(baseFont),
            ["CIDSystemInfo"] = cidSystemInfoObject,
            ["FontDescriptor"] = new PdfReference(descriptorObj.Number, 0),
            ["DW"] = new PdfInteger(Scaled(font.AdvanceWidth(0))),
            ["W"] = wArray,
        };
        // Only the TrueType-outline descendant gets CIDToGIDMap Identity; the CIDFontType0 variant
        // has no such entry.
        if (!cffOutlines)
            cidFont["CIDToGIDMap"] = new PdfName("Identity"); // CID = GID (bei glyf-Outlines)

        // Flags 32 sets only the nonsymbolic bit. ItalicAngle 0 and StemV 80 are fixed values.
        // CapHeight falls back to Ascent when the font reports 0. The font-file key matches the
        // Subtype chosen above.
        var descriptor = new PdfDictionary
        {
            ["Type"] = new PdfName("FontDescriptor"),
            ["FontName"] = new PdfName(baseFont),
            // Nonsymbolic (Bit 6 = 32).
            ["Flags"] = new PdfInteger(32),
            ["FontBBox"] = new PdfArray
            {
                new PdfInteger(Scaled(font.FontBBox.XMin)), new PdfInteger(Scaled(font.FontBBox.YMin)),
                new PdfInteger(Scaled(font.FontBBox.XMax)), new PdfInteger(Scaled(font.FontBBox.YMax)),
            },
            ["ItalicAngle"] = new PdfInteger(0),
            ["Ascent"] = new PdfInteger(Scaled(font.Ascent)),
            ["Descent"] = new PdfInteger(Scaled(font.Descent)),
            ["CapHeight"] = new PdfInteger(Scaled(font.CapHeight != 0 ? font.CapHeight : font.Ascent)),
            ["StemV"] = new PdfInteger(80),
            [cffOutlines ? "FontFile3" : "FontFile2"] = new PdfReference(streamObj.Number, 0),
        };

        // Eingebettetes Programm: bei CID-keyed-CFF nur die CFF-Tabelle (CIDFontType0C),
        // bei übrigen CFF-Schriften die ganze OpenType-Datei, sonst das TrueType-Programm mit /Length1.
        System.ReadOnlyMemory<byte> fontFileData;
        PdfDictionary fontFileDict;
        // This branch requires the CFF table to lie wholly inside the font bytes. If the table is
        // missing or out of range, a CFF font falls through to the OpenType branch and any other
        // font to the TrueType branch.
        if (gidToCid is not null && font.TryGetTable("CFF ", out int cffOffset, out int cffLength)
            && cffOffset >= 0 && cffLength > 0 && cffOffset + cffLength <= font.Bytes.Length)
        {
            fontFileData = font.Bytes.Slice(cffOffset, cffLength);
            fontFileDict = new PdfDictionary { ["Subtype"] = new PdfName("CIDFontType0C") };
        }
        else if (cffOutlines)
        {
            fontFileData = font.Bytes;
            fontFileDict = new PdfDictionary { ["Subtype"] = new PdfName("OpenType") };
        }
        else
        {
            fontFileData = font.Bytes;
            // Length1 records the unencoded size of the TrueType program, independent of the
            // compression chosen below.
            fontFileDict = new PdfDictionary { ["Length1"] = new PdfInteger(font.Bytes.Length) };
        }
        PdfStream fontFileStream = compress
            ? FlateEncoder.CompressStream(fontFileDict, fontFileData)
            : new PdfStream(fontFileDict, fontFileData);

        // Codes here are mapped with the same GID-to-CID rule as the W table, so the widths and
        // the Unicode mapping refer to the same codes.
        byte[] toUnicodeData = BuildToUnicode(font, gidToCid, glyphToText);
        PdfStream toUnicodeStream = compress
            ? FlateEncoder.CompressStream(new PdfDictionary(), toUnicodeData)
            : new PdfStream(new PdfDictionary(), toUnicodeData);

        // With Identity-H, each two-byte code in a content stream is taken directly as the CID.
        var type0 = new PdfDictionary
        {
            ["Type"] = new PdfName("Font"),
            ["Subtype"] = new PdfName("Type0"),
            ["BaseFont"] = new PdfName(baseFont),
            ["Encoding"] = new PdfName("Identity-H"), // Code-Punkt = CID
            ["DescendantFonts"] = new PdfArray { new PdfReference(descendantObj.Number, 0) },
            ["ToUnicode"] = new PdfReference(toUnicodeObj.Number, 0),
        };

        // Each object is paired with the ID reserved for it above.
        var objects = new List<(PdfObjectId, PdfObject)>
        {
            (fontObj, type0),
            (descendantObj, cidFont),
            (descriptorObj, descriptor),
            (streamObj, fontFileStream),
            (toUnicodeObj, toUnicodeStream),
        };

        // Returns the reference to the Type0 dictionary, all five objects and the next unused
        // object number.
        return new EmbeddedFont(new PdfReference(fontObj.Number, 0), objects, firstObjectNumber + 5);
    }

    /// <summary>
    /// Baut den /BaseFont-Namen: <b>Subset-Tag</b> (PDF 32000-1:2008 §9.6.4) + <b>PostScript-Name</b>
    /// der Schrift, bereinigt (§7.3.5). Ohne PostScript-Name → Fallback.
    /// </summary>
    private static string ComposeBaseFont(TrueTypeFont font)
    {
        // Uses the constant name without a subset tag when the PostScript name is empty or
        // sanitizes to nothing.
        string? ps = SanitizePdfName(font.PostScriptName);
        return ps is null ? BaseFont : SubsetTag(font) + "+" + ps;
    }

    /// <summary>Deterministisches 6-Buchstaben-Subset-Tag (A–Z) aus Inhalts-Hash (FNV-1a über die Bytes).</summary>
    private static string SubsetTag(TrueTypeFont font)
    {
        unchecked
        {
            // These are the 64-bit FNV-1a offset basis and prime. The unchecked block lets the
            // multiplication wrap, and identical font bytes always give the same tag.
            ulong h = 14695981039346656037UL;
            foreach (byte x in font.Bytes.Span) h = (h ^ x) * 1099511628211UL;
            var chars = new char[6];
            // Takes base-26 digits of the hash, least significant first, and maps each digit 0–25
            // to a letter from A to Z.
            for (int i = 0; i < 6; i++) { chars[i] = (char)('A' + (int)(h % 26)); h /= 26; }
            return new string(chars);
        }
    }

    /// <summary>Entfernt PDF-Namens-Sonderzeichen (§7.3.5) aus dem BaseFont.</summary>
    private static string? SanitizePdfName(string? name)
    {
        if (string.IsNullOrEmpty(name)) { return null; }
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (char c in name)
            if (c > ' ' && c < 127 && "()<>[]{}/%#".IndexOf(c) < 0) { sb.Append(c); }
        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// Erzeugt eine ToUnicode-CMap (Unicode-Zuordnung für Kopieren/Suchen/Barrierefreiheit).
    /// </summary>
    private static byte[] BuildToUnicode(TrueTypeFont font, IReadOnlyList<int>? gidToCid,
        IReadOnlyDictionary<int, string>? glyphToText = null)
    {
        // Same fallback rule as CodeForGid in Build.
        int Code(int gid) => gidToCid is null || gid < 0 || gid >= gidToCid.Count ? gid : gidToCid[gid];

        // Code → UTF-16BE-Hex; sortiert für eine deterministische Ausgabe.
        var map = new SortedDictionary<int, string>();
        // Je Code gewinnt der kleinste Codepunkt, der auf dieselbe Glyphe weist.
        var lowestCodepoint = new Dictionary<int, int>();
        foreach (var (cp, gidOfCp) in font.CmapEntries)
        {
            // Skips code points that map to glyph 0, so .notdef gets no Unicode entry.
            if (gidOfCp == 0) { continue; }
            int gid = gidOfCp;
            int code = Code(gid);
            // When several code points share a code, the smallest one wins regardless of cmap
            // order. For example, if U+0041 and U+0391 both map to one glyph, the entry is 0041.
            if (!lowestCodepoint.TryGetValue(code, out int current) || cp < current)
            {
                lowestCodepoint[code] = cp;
                map[code] = Utf16BeHex(cp);
            }
        }
        // Vom Shaping gelieferte Texte (z. B. Ligaturen) überschreiben die cmap-Zuordnung.
        if (glyphToText is not null)
        {
            // All runes of the text are concatenated into one destination string, so a ligature
            // glyph for "fi" maps to 00660069.
            foreach (var (gid, text) in glyphToText)
            {
                var hex = new System.Text.StringBuilder();
                foreach (var rune in text.EnumerateRunes())
                {
                    hex.Append(Utf16BeHex(rune.Value));
                }
                map[Code(gid)] = hex.ToString();
            }
        }

        var sb = new System.Text.StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n");
        sb.Append("12 dict begin\nbegincmap\n");
        sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        // A single two-byte codespace covers codes 0000 to FFFF.
        sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        // Ein bfchar-Block fasst hoechstens 100 Eintraege (CMap-Spezifikation, Adobe TN 5014).
        foreach (var block in map.Chunk(100))
        {
            // Each block announces its own entry count. For example, 250 entries produce blocks of
            // 100, 100 and 50.
            sb.Append(block.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" beginbfchar\n");
            foreach (var (code, hex) in block)
            {
                sb.Append('<').Append(code.ToString("X4", System.Globalization.CultureInfo.InvariantCulture)).Append("> <").Append(hex).Append(">\n");
            }
            sb.Append("endbfchar\n");
        }
        sb.Append("endcmap\n");
        sb.Append("CMapName currentdict /CMap defineresource pop\nend\nend\n");
        // Latin-1 is sufficient because every character written is ASCII.
        return System.Text.Encoding.Latin1.GetBytes(sb.ToString());
    }

    /// <summary>UTF-16BE-Hex inkl. Ersatzpaar für Codepunkte &gt; U+FFFF.</summary>
    private static string Utf16BeHex(int codepoint)
    {
        // Code points in the Basic Multilingual Plane are written as four hex digits.
        if (codepoint <= 0xFFFF)
        {
            return codepoint.ToString("X4", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Example: U+1F600 gives cp 0xF600, high 0xD800 + 0x3D = D83D and low 0xDC00 + 0x200 =
        // DE00, so the result is D83DDE00.
        int cp = codepoint - 0x10000;
        int high = 0xD800 + (cp >> 10);
        int low = 0xDC00 + (cp & 0x3FF);
        return high.ToString("X4", System.Globalization.CultureInfo.InvariantCulture) +
               low.ToString("X4", System.Globalization.CultureInfo.InvariantCulture);
    }
}
