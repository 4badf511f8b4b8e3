/*
 * Applies a font's glyph substitution table to a sequence of glyph ids, and optionally keeps a
 * parallel list of source cluster indices in step with it. Build reads the lookup list and the
 * feature lists of the default language systems once, and resolves extension subtables to their
 * embedded tables. ApplyTracked then gathers the lookups of the requested feature tags and runs
 * each one over a copy of the input. At each cursor position, the subtables of a lookup are tried
 * in order until one substitutes. Chained contexts recurse into nested lookups at their own
 * position. A shared work counter and a nesting depth limit bound the total effort of one call.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace Wellavik.UI.Text.Fonts;

/// <summary>GSUB-Lookups (Substitution), segmentweise. Stark vereinfacht:
/// Single (Typ 1, Fmt1/2), Multiple (Typ 2), Ligatur (Typ 4), ChainContext (Typ 6, Fmt 1/2/3),
/// Extension (Typ 7). Alle nicht zutreffenden Tabellen bleiben unveraendert.
///
/// Nach jeder Ersetzung rueckt der Cursor um mindestens eine Glyphe weiter, damit die Arbeit
/// begrenzt bleibt. Verschachtelte Lookups laufen an der eigenen Position; erst nach ihrem Ende
/// addiert der Aufrufer die verbrauchte Laenge auf seinen Cursor. Ohne Ersetzung liefert eine
/// Tabelle 0, und die naechste Tabelle wird versucht.</summary>
internal sealed class GsubEngine
{
    /// <summary>
    /// Raw font bytes; every offset in _lookups and every offset computed while applying is an
    /// absolute index into this array.
    /// </summary>
    readonly byte[] _data;
    /// <summary>
    /// Indexed by lookup index as stored in the font; a nested lookup record refers to entries here
    /// by the same index.
    /// </summary>
    readonly Lookup[] _lookups;
    /// <summary>
    /// Feature tag to lookup indices; a tag listed by several default language systems holds the
    /// sorted union of their lists.
    /// </summary>
    readonly Dictionary<string, int[]> _featureLookups;
    /// <summary>
    /// Set only for the duration of ApplyTracked; while set, Multiple and Ligature edit it at the
    /// same indices as the glyph sequence, so both lists keep equal length.
    /// </summary>
    List<int>? _cluster;

    internal const int MaxNestingDepth = 16;
    internal const int MaxSequenceLength = 65536;
    internal const int MaxSubtables = 65536;
    internal const int MaxFeatureLookupRefs = 65536;
    /// <summary>
    /// Budget counted by DarfArbeiten across all nested records and subtables of one ApplyTracked
    /// call; once it is exhausted, nested lookups stop but top-level lookups keep running.
    /// </summary>
    internal const int MaxArbeit = 1048576;

    /// <summary>
    /// Current chain-context recursion depth, raised and restored around each nested call by
    /// ApplyNestedLookups.
    /// </summary>
    int _nestingDepth;
    /// <summary>
    /// Work units used in the current call; reset at the start of ApplyTracked.
    /// </summary>
    int _arbeit;

    private GsubEngine(byte[] data, Lookup[] lookups, Dictionary<string, int[]> featureLookups)
    {
        _data = data; _lookups = lookups; _featureLookups = featureLookups;
    }

    /// <summary>
    /// Build returns null instead of an engine for which this is false, so a built engine always
    /// reports true.
    /// </summary>
    public bool HasAny => _featureLookups.Count > 0 && _lookups.Length > 0;

    public List<int> Apply(IReadOnlyList<int> glyphs, params string[] featureTags)
        => ApplyTracked(glyphs, null, featureTags);

    /// <summary>Verfolgt je verbleibender Glyphe den Ursprungsindex (Cluster) mit: Multiple und
    /// Ligatur veraendern die Laenge, und genau diese Zuordnung braucht danach die Positionierung.
    /// Ohne Uebergabe verhaelt sich alles wie <see cref="Apply"/>.</summary>
    public List<int> ApplyTracked(IReadOnlyList<int> glyphs, List<int>? cluster,
        params string[] featureTags)
    {
        // The cluster list is edited in place, so it has to start with exactly one entry per input
        // glyph.
        if (cluster != null && cluster.Count != glyphs.Count)
            throw new ArgumentException("Je Glyphe ist genau ein Cluster noetig.", nameof(cluster));
        // These fields hold per-call state on the instance, so calls on one instance have to run
        // one after another.
        _cluster = cluster; _arbeit = 0;
        try { return ApplyAll(glyphs, featureTags); }
        finally { _cluster = null; }
    }

    /// <summary>
    /// Work units used by the most recent call, at most MaxArbeit.
    /// </summary>
    internal int Arbeit => _arbeit;

    bool DarfArbeiten()
    {
        // Returns false once the budget is spent without counting further, so the value stays
        // capped at MaxArbeit.
        if (_arbeit >= MaxArbeit) return false;
        _arbeit++;
        return true;
    }

    List<int> ApplyAll(IReadOnlyList<int> glyphs, string[] featureTags)
    {
        // Works on a copy, so the caller's input list stays unchanged.
        var seq = new List<int>(glyphs);
        // The sorted set applies lookups in ascending lookup index, whichever feature named them,
        // and applies a lookup named by two requested tags only once.
        var lookups = new SortedSet<int>();
        foreach (var tag in featureTags)
            if (_featureLookups.TryGetValue(tag, out var list))
                foreach (var li in list) lookups.Add(li);
        foreach (var li in lookups) ApplyLookup(li, seq);
        return seq;
    }

    void ApplyLookup(int lookupIndex, List<int> seq)
    {
        if (lookupIndex < 0 || lookupIndex >= _lookups.Length) return;
        var lk = _lookups[lookupIndex];
        // Der Cursor muss je Iteration um mindestens eine Glyphe vorruecken, damit die Arbeit
        // begrenzt bleibt.
        var d = _data.AsSpan();
        // The cap is fixed from the starting length; for example, 10 glyphs allow 10 * 4 + 16 = 56
        // iterations even if Multiple substitutions grow the sequence.
        int i = 0, guard = 0, maxIter = seq.Count * 4 + MaxNestingDepth;
        while (i < seq.Count && guard++ < maxIter)
        {
            int advanced = 0;
            foreach (var sub in lk.SubOffsets)
            {
                // The first subtable that substitutes ends the search at this position; its return
                // value is how many glyphs it consumed.
                advanced = ApplySubtable(d, lk.Type, sub, seq, i);
                if (advanced > 0) break;
            }
            // Without a substitution the cursor still moves by one, so each iteration makes
            // progress.
            i += advanced > 0 ? advanced : 1;
        }
    }

    int ApplySubtable(ReadOnlySpan<byte> d, int type, int sub, List<int> seq, int i)
    {
        try
        {
            // Extension lookups need no case here because Build already replaced them with their
            // embedded type; the other types yield 0 and are skipped.
            return type switch
            {
                1 => ApplySingle(d, sub, seq, i),
                2 => ApplyMultiple(d, sub, seq, i),
                4 => ApplyLigature(d, sub, seq, i),
                6 => ApplyChainContext(d, sub, seq, i),
                _ => 0,
            };
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException
                                   or InvalidOperationException) { return 0; }
    }

    #region Single (1)
    // Liefert 1 bei Ersetzung, 0 ohne Ersetzung. Der Fortschritt ohne Ersetzung entsteht
    // in ApplyLookup.
    static int ApplySingle(ReadOnlySpan<byte> d, int sub, List<int> seq, int i)
    {
        // Format 1 adds a signed delta and format 2 looks up a replacement by coverage index; any
        // other format substitutes nothing.
        ushort fmt = U16(d, sub);
        int cov = sub + U16(d, sub + 2);
        int idx = CoverageIndex(d, cov, seq[i]);
        if (idx < 0) return 0;
        if (fmt == 1)
        {
            short delta = (short)U16(d, sub + 4);
            // The result wraps into the 16-bit glyph range; for example, glyph 5 with delta -7
            // gives -2 & 0xFFFF = 65534.
            seq[i] = (seq[i] + delta) & 0xFFFF; return 1;
        }
        if (fmt == 2)
        {
            ushort gc = U16(d, sub + 4);
            // A coverage index beyond the substitute array counts as no substitution rather than
            // reading past it.
            if (idx >= gc) return 0;
            seq[i] = U16(d, sub + 6 + idx * 2); return 1;
        }
        return 0;
    }
    #endregion

    #region Multiple (2)
    int ApplyMultiple(ReadOnlySpan<byte> d, int sub, List<int> seq, int i)
    {
        if (U16(d, sub) != 1) return 0;
        int cov = sub + U16(d, sub + 2);
        int idx = CoverageIndex(d, cov, seq[i]);
        if (idx < 0) return 0;
        ushort seqCount = U16(d, sub + 4);
        if (idx >= seqCount) return 0;
        int off = sub + U16(d, sub + 6 + idx * 2);
        ushort glyphCount = U16(d, off);
        // Die gemeinsame Laengengrenze gilt auch fuer Ersetzungsglyphen, die eine spaetere Tabelle
        // in derselben Ebene noch verarbeiten kann.
        if (seq.Count - 1 + glyphCount > MaxSequenceLength) return 0;
        // The replacement glyphs are read completely before the sequence is touched, so a read
        // failure on malformed data leaves seq unchanged.
        var outGlyphs = new int[glyphCount];
        for (int k = 0; k < glyphCount; k++) outGlyphs[k] = U16(d, off + 2 + k * 2);
        seq.RemoveAt(i);
        seq.InsertRange(i, outGlyphs);
        if (_cluster != null)
        {
            // Each replacement glyph inherits the cluster of the glyph it replaces; for example,
            // cluster 7 replaced by three glyphs becomes 7, 7, 7.
            int c = _cluster[i];
            _cluster.RemoveAt(i);
            var cl = new int[glyphCount];
            Array.Fill(cl, c);
            _cluster.InsertRange(i, cl);
        }
        // The cursor skips the inserted glyphs so this lookup does not process them again; an
        // empty replacement still reports 1.
        return glyphCount > 0 ? glyphCount : 1;
    }
    #endregion

    #region Ligatur (4)
    int ApplyLigature(ReadOnlySpan<byte> d, int sub, List<int> seq, int i)
    {
        if (U16(d, sub) != 1) return 0;
        int cov = sub + U16(d, sub + 2);
        int idx = CoverageIndex(d, cov, seq[i]);
        if (idx < 0) return 0;
        ushort setCount = U16(d, sub + 4);
        if (idx >= setCount) return 0;
        int setOff = sub + U16(d, sub + 6 + idx * 2);
        ushort ligCount = U16(d, setOff);
        // Ligatures in a set are tried in font order, and the first one whose components all match
        // wins.
        for (int k = 0; k < ligCount; k++)
        {
            int ligOff = setOff + U16(d, setOff + 2 + k * 2);
            ushort target = U16(d, ligOff);
            ushort compCount = U16(d, ligOff + 2);
            // The first component is the covered glyph at i, so the stored component glyphs start
            // at the second one.
            if (compCount < 1 || i + compCount > seq.Count) continue;
            bool ok = true;
            for (int c = 1; c < compCount; c++)
                if (seq[i + c] != U16(d, ligOff + 4 + (c - 1) * 2)) { ok = false; break; }
            if (!ok) continue;
            if (_cluster != null)
            {
                // Die Ligatur steht fuer alle verschmolzenen Zeichen zusammen und erhaelt den
                // kleinsten Cluster ihrer Bestandteile.
                int first = _cluster[i];
                // For example, components with clusters 4, 3 and 5 give the ligature cluster 3.
                for (int j = 1; j < compCount; j++) first = System.Math.Min(first, _cluster[i + j]);
                _cluster.RemoveRange(i, compCount);
                _cluster.Insert(i, first);
            }
            // The components collapse to a single glyph and the cursor moves past it only, so the
            // following glyphs can still form ligatures.
            seq.RemoveRange(i, compCount);
            seq.Insert(i, target);
            return 1;
        }
        return 0;
    }
    #endregion

    #region ChainContext (6)
    int ApplyChainContext(ReadOnlySpan<byte> d, int sub, List<int> seq, int i)
    {
        ushort fmt = U16(d, sub);
        return fmt switch
        {
            1 => ApplyChainFormat1(d, sub, seq, i),
            2 => ApplyChainFormat2(d, sub, seq, i),
            3 => ApplyChainFormat3(d, sub, seq, i),
            _ => 0,
        };
    }

    int ApplyChainFormat1(ReadOnlySpan<byte> d, int sub, List<int> seq, int i)
    {
        // Format 1 matches exact glyph ids; the rule set is chosen by the coverage index of the
        // glyph at i.
        int covOff = sub + U16(d, sub + 2);
        int idx = CoverageIndex(d, covOff, seq[i]);
        if (idx < 0) return 0;
        ushort ruleSetCount = U16(d, sub + 4);
        if (idx >= ruleSetCount) return 0;
        int ruleSetOff = sub + U16(d, sub + 6 + idx * 2);
        ushort ruleCount = U16(d, ruleSetOff);
        for (int rIndex = 0; rIndex < ruleCount; rIndex++)
        {
            int rule = ruleSetOff + U16(d, ruleSetOff + 2 + rIndex * 2);
            ushort btCount = U16(d, rule); int q = rule + 2;
            int[] bt = ReadGids(d, q, btCount); q += btCount * 2;
            ushort inputCount = U16(d, q); q += 2;
            // The stored input list leaves out the first glyph, which coverage already matched,
            // hence the count minus one.
            int[] input = ReadGids(d, q, inputCount - 1); q += (inputCount - 1) * 2;
            ushort laCount = U16(d, q); q += 2;
            int[] la = ReadGids(d, q, laCount); q += laCount * 2;
            ushort substCount = U16(d, q); q += 2;
            if (MatchGids(seq, i, bt, input, la))
            {
                ApplyNestedLookups(d, q, substCount, seq, i);
                // Returns the rule's input length at the original position, even when the nested
                // lookups changed the sequence length.
                return inputCount;
            }
        }
        return 0;
    }

    int ApplyChainFormat2(ReadOnlySpan<byte> d, int sub, List<int> seq, int i)
    {
        int covOff = sub + U16(d, sub + 2);
        if (CoverageIndex(d, covOff, seq[i]) < 0) return 0;
        int btClassDef = sub + U16(d, sub + 4);
        int inputClassDef = sub + U16(d, sub + 6);
        int laClassDef = sub + U16(d, sub + 8);
        ushort classSetCount = U16(d, sub + 10);
        // The rule set is chosen by the input class of the glyph at i; glyphs missing from the
        // class definition fall into class 0.
        int cls = ClassOf(d, inputClassDef, seq[i]);
        if (cls >= classSetCount) return 0;
        ushort ruleSetOff = U16(d, sub + 12 + cls * 2);
        // A zero offset means that class has no rules.
        if (ruleSetOff == 0) return 0;
        int rsOff = sub + ruleSetOff;
        ushort ruleCount = U16(d, rsOff);
        for (int r = 0; r < ruleCount; r++)
        {
            int rule = rsOff + U16(d, rsOff + 2 + r * 2);
            ushort btCount = U16(d, rule); int q = rule + 2;
            int[] bt = ReadGids(d, q, btCount); q += btCount * 2;
            ushort inputCount = U16(d, q); q += 2;
            int[] input = ReadGids(d, q, inputCount - 1); q += (inputCount - 1) * 2;
            ushort laCount = U16(d, q); q += 2;
            int[] la = ReadGids(d, q, laCount); q += laCount * 2;
            ushort substCount = U16(d, q); q += 2;
            if (MatchClasses(d, seq, i, btClassDef, bt, inputClassDef, input,
                             laClassDef, la))
            {
                ApplyNestedLookups(d, q, substCount, seq, i);
                return inputCount;
            }
        }
        return 0;
    }

    int ApplyChainFormat3(ReadOnlySpan<byte> d, int sub, List<int> seq, int i)
    {
        // Format 3 stores coverage offsets for every position, the first input glyph included, so
        // each position is checked against its own coverage table.
        int q = sub + 2;
        ushort btCount = U16(d, q); q += 2;
        int[] bt = ReadOffsets(d, q, btCount, sub); q += btCount * 2;
        ushort inputCount = U16(d, q); q += 2;
        int[] input = ReadOffsets(d, q, inputCount, sub); q += inputCount * 2;
        ushort laCount = U16(d, q); q += 2;
        int[] la = ReadOffsets(d, q, laCount, sub); q += laCount * 2;
        ushort substCount = U16(d, q); q += 2;
        if (i + inputCount > seq.Count) return 0;
        for (int k = 0; k < inputCount; k++)
            if (CoverageIndex(d, input[k], seq[i + k]) < 0) return 0;
        for (int k = 0; k < btCount; k++)
        {
            // Backtrack entries run backwards: the first one checks the glyph right before i.
            int pos = i - 1 - k;
            if (pos < 0 || CoverageIndex(d, bt[k], seq[pos]) < 0) return 0;
        }
        for (int k = 0; k < laCount; k++)
        {
            int pos = i + inputCount + k;
            if (pos >= seq.Count || CoverageIndex(d, la[k], seq[pos]) < 0) return 0;
        }
        // The context checks come first and are complete; nested lookups run only once every check
        // has passed.
        ApplyNestedLookups(d, q, substCount, seq, i);
        return inputCount;
    }

    void ApplyNestedLookups(ReadOnlySpan<byte> d, int recOffset, int recCount, List<int> seq, int i)
    {
        // At the depth limit the nested substitutions are silently dropped, but the calling rule
        // still reports its match length.
        if (_nestingDepth >= MaxNestingDepth) return;
        _nestingDepth++;
        try { ApplyNestedRecords(d, recOffset, recCount, seq, i); }
        finally { _nestingDepth--; }
    }

    void ApplyNestedRecords(ReadOnlySpan<byte> d, int recOffset, int recCount,
        List<int> seq, int i)
    {
        for (int r = 0; r < recCount && DarfArbeiten(); r++)
        {
            // Each record is four bytes: an input position relative to i, then a lookup index.
            ushort seqIdx = U16(d, recOffset + r * 4);
            ushort lookupIdx = U16(d, recOffset + r * 4 + 2);
            int pos = i + seqIdx;
            if (pos < 0 || pos >= seq.Count || lookupIdx >= _lookups.Length) continue;
            var nested = _lookups[lookupIdx];
            foreach (var sub in nested.SubOffsets)
            {
                if (!DarfArbeiten()) return;
                // As in ApplyLookup, the first subtable that substitutes ends the search for this
                // record; a nested chain context raises the depth again through this path.
                if (ApplySubtable(d, nested.Type, sub, seq, pos) > 0) break;
            }
        }
    }
    #endregion

    #region Match-Helfer
    bool MatchGids(List<int> seq, int i, int[] backtrack, int[] input, int[] lookahead)
    {
        // The input array leaves out the glyph at i, so its entries compare from i + 1 onwards.
        if (i + 1 + input.Length > seq.Count) return false;
        for (int k = 0; k < input.Length; k++) if (seq[i + 1 + k] != input[k]) return false;
        for (int k = 0; k < backtrack.Length; k++)
        { int pos = i - 1 - k; if (pos < 0 || seq[pos] != backtrack[k]) return false; }
        // Lookahead starts right after the full input run, the first glyph included.
        int start = i + input.Length + 1;
        for (int k = 0; k < lookahead.Length; k++)
        { int pos = start + k; if (pos >= seq.Count || seq[pos] != lookahead[k]) return false; }
        return true;
    }

    static bool MatchClasses(ReadOnlySpan<byte> d, List<int> seq, int i,
        int backtrackClassDef, int[] backtrack, int inputClassDef, int[] input,
        int lookaheadClassDef, int[] lookahead)
    {
        if (i + 1 + input.Length > seq.Count) return false;
        for (int k = 0; k < input.Length; k++)
            if (ClassOf(d, inputClassDef, seq[i + 1 + k]) != input[k]) return false;
        for (int k = 0; k < backtrack.Length; k++)
        { int pos = i - 1 - k; if (pos < 0 || ClassOf(d, backtrackClassDef, seq[pos]) != backtrack[k]) return false; }
        int start = i + input.Length + 1;
        for (int k = 0; k < lookahead.Length; k++)
        { int pos = start + k; if (pos >= seq.Count || ClassOf(d, lookaheadClassDef, seq[pos]) != lookahead[k]) return false; }
        return true;
    }
    #endregion

    #region Lese-Helfer
    static int[] ReadGids(ReadOnlySpan<byte> d, int at, int count)
    {
        // A negative count gives an empty array; this covers an input count of 0, where the
        // callers ask for count minus one.
        if (count < 0) return [];
        var a = new int[count];
        for (int k = 0; k < count; k++) a[k] = U16(d, at + k * 2);
        return a;
    }

    static int[] ReadOffsets(ReadOnlySpan<byte> d, int at, int count, int baseOffset)
    {
        var a = new int[count];
        // Coverage offsets are relative to the start of the subtable, so each one becomes absolute
        // by adding the subtable base.
        for (int k = 0; k < count; k++) a[k] = baseOffset + U16(d, at + k * 2);
        return a;
    }

    /// <summary>Coverage-Format 1 (Glyphen-Liste) und 2 (Bereichsliste). Achtung: Die
    /// Bereichsliste enthaelt je Bereich den Coverage-Index seiner Startglyphe - die Glyphe im
    /// Bereich start..end liegt an Coverage-Index startIndex+(gid-start).</summary>
    static int CoverageIndex(ReadOnlySpan<byte> d, int at, int gid)
    {
        ushort fmt = U16(d, at);
        if (fmt == 1)
        {
            ushort count = U16(d, at + 2);
            for (int k = 0; k < count; k++)
                if (U16(d, at + 4 + k * 2) == gid) return k;
        }
        else if (fmt == 2)
        {
            ushort count = U16(d, at + 2);
            for (int k = 0; k < count; k++)
            {
                int r = at + 4 + k * 6;
                int start = U16(d, r), end = U16(d, r + 2);
                int gcovOff = U16(d, r + 4);
                // For example, a range of 10 to 20 with start index 5 maps glyph 13 to 5 + (13 -
                // 10) = 8.
                if (gid >= start && gid <= end) return gcovOff + (gid - start);
            }
        }
        // Also returned for unknown coverage formats, so such tables simply never match.
        return -1;
    }

    static int ClassOf(ReadOnlySpan<byte> d, int at, int gid)
    {
        ushort fmt = U16(d, at);
        if (fmt == 1)
        {
            int startGlyph = U16(d, at + 2);
            ushort count = U16(d, at + 4);
            // Format 1 covers glyphs startGlyph up to startGlyph + count - 1; for example, start
            // 100 with count 3 maps glyph 101 to the second entry.
            if (gid >= startGlyph && gid < startGlyph + count)
                return U16(d, at + 6 + (gid - startGlyph) * 2);
        }
        else if (fmt == 2)
        {
            ushort count = U16(d, at + 2);
            for (int k = 0; k < count; k++)
            {
                int r = at + 4 + k * 6;
                int start = U16(d, r), end = U16(d, r + 2);
                if (gid >= start && gid <= end) return U16(d, r + 4);
            }
        }
        // Glyphs outside every range and any unknown format fall into class 0, as the chain format
        // 2 rules expect.
        return 0;
    }
    #endregion

    #region Bau und Binaerhelfer
    public static GsubEngine? Build(TrueTypeFont font)
    {
        // Build fails gracefully: read errors in malformed data are caught below and produce null
        // instead of a partial engine.
        byte[] data = font.Bytes.ToArray(); var d = data.AsSpan();
        try
        {
            // The table offset t is the base of the GSUB header, whose feature list offset sits at
            // byte 6 and lookup list offset at byte 8.
            if (!font.TryGetTable("GSUB", out int t, out int _) || t < 0) return null;
            int featureListOff = t + U16(d, t + 6);
            int lookupListOff = t + U16(d, t + 8);
            ushort lookupCount = U16(d, lookupListOff);
            var lookups = new Lookup[lookupCount];
            int lookupEntries = 0;
            for (int i = 0; i < lookupCount; i++)
            {
                int li = lookupListOff + U16(d, lookupListOff + 2 + i * 2);
                ushort rawType = U16(d, li);
                ushort subCount = U16(d, li + 4);
                // The subtable limit is counted across all lookups together, and going over it
                // rejects the whole table.
                if ((lookupEntries += subCount) > MaxSubtables) return null;
                var subs = new List<int>(subCount);
                // Bei Extension-Tabellen (Typ 7) gilt der Typ der eingebetteten Tabelle, und
                // der Unterlauf zeigt auf die eingebettete Tabelle.
                ushort type = rawType;
                for (int s = 0; s < subCount; s++)
                {
                    int sub = li + U16(d, li + 6 + s * 2);
                    if (rawType == 7)
                    {
                        type = U16(d, sub + 2);
                        // The extension offset is 32 bits and relative to the extension subtable
                        // itself.
                        subs.Add(sub + (int)U32(d, sub + 4));
                    }
                    else subs.Add(sub);
                }
                lookups[i] = new Lookup(type, subs.ToArray());
            }

            var featureLookups = new Dictionary<string, int[]>();
            ushort featureCount = U16(d, featureListOff);
            int featureEntries = 0;
            var standard = StandardMerkmale(d, t);
            for (int i = 0; i < featureCount; i++)
            {
                // Only features named by a default language system are read; all others stay
                // unused whatever tags a caller passes.
                if (!standard.Contains(i)) continue;
                int fr = featureListOff + 2 + i * 6;
                // Feature records are six bytes: a four-byte ASCII tag followed by an offset.
                string tag = Encoding.ASCII.GetString(d.Slice(fr, 4));
                int fOff = featureListOff + U16(d, fr + 4);
                ushort listed = U16(d, fOff + 2);
                if ((featureEntries += listed) > MaxFeatureLookupRefs) return null;
                var ls = new List<int>(listed);
                for (int k = 0; k < listed; k++) ls.Add(U16(d, fOff + 4 + k * 2));
                if (featureLookups.TryGetValue(tag, out var existing))
                {
                    // When several records share a tag, their lookup lists are merged into one
                    // sorted, duplicate-free list.
                    var merged = new SortedSet<int>(existing);
                    merged.UnionWith(ls);
                    featureLookups[tag] = merged.ToArray();
                }
                else featureLookups[tag] = ls.ToArray();
            }

            var eng = new GsubEngine(data, lookups, featureLookups);
            // A table that yields no usable feature or no lookup gives null, so callers only ever
            // receive an engine for which HasAny is true.
            return eng.HasAny ? eng : null;
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException
                                  or InvalidOperationException) { return null; }
    }

    /// <summary>Die alten indischen Skript-Tags mit ihren neuen (Indic-Fassung 2).</summary>
    static readonly Dictionary<string, string> NeueIndischeTags = new()
    {
        ["deva"] = "dev2", ["beng"] = "bng2", ["guru"] = "gur2", ["gujr"] = "gjr2", ["orya"] = "ory2",
        ["taml"] = "tml2", ["telu"] = "tel2", ["knda"] = "knd2", ["mlym"] = "mlm2", ["mymr"] = "mym2",
    };

    /// <summary>Die Merkmale (Index in der FeatureList), die die Standard-Sprachsysteme der Skripte nennen, ohne die
    /// alten indischen Skripte, deren neue Fassung die Schrift auch traegt: sprachgebundene Merkmale (etwa das
    /// marathische locl) gelten nicht fuer jeden Text, und die Lookups der alten indischen Fassung erwarten deren
    /// umgestellte Folge (Konsonant vor Virama). So waehlt auch HarfBuzz ohne Sprachangabe.</summary>
    static HashSet<int> StandardMerkmale(ReadOnlySpan<byte> d, int gsub)
    {
        // The script list offset is at byte 4 of the GSUB header; its script records are six bytes
        // each, a tag and an offset.
        int list = gsub + U16(d, gsub + 4);
        var skripte = new List<string>();
        for (int s = 0; s < U16(d, list); s++) skripte.Add(Encoding.ASCII.GetString(d.Slice(list + 2 + s * 6, 4)));
        var merkmale = new HashSet<int>();
        for (int s = 0; s < skripte.Count; s++)
        {
            // Skips an old Indic script only when the font also lists its newer counterpart; for
            // example, with both deva and dev2 present, only dev2 contributes features.
            if (NeueIndischeTags.TryGetValue(skripte[s], out var neu) && skripte.Contains(neu)) continue;
            int script = list + U16(d, list + 2 + s * 6 + 4), langSys = U16(d, script);
            // A zero offset means the script has no default language system, so it adds nothing.
            if (langSys == 0) continue;
            // The value 0xFFFF can be added as well, but it never matches, because feature indices
            // checked in Build are always below featureCount.
            merkmale.Add(U16(d, script + langSys + 2));                 // requiredFeatureIndex (0xFFFF: keines)
            for (int k = 0; k < U16(d, script + langSys + 4); k++) merkmale.Add(U16(d, script + langSys + 6 + k * 2));
        }
        return merkmale;
    }

    /// <summary>
    /// OpenType data is big-endian; an offset past the end throws ArgumentOutOfRangeException,
    /// which the callers catch as an ArgumentException.
    /// </summary>
    static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s[at..]);
    static uint U32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt32BigEndian(s[at..]);
    /// <summary>
    /// Type is already resolved from extension lookups, and SubOffsets are absolute positions in
    /// the font bytes.
    /// </summary>
    readonly record struct Lookup(int Type, int[] SubOffsets);
    #endregion
}
