using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;
using System.Text;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// A font's kerning data, read from up to two tables (either, both, or neither may be
/// present):
///
/// <para><b>GPOS PairPos, lookup type 2</b> - the modern mechanism, restricted to the
/// lookups the 'kern' feature points at. Two sub-shapes:
/// <para><b>Format 1</b> - explicit (left, right) glyph pairs.</para>
/// <para><b>Format 2</b> - glyph-to-class assignments plus a class-pair value matrix.</para>
///
/// <para><b>'kern'</b> - the legacy standalone table; only horizontal format 0
/// subtables are read.</para>
///
/// <para>Format 1 is resolved into a flat 2-level dictionary; format 2 keeps its
/// compact class matrix (it scales with class pairs, not glyph pairs, so flattening it
/// would be wasteful).
/// <see cref="Between"/> checks explicit pairs first and falls through to class pairs.
/// </para>
/// </summary>
internal sealed class GlyphKerning
{
    // Left glyph -> right glyph -> advance delta in font units.
    private readonly Dictionary<int, Dictionary<int, int>> _pairs;
    private readonly List<ClassPairs> _classPairs;

    private GlyphKerning(
        Dictionary<int, Dictionary<int, int>> pairs,
        List<ClassPairs> classPairs)
    {
        _pairs = pairs;
        _classPairs = classPairs;
    }

    /// <summary>True if any kern data was read - false means the font has no usable
    /// kerning.</summary>
    public bool HasAny => _pairs.Count > 0 || _classPairs.Count > 0;

    /// <summary>Every explicit (left glyph, right glyph) -> advance-delta-in-font-units pair
    /// this font has, across all of its PairPos/'kern' lookups (lazily flattened, then
    /// cached). Class-based pairs have no per-pair entry to give
    /// here, so this is only the Format-1/'kern' half of <see cref="Between"/>'s lookup.</summary>
    public IReadOnlyDictionary<(int Left, int Right), int> ExplicitPairs
    {
        get
        {
            if (_explicitPairs is not null)
            {
                return _explicitPairs;
            }

            Dictionary<(int, int), int> flattened = new();

            foreach ((int left, Dictionary<int, int> rights) in _pairs)
            {
                foreach ((int right, int value) in rights)
                {
                    flattened[(left, right)] = value;
                }
            }

            _explicitPairs = flattened;
            return flattened;
        }
    }

    /// <inheritdoc cref="ExplicitPairs" />
    private Dictionary<(int, int), int>? _explicitPairs;

    /// <summary>Horizontal advance delta in font units to add between <paramref name="left"/>
    /// and <paramref name="right"/> (negative = tighter); zero if the pair has no kerning
    /// entry. Explicit pairs take precedence over class-based ones.</summary>
    public int Between(int left, int right)
    {
        if (_pairs.TryGetValue(left, out Dictionary<int, int>? rights)
            && rights.TryGetValue(right, out int explicitValue))
        {
            return explicitValue;
        }

        foreach (ClassPairs cp in _classPairs)
        {
            if (cp.Coverage.Contains(left))
            {
                int class1 = cp.Class1.TryGetValue(left, out int c1) ? c1 : 0;
                int class2 = cp.Class2.TryGetValue(right, out int c2) ? c2 : 0;
                if (class1 < cp.Class1Count && class2 < cp.Class2Count)
                {
                    int value = cp.Values[class1][class2];
                    if (value != 0)
                    {
                        return value;
                    }
                }
            }
        }

        return 0;
    }

    /// <summary>Reads whatever kerning data <paramref name="font"/> carries. Never throws on
    /// malformed data - a font with corrupt kerning tables just keeps whatever parses cleanly
    /// and this method stops at the first structural problem it can't recover from, the same
    /// degrade-not-crash policy <see cref="TrueTypeFont"/> itself follows.</summary>
    public static GlyphKerning? Build(TrueTypeFont font)
    {
        Dictionary<int, Dictionary<int, int>> pairs = new();
        List<ClassPairs> classPairs = new();
        ReadOnlySpan<byte> span = font.Bytes.Span;

        try
        {
            if (font.TryGetTable("GPOS", out int gpos, out int gposLen) && gpos >= 0)
            {
                ReadGpos(span, gpos, gposLen, pairs, classPairs);
            }

            if (font.TryGetTable("kern", out int kern, out int kernLen) && kern >= 0)
            {
                ReadLegacyKern(span, kern, kernLen, pairs);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            // Degrade gracefully - use whatever parsed cleanly before the bad data.
        }

        GlyphKerning kerning = new(pairs, classPairs);
        return kerning.HasAny ? kerning : null;
    }

    private static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s[at..]);

