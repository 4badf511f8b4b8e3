/*
 * Turns a sequence of Arabic codepoints into glyph IDs for one TrueType font and keeps the glyphs
 * in logical order. For reads four single-substitution maps out of the font's GSUB table and
 * builds the ligature and mark helpers, and the shaper then reuses them. ShapeTracked maps each
 * codepoint to its nominal glyph and swaps in the form for the joining role that ArabicJoiner
 * assigns. It then runs the ligature pass and can record a cluster index for each output glyph.
 * ShapePositionedTracked adds advance widths to that result and offsets each mark against the
 * nearest base glyph before it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using Wellavik.UI.Text.Shaping;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Shapt arabischen Text. Die Schreibrichtung wird nicht verändert (kein BiDi):
/// die Glyphen bleiben in logischer Reihenfolge. Formen je Anschluss-Rolle
/// über isol/init/medi/fina; Ligatur rlig (lam + alef) über die generische
/// Substitutions-Engine; Marken werden über die Markenpositionierung versetzt.
/// </summary>
internal sealed class ArabicShaper
{
    private readonly TrueTypeFont _font;
    /// <summary>
    /// Each form map goes from a nominal glyph ID to the substitute glyph for one joining role; a
    /// glyph with no entry keeps its nominal ID.
    /// </summary>
    private readonly Dictionary<int, int> _isol;
    private readonly Dictionary<int, int> _init;
    private readonly Dictionary<int, int> _medi;
    private readonly Dictionary<int, int> _fina;
    /// <summary>
    /// A null value here makes ShapeTracked skip the ligature pass, and a null _marks leaves every
    /// offset at zero.
    /// </summary>
    private readonly GlyphSubstitution _rlig;
    private readonly MarkPositioning _marks;

    private ArabicShaper(TrueTypeFont font, Dictionary<int, int> isol,
        Dictionary<int, int> init, Dictionary<int, int> medi,
        Dictionary<int, int> fina, GlyphSubstitution rlig,
        MarkPositioning marks)
    {
        _font = font;
        _isol = isol;
        _init = init;
        _medi = medi;
        _fina = fina;
        _rlig = rlig;
        _marks = marks;
    }

    /// <summary>
    /// Each call parses the GSUB data once for each of the four form features, besides whatever the
    /// two Build calls read.
    /// </summary>
    public static ArabicShaper For(TrueTypeFont font) => new(
        font,
        ReadSingleSubst(font, "isol"),
        ReadSingleSubst(font, "init"),
        ReadSingleSubst(font, "medi"),
        ReadSingleSubst(font, "fina"),
        GlyphSubstitution.Build(font, "rlig"),
        MarkPositioning.Build(font));

    public int[] Shape(IReadOnlyList<int> codepoints) =>
        ShapeTracked(codepoints, null);

    /// <summary>
    /// Shapen mit Cluster-Spur: je Ausgabe-Glyph der Index des ersten
    /// zugehörigen Eingabe-Codepoints (Ligaturen wie rlig fassen mehrere zusammen).
    /// </summary>
    internal int[] ShapeTracked(IReadOnlyList<int> codepoints, List<int>? cluster)
    {
        if (codepoints == null)
        {
            throw new ArgumentNullException(nameof(codepoints));
        }

        // Roles depend on neighbouring letters, so the whole sequence is joined before any glyph
        // is picked; forms is read by the same index i, one entry per codepoint.
        JoiningForm[] forms = ArabicJoiner.Join(codepoints);
        int[] glyphs = new int[codepoints.Count];
        for (int i = 0; i < codepoints.Count; i++)
        {
            int gid = _font.GidForCodepoint(codepoints[i]);
            Dictionary<int, int>? map = forms[i] switch
            {
                JoiningForm.Isolated => _isol,
                JoiningForm.Initial => _init,
                JoiningForm.Medial => _medi,
                JoiningForm.Final => _fina,
                _ => null
            };
            // Falls back to the nominal glyph for any other form or a missing entry, e.g. gid 300
            // with no key in _fina stays 300.
            glyphs[i] = map != null && map.TryGetValue(gid, out int g) ? g : gid;
        }

        // The ligature pass can merge glyphs, so the output may be shorter than the input; if lam
        // at index 2 and alef at index 3 become one run, the cluster gets 2 for it. Entries are
        // appended, so the caller's list is never cleared.
        if (_rlig != null)
        {
            List<int> output = new(glyphs.Length);
            foreach (GlyphSubstitution.Run run in _rlig.Apply(glyphs))
            {
                output.Add(run.Glyph);
                cluster?.Add(run.FirstIndex);
            }
            return output.ToArray();
        }
        // Without ligatures, output and input match one to one, so each cluster index equals the
        // glyph index; a null cluster ends the loop at once.
        for (int i = 0; cluster != null && i < glyphs.Length; i++)
        {
            cluster.Add(i);
        }
        return glyphs;
    }

    /// <summary>
    /// Shapen mit Vorschub je Ausgabeglyph; Marken werden am vorangehenden
    /// Basisglyph ausgerichtet.
    /// </summary>
    public ShapedGlyph[] ShapePositioned(IReadOnlyList<int> codepoints) =>
        ShapePositionedTracked(codepoints, null);

    internal ShapedGlyph[] ShapePositionedTracked(IReadOnlyList<int> codepoints, List<int>? cluster)
    {
        int[] glyphs = ShapeTracked(codepoints, cluster);
        ShapedGlyph[] output = new ShapedGlyph[glyphs.Length];
        for (int i = 0; i < glyphs.Length; i++)
        {
            // Each glyph starts with its font advance width and zeros in the remaining fields, and
            // only marks get offsets below.
            output[i] = new ShapedGlyph(glyphs[i], _font.AdvanceWidth(glyphs[i]), 0, 0, 0);
        }
        if (_marks != null)
        {
            for (int i = 0; i < output.Length; i++)
            {
                // For each mark the scan skips back over earlier marks to the nearest base, so in
                // base, mark1, mark2 both marks are placed against the base at index 0. A mark
                // with no base before it, or with no offset for its pair, keeps zero offsets and
                // its own advance.
                if (_marks.IsMark(output[i].Glyph))
                {
                    for (int j = i - 1; j >= 0; j--)
                    {
                        if (!_marks.IsMark(output[j].Glyph))
                        {
                            if (_marks.TryOffset(output[j].Glyph, output[i].Glyph, out int ox, out int oy))
                            {
                                output[i] = output[i] with { XOffset = ox, YOffset = oy };
                            }
                            break;
                        }
                    }
                }
            }
        }
        return output;
    }

    /// <summary>
    /// Liest die GSUB-Einzelersetzungen (LookupType 1, auch über Extension-Lookups)
    /// eines Features als Karte. Fehlt die Tabelle oder ist sie fehlerhaft,
    /// bleibt die Karte leer bzw. unvollständig.
    /// </summary>
    private static Dictionary<int, int> ReadSingleSubst(TrueTypeFont font, string featureTag)
    {
        Dictionary<int, int> map = new();
        // Out-of-range offsets throw ArgumentOutOfRangeException from slicing or BinaryPrimitives,
        // and the filter below catches it as ArgumentException, so entries added before the fault
        // stay in the map.
        try
        {
            ReadOnlySpan<byte> d = font.Bytes.Span;
            if (!font.TryGetTable("GSUB", out int gsub, out _) || gsub < 0)
            {
                return map;
            }

            // In the GSUB header the feature list offset sits at +6 and the lookup list offset at
            // +8, both relative to the table start.
            int lookupList = gsub + U16(d, gsub + 8);
            int featureList = gsub + U16(d, gsub + 6);
            HashSet<int> lookups = new();
            int featureCount = U16(d, featureList);
            // Each FeatureRecord takes 6 bytes, a 4-byte tag and then a 16-bit offset. Lookups
            // from every record with a matching tag go into one set whatever the script or
            // language, so a lookup named twice is read once.
            for (int i = 0; i < featureCount; i++)
            {
                int record = featureList + 2 + (i * 6);
                if (Encoding.ASCII.GetString(d.Slice(record, 4)) != featureTag)
                {
                    continue;
                }

                // In a Feature table the lookup index count is at +2 and the 16-bit indices follow
                // from +4.
                int feature = featureList + U16(d, record + 4);
                int lookupCount = U16(d, feature + 2);
                for (int j = 0; j < lookupCount; j++)
                {
                    lookups.Add(U16(d, feature + 4 + (j * 2)));
                }
            }

            int lookupTotal = U16(d, lookupList);
            foreach (int lookupIndex in lookups)
            {
                if (lookupIndex >= lookupTotal)
                {
                    continue;
                }

                // A Lookup table holds its type at 0, flags at +2 (not used here), its subtable
                // count at +4 and its subtable offsets from +6.
                int lookup = lookupList + U16(d, lookupList + 2 + (lookupIndex * 2));
                int type = U16(d, lookup);
                int subTableCount = U16(d, lookup + 4);
                for (int s = 0; s < subTableCount; s++)
                {
                    int sub = lookup + U16(d, lookup + 6 + (s * 2));
                    if (type == 7)
                    {
                        // Extension-Lookup: nur eingebettete Einzelersetzungen auswerten.
                        if (U16(d, sub + 2) == 1)
                        {
                            // The 32-bit offset counts from the extension subtable, not from the
                            // lookup. HashSet enumeration order is not defined, so when two
                            // lookups cover the same glyph, which entry is kept is not fixed.
                            ReadSingleSubstTable(d, sub + (int)U32(d, sub + 4), map);
                        }
                    }
                    else if (type == 1)
                    {
                        ReadSingleSubstTable(d, sub, map);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
        }

        return map;
    }

    private static void ReadSingleSubstTable(ReadOnlySpan<byte> d, int sub, Dictionary<int, int> map)
    {
        int format = U16(d, sub);
        int coverage = sub + U16(d, sub + 2);
        List<int> covered = ReadCoverageList(d, coverage);
        if (format == 1)
        {
            // The delta is signed: a stored 0xFFFE becomes -2, so gid 100 maps to 98. The mask
            // wraps the sum, so gid 65535 with delta 2 gives 1.
            short delta = (short)U16(d, sub + 4);
            foreach (int gid in covered)
            {
                map[gid] = (gid + delta) & 0xFFFF;
            }
        }
        else if (format == 2)
        {
            int count = U16(d, sub + 4);
            // Substitutes pair with coverage indices in order; if the count and the coverage
            // length differ, the shorter one wins.
            for (int i = 0; i < count && i < covered.Count; i++)
            {
                map[covered[i]] = U16(d, sub + 6 + (i * 2));
            }
        }
    }

    /// <summary>
    /// Coverage-Tabelle einlesen (fmt 1: Glyphliste, fmt 2: Bereiche), in
    /// Coverage-Indexordnung.
    /// </summary>
    private static List<int> ReadCoverageList(ReadOnlySpan<byte> d, int at)
    {
        // The result is in coverage-index order. Format 2 range records are start, end and a start
        // index, and that last field is ignored, so the ranges are taken in their stored order. A
        // range whose end is below its start adds nothing, and an unknown format gives an empty
        // list.
        List<int> gids = new();
        int format = U16(d, at);
        if (format == 1)
        {
            int count = U16(d, at + 2);
            for (int i = 0; i < count; i++)
            {
                gids.Add(U16(d, at + 4 + (i * 2)));
            }
        }
        else if (format == 2)
        {
            int count = U16(d, at + 2);
            for (int i = 0; i < count; i++)
            {
                int record = at + 4 + (i * 6);
                ushort start = U16(d, record);
                ushort end = U16(d, record + 2);
                // An int loop variable means an end of 65535 still ends the loop.
                for (int gid = start; gid <= end; gid++)
                {
                    gids.Add(gid);
                }
            }
        }

        return gids;
    }

    /// <summary>
    /// Big-endian reads as OpenType requires; a negative position or fewer bytes than needed throws
    /// ArgumentOutOfRangeException, which ReadSingleSubst catches.
    /// </summary>
    private static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s[at..]);
    private static uint U32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt32BigEndian(s[at..]);
}
