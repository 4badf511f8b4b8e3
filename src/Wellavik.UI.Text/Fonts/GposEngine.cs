/*
 * Applies GPOS positioning to a sequence of shaped glyphs by adjusting their offsets and advances.
 * Build parses the lookup list once, unwrapping Extension lookups, along with the
 * feature-tag-to-lookup map and the GDEF glyph classes. It caps subtable and reference totals and
 * returns null on malformed data or when nothing usable exists. Apply copies the input, gathers
 * the lookups of the requested tags in ascending index order and runs each one over every
 * position, where the first subtable that reports a hit ends that position. Chained-context
 * subtables re-enter lookups at other positions, bounded by a nesting depth and a work counter
 * that are kept on the instance.
 */
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// GPOS shaping engine (<see href="https://learn.microsoft.com/en-us/typography/opentype/spec/chapter2#gpos-header">OpenType 1.9.1 GPOS</see>),
/// applying the lookup types that matter for Arabic shaping:
/// Lookup Type 1 (Single Positioning, used for fine-tuning harakat above/below
/// base letters), Lookup Type 4 (Mark-to-Base Positioning, the main mechanism
/// for diacritics in Arabic/Hebrew), Lookup Type 6 (Mark-to-Mark Positioning,
/// stacking/selecting diacritics), and Lookup Type 8 (Chained Context
/// Positioning, when a lookup only applies given surrounding glyphs).
/// Cursive (Type&#160;3) and Pair (Type&#160;2) are not implemented: this
/// engine is intentionally limited to Arabic/Latin diacritic positioning.
///
/// Binary safety (defence pass - all reachable at ingestion = trust boundary):
/// malformed blobs fail safe (null, no partial reads), subtable/lookup
/// counts accumulate against a global cap, and recursion (Type&#160;8) has
/// both a nesting cap and a global arbeits-cap (never hang on a
/// hostile/cyclic GPOS). A counter on the engine achieves this
/// deterministically.
/// </summary>
internal sealed partial class GposEngine
{
    /// <summary>
    /// SubOffsets are absolute offsets into _data that already point past any Extension wrapper,
    /// and Type is the wrapped type.
    /// </summary>
    private readonly record struct Lookup(int Type, int[] SubOffsets);

    /// <summary>
    /// The font bytes are held as an array because the span used while parsing cannot be stored in
    /// a field; every offset in the lookups indexes into this array.
    /// </summary>
    private readonly byte[] _data;
    private readonly Lookup[] _lookups;
    /// <summary>
    /// Maps a feature tag to lookup indices; a tag found in several feature records maps to the
    /// sorted union of their indices.
    /// </summary>
    private readonly Dictionary<string, int[]> _featureLookups;
    /// <summary>
    /// Holds the GDEF class for each glyph ID; only nonzero classes are stored, and IsMark tests
    /// for class 3.
    /// </summary>
    private readonly IReadOnlyDictionary<int, int> _glyphClasses;

    /// <summary>
    /// MaxNestingDepth bounds chained-context recursion. Build returns null once the subtable total
    /// or the feature lookup-reference total passes its cap, MaxClassDefEntries makes ReadClassDef
    /// discard all classes, and MaxArbeit bounds DarfArbeiten within one Apply call.
    /// </summary>
    internal const int MaxNestingDepth = 16;
    internal const int MaxSubtables = 65536;
    internal const int MaxFeatureLookupRefs = 65536;
    internal const int MaxClassDefEntries = 65536;
    internal const int MaxArbeit = 1048576;

    // ── Per-shape mutable state: one instance is never Apply()'d concurrently. ──
    private int _nestingDepth;
    /// <summary>
    /// _arbeit is reset to zero by every Apply call. _nestingDepth is not reset there; it returns
    /// to its earlier value through the finally block in ApplyChainContext.
    /// </summary>
    private int _arbeit;
    private bool _rtl;

    /// <summary>
    /// Shows how many work units the last Apply call consumed.
    /// </summary>
    internal int Arbeit => _arbeit;

    /// <summary>
    /// Charges one unit and returns true, or returns false without charging once MaxArbeit units
    /// have been used since Apply began.
    /// </summary>
    private bool DarfArbeiten()
    {
        if (_arbeit >= MaxArbeit)
        {
            return false;
        }

        _arbeit++;

        return true;
    }