    private static short S16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadInt16BigEndian(s[at..]);

    /// <summary>
    /// GPOS: header, then ScriptList/FeatureList/LookupList at fixed offset fields.
    /// Only the PairPos (type 2) lookups that a 'kern' feature record points at are read.
    /// </summary>
    private static void ReadGpos(
        ReadOnlySpan<byte> d, int gpos, int len,
        Dictionary<int, Dictionary<int, int>> pairs, List<ClassPairs> classPairs)
    {
        int ofsFeature = gpos + U16(d, gpos + 6);
        int ofsLookupList = gpos + U16(d, gpos + 8);

        // (1) Which lookup indices the 'kern' feature actually points at, across every
        // feature record - other pair data in the font is not kerning and is ignored.
        HashSet<int> kernLookups = new();
        ushort featureCount = U16(d, ofsFeature);
        for (int i = 0; i < featureCount; i++)
        {
            int rec = ofsFeature + 2 + (i * 6);
            if (Encoding.ASCII.GetString(d.Slice(rec, 4)) != "kern")
            {
                continue;
            }

            int table = ofsFeature + U16(d, rec + 4);
            ushort lookupCount = U16(d, table + 2);
            for (int j = 0; j < lookupCount; j++)
            {
                kernLookups.Add(U16(d, table + 4 + (j * 2)));
            }
        }

        // (2) PairPos parsing, scoped to the kern-selected lookups above.
        ushort lookupCount2 = U16(d, ofsLookupList);
        foreach (int lookupIndex in kernLookups)
        {
            if (lookupIndex >= lookupCount2)
            {
                continue;
            }

            int lookup = ofsLookupList + U16(d, ofsLookupList + 2 + (lookupIndex * 2));
            if (U16(d, lookup) != 2)
            {
                continue; // lookupType 2 = PairPos; anything else isn't kerning
            }

            ushort subCount = U16(d, lookup + 4);
            for (int s = 0; s < subCount; s++)
            {
                int sub = lookup + U16(d, lookup + 6 + (s * 2));
                ReadPairPos(d, sub, pairs, classPairs);
            }
        }
    }

