/*
 * Turns a glyph-ID sequence into runs that record which input positions each output glyph covers,
 * using ligature rules read from the font's GSUB table. Build walks the feature list for the
 * requested tags and follows their lookups, directly or through Extension lookups, into format-1
 * Ligature Substitution subtables. It fills a dictionary keyed by each ligature's first glyph and
 * sorts every list longest tail first. Apply starts with one run per glyph and calls MergeOnce
 * repeatedly; each call replaces the first matching head-plus-tail with its ligature, until
 * nothing matches or the pass limit is reached. After Build the instance is only read.
 */
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Bare-bones GSUB shaping, just enough so text renders right: for "Ligature"
/// scripts (Nastaliq, Noto Naskh Arabic, ...) the letter forms are delivered as
/// multi-glyph ligature substitutions keyed off a single input character, so
/// without this the output is a mess. Handles GSUB type&#160;4 (Ligature
/// Substitution) only, also when wrapped in an Extension lookup - enough for
/// that. Binary safety (defence pass): bad blobs fail safe (null) - never an
/// exception.
/// </summary>
internal sealed class GlyphSubstitution
{
    // Chars [FirstIndex, FirstIndex+Length) shape into Glyph.
    public readonly record struct Run(int Glyph, int FirstIndex, int Length);

    // Glyph -> ligatures: (tail glyphs NOT including the head glyph, ligature
    // glyph), longest-first per head glyph. Absent when the font has the GSUB
    // but no ligature substitutions under the requested feature tags.
    private readonly Dictionary<int, List<(int[] Tail, int Ligature)>> _ligatures;

    /// <summary>
    /// Only Build creates instances, and it hands over the dictionary with every list already
    /// sorted longest tail first.
    /// </summary>
    private GlyphSubstitution(
        Dictionary<int, List<(int[] Tail, int Ligature)>> ligatures)
    {
        _ligatures = ligatures;
    }

    /// <summary>True when any ligature substitution exists (worth running
    /// <see cref="Apply"/> at all).</summary>
    public bool HasAny => _ligatures.Count > 0;

    /// <summary>
    /// The returned runs are in input order, and their FirstIndex/Length spans cover the gids list
    /// end to end without gaps; an empty input gives an empty list.
    /// </summary>
    public IReadOnlyList<Run> Apply(IReadOnlyList<int> gids)
    {
        var runs = new List<Run>(gids.Count);
        for (var i = 0; i < gids.Count; i++)
        {
            runs.Add(new Run
            { Glyph = gids[i], FirstIndex = i, Length = 1 });
        }

        // Each merge restarts the scan, so a ligature glyph can head a further merge. A
        // one-component ligature (empty tail) replaces a glyph without shrinking the list, so the
        // cap of gids.Count + 1 passes is what bounds repeated replacements. Example: gids [5,7,9]
        // with head 5, tail [7], ligature 20 gives [(20,0,2),(9,2,1)].
        for (var pass = 0; pass <= gids.Count; pass++)
        {
            if (!MergeOnce(runs))
            {
                break;
            }
        }

        return runs;
    }

    /// <summary>
    /// Scans runs from the left, and at each head glyph tries its candidates in stored order,
    /// longest tail first. Only the first match in the sequence is applied; the method returns
    /// false when no position matches.
    /// </summary>
    private bool MergeOnce(List<Run> runs)
    {
        for (var i = 0; i < runs.Count; i++)
        {
            if (!_ligatures.TryGetValue(runs[i].Glyph,
                    out var candidates))
            {
                continue;
            }

            foreach (var (tail, ligature) in candidates)
            {
                // The tail's last glyph would sit at index i + tail.Length, which must be an
                // existing run.
                if (i + tail.Length >= runs.Count)
                {
                    continue;
                }

                var match = true;
                for (var k = 0; k < tail.Length; k++)
                {
                    if (runs[i + 1 + k].Glyph != tail[k])
                    {
                        match = false;
                        break;
                    }
                }

                if (!match)
                {
                    continue;
                }

                // The merged run starts at the head's first input index, and its length sums the
                // head and tail runs, so spans from earlier merges carry over; for example, runs
                // of length 2 and 1 merge into length 3.
                var firstIndex = runs[i].FirstIndex;
                var totalLength = 0;
                for (var k = 0; k <= tail.Length; k++)
                {
                    totalLength += runs[i + k].Length;
                }

                runs.RemoveRange(i, tail.Length + 1);
                runs.Insert(i, new Run
                {
                    Glyph = ligature,
                    FirstIndex = firstIndex,
                    Length = totalLength
                });
                return true;
            }
        }

        return false;
    }