    private GposEngine(byte[] data, Lookup[] lookups,
        Dictionary<string, int[]> featureLookups,
        IReadOnlyDictionary<int, int> glyphClasses)
    {
        _data = data;
        _lookups = lookups;
        _featureLookups = featureLookups;
        _glyphClasses = glyphClasses;
    }

    /// <summary>
    /// Both a feature map entry and at least one lookup are needed for Apply to do anything.
    /// </summary>
    public bool HasAny => _featureLookups.Count > 0 && _lookups.Length > 0;

    /// <summary>
    /// This overload treats the text as left-to-right, which affects only the mark-to-base advance
    /// sum.
    /// </summary>
    public ShapedGlyph[] Apply(IReadOnlyList<ShapedGlyph> glyphs,
        params string[] featureTags) =>
        Apply(glyphs, false, featureTags);

    public ShapedGlyph[] Apply(IReadOnlyList<ShapedGlyph> glyphs, bool rtl,
        params string[] featureTags)
    {
        // ApplyMarkToBase reads _rtl during this call.
        _rtl = rtl;
        _arbeit = 0;
        // Positioning works on a copy, so the caller's list is untouched and the returned array
        // carries all adjustments.
        var output = new ShapedGlyph[glyphs.Count];
        for (var i = 0; i < glyphs.Count; i++)
        {
            output[i] = glyphs[i];
        }

        // Collect lookup indices from requested features, sorted by index
        // ascending so application runs in LookupIndex order.
        var lookupIndices = new SortedSet<int>();
        // Unknown tags are ignored, and a lookup shared by several tags runs only once.
        foreach (var tag in featureTags)
        {
            if (_featureLookups.TryGetValue(tag, out var lookups))
            {
                foreach (var li in lookups)
                {
                    lookupIndices.Add(li);
                }
            }
        }

        var data = _data.AsSpan();
        // Each lookup runs over the whole sequence before the next one starts, so later lookups
        // see the offsets set by earlier ones.
        foreach (var li in lookupIndices)
        {
            ApplyLookup(data, li, output);
        }

        return output;
    }

    /// <summary>
    /// Without a GDEF class table no glyph counts as a mark, so mark-to-base and mark-to-mark
    /// subtables never hit.
    /// </summary>
    private bool IsMark(int gid) =>
        _glyphClasses.TryGetValue(gid, out var c) && c == 3;

    private void ApplyLookup(ReadOnlySpan<byte> d, int lookupIndex,
        ShapedGlyph[] seq)
    {
        if (lookupIndex < 0 || lookupIndex >= _lookups.Length)
        {
            return;
        }

        var lookup = _lookups[lookupIndex];

        // Stopping at the first subtable that returns true gives at most one adjustment per
        // position per lookup.
        for (var i = 0; i < seq.Length; i++)
        {
            foreach (var sub in lookup.SubOffsets)
            {
                if (ApplySubtable(d, lookup.Type, sub, seq, i))
                {
                    break; // one hit per position per lookup
                }
            }
        }
    }