    private static void ReadPairPos(
        ReadOnlySpan<byte> d, int sub,
        Dictionary<int, Dictionary<int, int>> pairs, List<ClassPairs> classPairs)
    {
        // PairPos common header: posFormat (2) + coverageOffset (2) + valueFormat1 (2) + valueFormat2 (2)
        ushort posFormat = U16(d, sub);
        int coverageOffset = sub + U16(d, sub + 2);
        ushort valueFormat1 = U16(d, sub + 4);
        ushort valueFormat2 = U16(d, sub + 6);

        // ValueFormat bits: 0x0004 = XAdvance present. Value record size payload also
        // includes XPlacement/YPlacement/XAdvDevice/YAdvDevice etc. when those bits are
        // set (each one adds 2 bytes) - ValueSize has to step over all of
        // them, not just XAdvance, even though this reader only cares about the x-advance
        // value itself; getting the stride wrong corrupts every subsequent record.
        int valueSize1 = ValueSize(valueFormat1);
        int valueSize2 = ValueSize(valueFormat2);

        // Kerning is read from Value1's XAdvance (the left glyph's own field). Byte offset
        // within a Value record = count of set bits in the format below XAdvance's bit,
        // times 2 bytes per field.
        int xAdvanceOffset1 = XAdvanceOffset(valueFormat1);

        if (posFormat == 1)
        {
            // Format 1: explicit glyph pairs. pairValueCount pairs of (secondGlyph, Value1,
            // Value2) per pair set, each pair set covering one coverage glyph.
            List<int> leftGlyphs = ReadCoverageList(d, coverageOffset);
            ushort pairSetCount = U16(d, sub + 8);

            int limit = Math.Min((int)pairSetCount, leftGlyphs.Count);
            for (int i = 0; i < limit; i++)
            {
                int leftGlyph = leftGlyphs[i];
                int pairSet = sub + U16(d, sub + 10 + (i * 2));
                ushort pairCount = U16(d, pairSet);
                int recSize = 2 + valueSize1 + valueSize2;

                for (int p = 0; p < pairCount; p++)
                {
                    int rec = pairSet + 2 + (p * recSize);
                    int secondGlyph = U16(d, rec);

                    int value = xAdvanceOffset1 >= 0 ? S16(d, rec + 2 + xAdvanceOffset1) : 0;
                    if (value == 0)
                    {
                        continue; // some fonts store explicit 0-kern pairs; not worth keeping
                    }

                    if (!pairs.TryGetValue(leftGlyph, out Dictionary<int, int>? rights))
                    {
                        pairs[leftGlyph] = rights = new();
                    }

                    rights[secondGlyph] = value;
                }
            }
        }
        else if (posFormat == 2)
        {
            // PairPos v2 (class-based pairs): coverageOffset (2), valueFormat1 (2),
            // valueFormat2 (2), classDef1Offset (2), classDef2Offset (2), class1Count (2),
            // class2Count (2), then class1Count*class2Count value records - kerning is the
            // left glyph's Value1.XAdvance for a (Class1 glyph, Class2 glyph) pair,
            // independent of any individual glyph, hence the matrix rather than the
            // per-glyph export that's all v1 needs.
            int classDef1Offset = sub + U16(d, sub + 8);
            int classDef2Offset = sub + U16(d, sub + 10);
            ushort class1Count = U16(d, sub + 12);
            ushort class2Count = U16(d, sub + 14);
            int recordSize = valueSize1 + valueSize2;

            int[][] values = new int[class1Count][];
            int matrixBase = sub + 16;
            for (int c1 = 0; c1 < class1Count; c1++)
            {
                values[c1] = new int[class2Count];
                for (int c2 = 0; c2 < class2Count; c2++)
                {
                    int rec = matrixBase + (((c1 * class2Count) + c2) * recordSize);
                    values[c1][c2] = xAdvanceOffset1 >= 0 ? S16(d, rec + xAdvanceOffset1) : 0;
                }
            }

            classPairs.Add(new ClassPairs(
                Coverage: ReadCoverageSet(d, coverageOffset),
                Class1: ReadClassDef(d, classDef1Offset),
                Class2: ReadClassDef(d, classDef2Offset),
                Class1Count: class1Count,
                Class2Count: class2Count,
                Values: values));
        }
    }

    /// <summary>Byte count one Value record occupies in a PairPos subtable, given its
    /// value-format bitmask: 0x0001 XPlacement, 0x0002 YPlacement, 0x0004 XAdvance, 0x0008
    /// YAdvance, 0x0010/0x0020/0x0040/0x0080 the four Device-table offsets - every present
    /// field is exactly 2 bytes (an Int16 for the four metrics, an Offset16 for the
    /// Device bits), so this is just "count the set bits, times 2."</summary>
    private static int ValueSize(int valueFormat) => BitOperations.PopCount((uint)(valueFormat & 0xFFFF)) * 2;

    /// <summary>Byte offset of the XAdvance field within a Value record under this format,
    /// or -1 if XAdvance (bit 0x0004) isn't present at all.</summary>
    private static int XAdvanceOffset(int valueFormat)
    {
        // XAdvance is the third bit in the low nibble (0x0004), so only the earlier bits
        // (XPlacement 0x0001, YPlacement 0x0002) can precede it in the record - mask off
        // the later bits and count the rest.
        return (valueFormat & 0x0004) == 0
            ? -1
            : BitOperations.PopCount((uint)(valueFormat & 0x0003)) * 2;
    }

    /// <summary>Coverage: a glyph list (format 1) or a set of [startGlyph..endGlyph] ranges
    /// (format 2); any other format yields no glyphs. Returns glyph ids in coverage-index
    /// order - matters for Format 1 PairPos, where the Nth pair set belongs to the Nth
    /// covered glyph.</summary>
    private static List<int> ReadCoverageList(ReadOnlySpan<byte> d, int at)
    {
        List<int> glyphs = new();
        ushort format = U16(d, at);
        if (format == 1)
        {
            ushort count = U16(d, at + 2);
            for (int i = 0; i < count; i++)
            {
                glyphs.Add(U16(d, at + 4 + (i * 2)));
            }
        }
        else if (format == 2)
        {
            ushort rangeCount = U16(d, at + 2);
            for (int i = 0; i < rangeCount; i++)
            {
                int rec = at + 4 + (i * 6);
                ushort start = U16(d, rec);
                ushort end = U16(d, rec + 2);
                for (int g = start; g <= end; g++)
                {
                    glyphs.Add(g);
                }
            }
        }

        return glyphs;
    }