    public static GlyphSubstitution Build(TrueTypeFont font,
        params string[] featureTags)
    {
        // With no tags given, only the "liga" feature is read.
        var tags = featureTags is { Length: > 0 }
            ? new HashSet<string>(featureTags)
            : ["liga"];
        var ligatures =
            new Dictionary<int, List<(int[] Tail, int Ligature)>>();
        var data = font.Bytes.Span;
        try
        {
            // TryGetTable reports the table start as an offset into the font bytes; a negative
            // value is treated as no table.
            if (font.TryGetTable("GSUB", out var gsub, out _) && gsub >= 0)
            {
                ReadGsub(data, gsub, ligatures, tags);
            }
        }
        catch (Exception e) when (e is ArgumentException
                                      or IndexOutOfRangeException
                                      or InvalidOperationException)
        {
            // Malformed GSUB -> no ligatures, not a crash.
        }

        foreach (var list in ligatures.Values)
        {
            // Longest-first order lets MergeOnce prefer a three-component ligature over a
            // two-component one with the same head.
            list.Sort((a, b) => b.Tail.Length.CompareTo(a.Tail.Length));
        }

        var result = new GlyphSubstitution(ligatures);
        // Returns null rather than an empty instance when no ligature was read, so callers can
        // skip substitution entirely.
        return result.HasAny ? result : null;
    }

    private static void ReadGsub(ReadOnlySpan<byte> d, int gsub,
        Dictionary<int, List<(int[] Tail, int Ligature)>> ligatures,
        HashSet<string> featureTags)
    {
        // The GSUB header holds the FeatureList offset at byte 6 and the LookupList offset at byte
        // 8, both relative to the table start.
        var featureListOffset = gsub + U16(d, gsub + 6);
        var lookupListOffset = gsub + U16(d, gsub + 8);

        var lookupIndices = new HashSet<int>();
        var featureCount = U16(d, featureListOffset);
        // The script list is not consulted: every feature record with a requested tag contributes,
        // and the set drops lookup indices shared by several records.
        for (var i = 0; i < featureCount; i++)
        {
            // A feature record is a 4-byte ASCII tag followed by a 2-byte offset to its feature
            // table, so records are 6 bytes apart.
            var recordOffset = featureListOffset + 2 + (i * 6);
            var tag = Encoding.ASCII.GetString(
                d.Slice(recordOffset, 4));
            if (!featureTags.Contains(tag))
            {
                continue;
            }

            var featureOffset = featureListOffset +
                                U16(d, recordOffset + 4);
            // A feature table starts with a 2-byte params offset, then the lookup index count,
            // then 2-byte lookup indices.
            var lookupCount = U16(d, featureOffset + 2);
            for (var k = 0; k < lookupCount; k++)
            {
                lookupIndices.Add(
                    U16(d, featureOffset + 4 + (k * 2)));
            }
        }

        var lookupCountTotal = U16(d, lookupListOffset);
        foreach (var idx in lookupIndices)
        {
            if (idx >= lookupCountTotal)
            {
                continue;
            }

            var lookupOffset = lookupListOffset +
                               U16(d, lookupListOffset + 2 + (idx * 2));
            var lookupType = U16(d, lookupOffset);
            // Lookup table layout: type, flag, subtable count, then 2-byte subtable offsets from
            // byte 6.
            var subTableCount = U16(d, lookupOffset + 4);
            for (var s = 0; s < subTableCount; s++)
            {
                var subOffset = lookupOffset +
                                U16(d, lookupOffset + 6 + (s * 2));
                if (lookupType == 7)
                {
                    // Extension Substitution: unwrap to its real type.
                    var extType = U16(d, subOffset + 2);
                    // An Extension subtable holds the wrapped type at byte 2 and a 32-bit offset
                    // at byte 4, relative to the extension subtable itself.
                    var extOffset = subOffset +
                                    (int)U32(d, subOffset + 4);
                    if (extType == 4)
                    {
                        ReadLigatureSubst(d, extOffset, ligatures);
                    }
                }
                else if (lookupType == 4)
                {
                    ReadLigatureSubst(d, subOffset, ligatures);
                }
            }
        }
    }