    /// <summary>
    /// Subtable layout: format, coverage offset, value format, then the value data from byte 6.
    /// Format 1 applies one shared value record to every covered glyph, and format 2 picks a record
    /// by coverage index.
    /// </summary>
    private static bool ApplySingle(ReadOnlySpan<byte> d, int sub,
        ShapedGlyph[] seq, int i)
    {
        var format = U16(d, sub);
        var coverage = CoverageIndex(d, sub + U16(d, sub + 2), seq[i].Glyph);
        if (coverage < 0)
        {
            return false;
        }

        var valueFormat = U16(d, sub + 4);

        if (format == 1)
        {
            ApplyValueRecord(d, sub + 6, valueFormat, seq, i);
            return true;
        }

        if (format == 2)
        {
            var valueCount = U16(d, sub + 6);
            // A coverage index outside the value record array counts as no hit.
            if (coverage >= valueCount)
            {
                return false;
            }

            // Example: valueFormat 0x0005 sets two bits, so each record is 4 bytes, and coverage 3
            // reads at sub + 8 + 12.
            var valueRecordSize = ValueRecordSize(valueFormat);
            ApplyValueRecord(d, sub + 8 + (coverage * valueRecordSize),
                valueFormat, seq, i);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Subtable layout: mark coverage, base coverage, mark class count, mark array and base array
    /// offsets, read in that order from byte 2. The mark gets an offset that puts its anchor on the
    /// base glyph's anchor for the mark's class.
    /// </summary>
    private bool ApplyMarkToBase(ReadOnlySpan<byte> d, int sub,
        ShapedGlyph[] seq, int i)
    {
        if (U16(d, sub) != 1)
        {
            return false;
        }

        if (!IsMark(seq[i].Glyph))
        {
            return false;
        }

        var markCoverage = CoverageIndex(d, sub + U16(d, sub + 2),
            seq[i].Glyph);
        if (markCoverage < 0)
        {
            return false;
        }

        // Find preceding non-mark glyph (the base).
        var baseIdx = -1;
        // Walks back over marks to the nearest non-mark glyph; if the sequence starts with marks,
        // there is no base and no hit.
        for (var j = i - 1; j >= 0; j--)
        {
            if (!IsMark(seq[j].Glyph))
            {
                baseIdx = j;
                break;
            }
        }

        if (baseIdx < 0)
        {
            return false;
        }

        var baseCoverage = CoverageIndex(d, sub + U16(d, sub + 4),
            seq[baseIdx].Glyph);
        if (baseCoverage < 0)
        {
            return false;
        }

        var markClassCount = U16(d, sub + 6);
        var markArrayOffset = sub + U16(d, sub + 8);
        var baseArrayOffset = sub + U16(d, sub + 10);

        // The mark array has a 2-byte count, then 4-byte records of class and anchor offset, with
        // the offset relative to the mark array.
        var markRecord = markArrayOffset + 2 + (markCoverage * 4);
        var markClass = U16(d, markRecord);
        var markAnchorOffset = U16(d, markRecord + 2);

        // A zero anchor offset means the subtable has no anchor for this pair, so the position
        // stays unchanged and later subtables may still apply.
        if (markAnchorOffset == 0 || markClass >= markClassCount)
        {
            return false;
        }

        var (markX, markY) = ReadAnchor(d, markArrayOffset + markAnchorOffset);

        // Each base record holds markClassCount 2-byte anchor offsets. Example: base coverage 2,
        // class count 3 and mark class 1 read at baseArray + 2 + 12 + 2.
        var baseAnchorOffset = baseArrayOffset + 2 +
                               (baseCoverage * markClassCount * 2);
        var baseAnchorOff = U16(d, baseAnchorOffset + (markClass * 2));
        if (baseAnchorOff == 0)
        {
            return false;
        }

        var (baseX, baseY) = ReadAnchor(d, baseArrayOffset + baseAnchorOff);

        // Sum advances in visual order from baseIdx to i-1.
        var advSum = 0;
        // In left-to-right text the mark is drawn after the advances from the base up to itself,
        // so those advances are subtracted. Example: base advance 500, base anchor x 250 and mark
        // anchor x 100 give XOffset -350. In right-to-left text nothing is subtracted.
        if (!_rtl)
        {
            for (var j = baseIdx; j < i; j++)
            {
                advSum += seq[j].XAdvance;
            }
        }

        seq[i] = seq[i] with
        {
            XOffset = baseX - markX - advSum,
            YOffset = baseY - markY
        };

        return true;
    }

    private bool ApplyMarkToMark(ReadOnlySpan<byte> d, int sub,
        ShapedGlyph[] seq, int i)
    {
        if (U16(d, sub) != 1)
        {
            return false;
        }

        // Only the glyph immediately before is taken as the attaching mark, and both glyphs must
        // be GDEF marks.
        if (i == 0 || !IsMark(seq[i].Glyph) || !IsMark(seq[i - 1].Glyph))
        {
            return false;
        }

        var mark1Coverage = CoverageIndex(d, sub + U16(d, sub + 2),
            seq[i].Glyph);
        var mark2Coverage = CoverageIndex(d, sub + U16(d, sub + 4),
            seq[i - 1].Glyph);
        if (mark1Coverage < 0 || mark2Coverage < 0)
        {
            return false;
        }

        var markClassCount = U16(d, sub + 6);
        var mark1ArrayOffset = sub + U16(d, sub + 8);
        var mark2ArrayOffset = sub + U16(d, sub + 10);

        var mark1Record = mark1ArrayOffset + 2 + (mark1Coverage * 4);
        var markClass = U16(d, mark1Record);
        var mark1AnchorOffset = U16(d, mark1Record + 2);

        if (mark1AnchorOffset == 0 || markClass >= markClassCount)
        {
            return false;
        }

        var (m1x, m1y) = ReadAnchor(d,
            mark1ArrayOffset + mark1AnchorOffset);

        var mark2AnchorOffset = mark2ArrayOffset + 2 +
                                (mark2Coverage * markClassCount * 2);
        var mark2AnchorOff = U16(d, mark2AnchorOffset + (markClass * 2));
        if (mark2AnchorOff == 0)
        {
            return false;
        }

        var (m2x, m2y) = ReadAnchor(d,
            mark2ArrayOffset + mark2AnchorOff);

        // The previous mark's own offset is added and its advance subtracted, so this mark is
        // placed relative to where the previous mark was drawn.
        seq[i] = seq[i] with
        {
            XOffset = seq[i - 1].XOffset + m2x - m1x -
                      seq[i - 1].XAdvance,
            YOffset = seq[i - 1].YOffset + m2y - m1y
        };

        return true;
    }

    /// <summary>
    /// Only format 3 is handled: counted coverage offset arrays for backtrack, input and lookahead,
    /// then the lookup records, all parsed in sequence from byte 2.
    /// </summary>
    private bool ApplyChainContext(ReadOnlySpan<byte> d, int sub,
        ShapedGlyph[] seq, int i)
    {
        var format = U16(d, sub);
        if (format != 3)
        {
            return false;
        }

        var pos = sub + 2;
        var backtrackCount = U16(d, pos);
        pos += 2;
        var backtrackOffsets = ReadOffsets(d, pos, backtrackCount, sub);

        pos += backtrackCount * 2;
        var inputCount = U16(d, pos);
        pos += 2;
        var inputOffsets = ReadOffsets(d, pos, inputCount, sub);

        pos += inputCount * 2;
        var lookaheadCount = U16(d, pos);
        pos += 2;
        var lookaheadOffsets = ReadOffsets(d, pos, lookaheadCount, sub);

        pos += lookaheadCount * 2;
        var lookupRecordCount = U16(d, pos);
        pos += 2;

        // The whole input sequence must fit from position i before any coverage is checked.
        if (i + inputCount > seq.Length)
        {
            return false;
        }

        for (var j = 0; j < inputCount; j++)
        {
            if (CoverageIndex(d, inputOffsets[j], seq[i + j].Glyph) < 0)
            {
                return false;
            }
        }

        // Backtrack: glyphs directly before the input, nearest first.
        for (var j = 0; j < backtrackCount; j++)
        {
            // Backtrack coverages are stored nearest first, so entry j tests glyph i - 1 - j.
            var idx = i - 1 - j;
            if (idx < 0 ||
                CoverageIndex(d, backtrackOffsets[j], seq[idx].Glyph) < 0)
            {
                return false;
            }
        }

        // Lookahead: glyphs directly after the input.
        for (var j = 0; j < lookaheadCount; j++)
        {
            var idx = i + inputCount + j;
            if (idx >= seq.Length ||
                CoverageIndex(d, lookaheadOffsets[j], seq[idx].Glyph) < 0)
            {
                return false;
            }
        }

        // Defensive: deep-nested hostile GPOS chains capped by nesting depth.
        // Arbeit cap also prevents formula explosion on pathological fonts.
        if (_nestingDepth >= MaxNestingDepth)
        {
            // At the depth cap the match still counts as a hit, so ApplyLookup tries no more
            // subtables at this position, but no nested lookups run.
            return true;
        }

        // The finally block restores the depth even if a nested read throws.
        _nestingDepth++;
        try
        {
            ApplyNestedRecords(d, pos, lookupRecordCount, seq, i);
        }
        finally
        {
            _nestingDepth--;
        }

        return true;
    }

    /// <summary>
    /// Each 4-byte record holds a sequence index, relative to i, and a lookup index. Every record
    /// and every subtable tried costs one work unit, and an exhausted budget ends all remaining
    /// records.
    /// </summary>
    private void ApplyNestedRecords(ReadOnlySpan<byte> d, int pos,
        int recordCount, ShapedGlyph[] seq, int i)
    {
        // Nested lookup application: recursion is capped by nesting depth and
        // the global arbeits budget.
        for (var r = 0; r < recordCount; r++)
        {
            if (!DarfArbeiten())
            {
                return;
            }

            var seqIdx = U16(d, pos + (r * 4));
            var lookupIdx = U16(d, pos + (r * 4) + 2);
            var targetIdx = i + seqIdx;
            // Record indices that point outside the sequence are skipped rather than treated as
            // failures.
            if (targetIdx < 0 || targetIdx >= seq.Length)
            {
                continue;
            }

            // Inline-apply a specific lookup at the target position.
            if (lookupIdx < _lookups.Length)
            {
                // The lookup is applied only at targetIdx through ApplySubtable directly, with the
                // first hit ending that record; a nested chain subtable recurses back through this
                // method.
                var lk = _lookups[lookupIdx];
                foreach (var sub in lk.SubOffsets)
                {
                    if (!DarfArbeiten())
                    {
                        return;
                    }

                    if (ApplySubtable(d, lk.Type, sub, seq, targetIdx))
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads XPlacement, YPlacement and XAdvance as signed 16-bit values in that order and adds
    /// them to the glyph's current values. These fields come first in a value record, so other set
    /// format bits do not shift them.
    /// </summary>
    private static void ApplyValueRecord(ReadOnlySpan<byte> d, int at,
        int valueFormat, ShapedGlyph[] seq, int i)
    {
        var offset = at;
        var xPl = 0;
        var yPl = 0;
        var xAdv = 0;

        if ((valueFormat & 0x0001) != 0)
        {
            xPl = (short)U16(d, offset);
            offset += 2;
        }

        if ((valueFormat & 0x0002) != 0)
        {
            yPl = (short)U16(d, offset);
            offset += 2;
        }

        if ((valueFormat & 0x0004) != 0)
        {
            xAdv = (short)U16(d, offset);
            offset += 2;
        }

        seq[i] = seq[i] with
        {
            XOffset = seq[i].XOffset + xPl,
            YOffset = seq[i].YOffset + yPl,
            XAdvance = seq[i].XAdvance + xAdv
        };
    }

    /// <summary>
    /// Counts the set bits among the low 16 bits of valueFormat, at two bytes per field; for
    /// example, 0x0005 gives 4.
    /// </summary>
    private static int ValueRecordSize(int valueFormat)
    {
        var bits = 0;
        for (var b = 0; b < MaxNestingDepth; b++)
        {
            if ((valueFormat & (1 << b)) != 0)
            {
                bits++;
            }
        }

        return bits * 2;
    }

    /// <summary>
    /// The format word is not checked; formats 2 and 3 keep x and y at the same positions, so their
    /// coordinates are read the same way.
    /// </summary>
    private static (int X, int Y) ReadAnchor(ReadOnlySpan<byte> d, int at)
    {
        // Anchor format 1: X, Y coordinates only.
        return ((short)U16(d, at + 2), (short)U16(d, at + 4));
    }

    /// <summary>
    /// Turns count relative 2-byte offsets into absolute offsets by adding baseOffset.
    /// </summary>
    private static int[] ReadOffsets(ReadOnlySpan<byte> d, int at, int count,
        int baseOffset)
    {
        var offsets = new int[count];
        for (var i = 0; i < count; i++)
        {
            offsets[i] = baseOffset + U16(d, at + (i * 2));
        }

        return offsets;
    }

    /// <summary>
    /// Returns the glyph's coverage index, or -1 if the glyph is not covered. Format 1 searches the
    /// glyph array linearly. In format 2 a range 10..20 with start index 5 maps glyph 13 to 8.
    /// </summary>
    private static int CoverageIndex(ReadOnlySpan<byte> d, int at, int gid)
    {
        var format = U16(d, at);

        if (format == 1)
        {
            var count = U16(d, at + 2);
            for (var i = 0; i < count; i++)
            {
                if (U16(d, at + 4 + (i * 2)) == gid)
                {
                    return i;
                }
            }
        }

        if (format == 2)
        {
            var rangeCount = U16(d, at + 2);
            for (var i = 0; i < rangeCount; i++)
            {
                var recordOffset = at + 4 + (i * 6);
                var startGlyph = U16(d, recordOffset);
                var endGlyph = U16(d, recordOffset + 2);
                var startIdx = U16(d, recordOffset + 4);
                if (gid >= startGlyph && gid <= endGlyph)
                {
                    return startIdx + (gid - startGlyph);
                }
            }
        }

        return -1;
    }

    public static GposEngine Build(TrueTypeFont font)
    {
        // An array is needed because the engine must keep the data for later Apply calls.
        var bytes = font.Bytes.ToArray();
        var data = bytes.AsSpan();

        try
        {
            if (!font.TryGetTable("GPOS", out var gpos, out _) || gpos < 0)
            {
                return null;
            }

            // The GPOS header holds the FeatureList offset at byte 6 and the LookupList offset at
            // byte 8.
            var lookupListOffset = gpos + U16(data, gpos + 8);
            var featureListOffset = gpos + U16(data, gpos + 6);

            var lookupCount = U16(data, lookupListOffset);
            var allLookups = new Lookup[lookupCount];

            // Enumerate all lookup subtables for each lookup.
            var totalSubtables = 0;
            for (var li = 0; li < lookupCount; li++)
            {
                var lkOffset = lookupListOffset + U16(data,
                    lookupListOffset + 2 + (li * 2));
                var lkType = U16(data, lkOffset);
                var subCount = U16(data, lkOffset + 4);
                // Cap total subtables to prevent memory exhaustion from a
                // hostile font with huge subtable counts.
                if ((totalSubtables += subCount) > MaxSubtables)
                {
                    return null;
                }

                var subList = new List<int>(subCount);
                // For Extension lookups (type 9) the stored type comes from the extension
                // subtables, with the last one read deciding it, and each offset is moved to its
                // wrapped subtable by a 32-bit offset.
                var effectiveType = lkType;

                for (var si = 0; si < subCount; si++)
                {
                    var subOffset = lkOffset + U16(data, lkOffset + 6 +
                        (si * 2));

                    // Lookup type 9 (Extension) wraps another type.
                    if (lkType == 9)
                    {
                        effectiveType = U16(data, subOffset + 2);
                        subOffset = subOffset + (int)U32(data, subOffset + 4);
                    }

                    subList.Add(subOffset);
                }

                allLookups[li] = new Lookup(
                    effectiveType,
                    subList.ToArray()
                );
            }

            // Build feature -> lookup index mapping.
            var featureMap = new Dictionary<string, int[]>();
            // Feature records are read without the script list, so every record with a given tag
            // adds to that tag's lookups.
            var featureCount = U16(data, featureListOffset);
            var totalRefs = 0;
            for (var f = 0; f < featureCount; f++)
            {
                var recordOffset = featureListOffset + 2 + (f * 6);
                var tag = Encoding.ASCII.GetString(
                    data.Slice(recordOffset, 4));
                var featureOffset = featureListOffset +
                                    U16(data, recordOffset + 4);
                var lookupIndexCount = U16(data, featureOffset + 2);
                // Cap total lookup-index refs, same reason.
                if ((totalRefs += lookupIndexCount) > MaxFeatureLookupRefs)
                {
                    return null;
                }

                var indices = new List<int>(lookupIndexCount);
                for (var i = 0; i < lookupIndexCount; i++)
                {
                    indices.Add(U16(data, featureOffset + 4 + (i * 2)));
                }

                // A repeated tag merges with its earlier entry into a sorted, duplicate-free index
                // array.
                if (featureMap.TryGetValue(tag, out var existing))
                {
                    var merged = new SortedSet<int>(existing);
                    merged.UnionWith(indices);
                    featureMap[tag] = merged.ToArray();
                }
                else
                {
                    featureMap[tag] = indices.ToArray();
                }
            }

            // Read GDEF GlyphClassDef for mark filtering.
            var glyphClasses = ReadGdefClasses(data, font);

            var engine = new GposEngine(
                bytes,
                allLookups,
                featureMap,
                glyphClasses
            );

            // A font without features or lookups gets null, like a malformed one.
            return engine.HasAny ? engine : null;
        }
        catch (Exception e) when (e is ArgumentException
                                      or IndexOutOfRangeException
                                      or InvalidOperationException)
        {
            // Malformed GPOS -> no GPOS positioning, not a crash.
            return null;
        }
    }

    /// <summary>
    /// The GDEF header holds the GlyphClassDef offset at byte 4, and zero means there is none. A
    /// missing or unreadable table gives an empty map.
    /// </summary>
    internal static IReadOnlyDictionary<int, int> ReadGdefClasses(
        ReadOnlySpan<byte> d, TrueTypeFont font)
    {
        var result = new Dictionary<int, int>();

        try
        {
            if (!font.TryGetTable("GDEF", out var gdef, out _) || gdef < 0)
            {
                return result; // No GDEF table - no mark filtering
            }

            var glyphClassDefOffset = U16(d, gdef + 4);

            if (glyphClassDefOffset == 0)
            {
                return result;
            }

            ReadClassDef(d, gdef + glyphClassDefOffset, result);
        }
        catch (Exception e) when (e is ArgumentException
                                      or IndexOutOfRangeException
                                      or InvalidOperationException)
        {
            // Malformed GDEF -> no mark filtering, not a crash.
        }

        return result;
    }

    /// <summary>
    /// Format 1 assigns consecutive glyphs from startGlyph, so entry i belongs to glyph startGlyph
    /// + i. Class 0 is the default and is never stored in either format.
    /// </summary>
    private static void ReadClassDef(ReadOnlySpan<byte> d, int at,
        Dictionary<int, int> classes)
    {
        var format = U16(d, at);
        if (format == 1)
        {
            // ClassDefFormat1: array indexed by glyph.
            var startGlyph = U16(d, at + 2);
            var glyphCount = U16(d, at + 4);
            for (var i = 0; i < glyphCount; i++)
            {
                var cls = U16(d, at + 6 + (i * 2));
                if (cls != 0)
                {
                    classes[startGlyph + i] = cls;
                }
            }
        }
        else if (format == 2)
        {
            // ClassDefFormat2: range-based.
            var rangeCount = U16(d, at + 2);
            // The count runs across all ranges with a nonzero class; for example, a range 100..199
            // adds 100 glyphs toward MaxClassDefEntries.
            var totalGlyphs = 0;
            for (var i = 0; i < rangeCount; i++)
            {
                var recordOffset = at + 4 + (i * 6);
                var startGlyph = U16(d, recordOffset);
                var endGlyph = U16(d, recordOffset + 2);
                var cls = U16(d, recordOffset + 4);
                if (cls == 0)
                {
                    continue;
                }

                // Cap the total number of glyphs assigned across all
                // records; totalGlyphs is cumulative.
                if (endGlyph >= startGlyph &&
                    (totalGlyphs += endGlyph - startGlyph + 1) >
                    MaxClassDefEntries)
                {
                    // Do not partially apply hostile-font class mutations.
                    classes.Clear();
                    // Passing the cap discards every class read so far, so the engine then treats
                    // no glyph as a mark.
                    return;
                }

                for (int g = startGlyph; g <= endGlyph; g++)
                {
                    classes[g] = cls;
                }
            }
        }
    }

    /// <summary>
    /// Reads outside the data throw ArgumentOutOfRangeException, which the catch blocks in Build
    /// and ReadGdefClasses accept as an ArgumentException.
    /// </summary>
    private static ushort U16(ReadOnlySpan<byte> s, int at) =>
        BinaryPrimitives.ReadUInt16BigEndian(s.Slice(at));

    private static uint U32(ReadOnlySpan<byte> s, int at) =>
        BinaryPrimitives.ReadUInt32BigEndian(s.Slice(at));
}