    /// <inheritdoc cref="ReadCoverageList" />
    private static HashSet<int> ReadCoverageSet(ReadOnlySpan<byte> d, int at)
    {
        HashSet<int> set = new();
        foreach (int glyph in ReadCoverageList(d, at))
        {
            set.Add(glyph);
        }

        return set;
    }

    /// <summary>
    /// ClassDef format 1: a starting glyph id plus a dense array of class values for
    /// that glyph id onward. Format 2: a sorted list of (start, end, class) ranges -
    /// anything not in a range gets class 0 (the implicit "no class" default), same as
    /// an absent glyph entirely in either format.
    /// </summary>
    private static Dictionary<int, int> ReadClassDef(ReadOnlySpan<byte> d, int at)
    {
        Dictionary<int, int> unmatched = new();
        ushort format = U16(d, at);
        if (format == 1)
        {
            int startGlyph = U16(d, at + 2);
            ushort glyphCount = U16(d, at + 4);
            for (int i = 0; i < glyphCount; i++)
            {
                int cls = U16(d, at + 6 + (i * 2));
                if (cls != 0)
                {
                    unmatched[startGlyph + i] = cls;
                }
            }
        }
        else if (format == 2)
        {
            ushort rangeCount = U16(d, at + 2);
            for (int i = 0; i < rangeCount; i++)
            {
                int rec = at + 4 + (i * 6);
                int start = U16(d, rec);
                int end = U16(d, rec + 2);
                int cls = U16(d, rec + 4);
                if (cls == 0)
                {
                    continue;
                }

                for (int g = start; g <= end; g++)
                {
                    unmatched[g] = cls;
                }
            }
        }

        return unmatched;
    }

    /// <summary>
    /// The legacy standalone 'kern' table. Only horizontal format 0 subtables (explicit
    /// pairs) are read; other subtable formats are skipped. Pairs already read from GPOS
    /// are not overwritten.
    /// </summary>
    private static void ReadLegacyKern(
        ReadOnlySpan<byte> d, int kern, int len,
        Dictionary<int, Dictionary<int, int>> pairs)
    {
        ushort nTables = U16(d, kern + 2);
        int at = kern + 4;
        for (int t = 0; t < nTables; t++)
        {
            ushort subLength = U16(d, at + 2);
            ushort coverage = U16(d, at + 4);
            int format = coverage >> 8;
            bool horizontal = (coverage & 1) != 0;

            if (horizontal && format == 0)
            {
                ushort pairCount = U16(d, at + 6);
                for (int p = 0; p < pairCount; p++)
                {
                    int rec = at + 14 + (p * 6);
                    int left = U16(d, rec);
                    int right = U16(d, rec + 2);
                    int value = S16(d, rec + 4);
                    if (value == 0)
                    {
                        continue;
                    }

                    if (!pairs.TryGetValue(left, out Dictionary<int, int>? rights))
                    {
                        pairs[left] = rights = new();
                    }

                    rights.TryAdd(right, value);
                }
            }

            at += subLength > 0 ? subLength : 6;
        }
    }

    /// <param name="Coverage">Glyph ids eligible to trigger kerning at all (the left side
    /// of any pair this subtable describes).</param>
    /// <param name="Class1">Per-glyph class for the left glyph, keyed by glyph id - a
    /// glyph absent from the dictionary is class 0 (the implicit "doesn't participate"
    /// default ClassDef format 1/2 both rely on instead of storing an explicit 0 entry).
    /// </param>
    /// <param name="Class2">Same, but for the right/second glyph of each pair.</param>
    /// <param name="Class1Count">Rows in <paramref name="Values"/> - the left glyph's
    /// actual class id space size.</param>
    /// <param name="Class2Count">Columns in <paramref name="Values"/> - same, for the
    /// right glyph.</param>
    /// <param name="Values">Kerning value (font units, negative = tighter) for every
    /// (left class, right class) combination - row index is Class1's value, column
    /// index is Class2's value.</param>
#pragma warning disable CA1034 // private nested type - not part of any public API surface
    private sealed record ClassPairs(
        HashSet<int> Coverage,
        Dictionary<int, int> Class1,
        Dictionary<int, int> Class2,
        int Class1Count,
        int Class2Count,
        int[][] Values);
#pragma warning restore CA1034
}