    private static void ReadLigatureSubst(ReadOnlySpan<byte> d, int sub,
        Dictionary<int, List<(int[] Tail, int Ligature)>> ligatures)
    {
        if (U16(d, sub) != 1)
        {
            return; // Only substitution format 1
        }

        // Format 1 layout: coverage offset at byte 2, ligature set count at byte 4, then the set
        // offsets, all relative to the subtable.
        var coverage = sub + U16(d, sub + 2);
        var setCount = U16(d, sub + 4);
        var covered = ReadCoverageList(d, coverage);
        // The i-th ligature set belongs to the i-th covered glyph, and the loop stops at whichever
        // count is smaller.
        for (var i = 0; i < setCount && i < covered.Count; i++)
        {
            var head = covered[i];
            var set = sub + U16(d, sub + 6 + (i * 2));
            var ligCount = U16(d, set);
            for (var k = 0; k < ligCount; k++)
            {
                var lig = set + U16(d, set + 2 + (k * 2));
                var ligatureGlyph = U16(d, lig);
                // The component count includes the head glyph, so only compCount - 1 glyph IDs
                // follow; a count of 1 gives an empty tail.
                var compCount = U16(d, lig + 2);
                if (compCount < 1)
                {
                    continue;
                }

                var tail = new int[compCount - 1];
                for (var c = 0; c < tail.Length; c++)
                {
                    tail[c] = U16(d, lig + 4 + (c * 2));
                }

                if (!ligatures.TryGetValue(head, out var list))
                {
                    ligatures[head] = list = [];
                }

                list.Add((tail, ligatureGlyph));
            }
        }
    }

    /// <summary>
    /// Returns glyphs in coverage-index order, because ReadLigatureSubst uses each glyph's position
    /// in this list to pick its ligature set. Format 2 ranges are expanded glyph by glyph in record
    /// order, and an unknown format gives an empty list.
    /// </summary>
    private static List<int> ReadCoverageList(ReadOnlySpan<byte> d, int at)
    {
        var glyphs = new List<int>();
        var format = U16(d, at);
        if (format == 1)
        {
            var count = U16(d, at + 2);
            for (var i = 0; i < count; i++)
            {
                glyphs.Add(U16(d, at + 4 + (i * 2)));
            }
        }
        else if (format == 2)
        {
            var rangeCount = U16(d, at + 2);
            for (var i = 0; i < rangeCount; i++)
            {
                var record = at + 4 + (i * 6);
                var start = U16(d, record);
                var end = U16(d, record + 2);
                for (int g = start; g <= end; g++)
                {
                    glyphs.Add(g);
                }
            }
        }

        return glyphs;
    }

    /// <summary>
    /// A read past the end of the data throws ArgumentOutOfRangeException, an ArgumentException,
    /// which Build's catch turns into the no-ligature result.
    /// </summary>
    private static ushort U16(ReadOnlySpan<byte> s, int at) =>
        BinaryPrimitives.ReadUInt16BigEndian(s.Slice(at));

    private static uint U32(ReadOnlySpan<byte> s, int at) =>
        BinaryPrimitives.ReadUInt32BigEndian(s.Slice(at));
}
