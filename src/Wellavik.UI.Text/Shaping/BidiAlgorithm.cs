using System;
using System.Collections.Generic;

namespace Wellavik.UI.Text.Shaping;

/// <summary>UAX #9 level-run analysis for a paragraph of codepoints.</summary>
/// <remarks>
/// The characters are classified, isolate initiators are matched with their PDIs, and
/// embedding levels and directional overrides are assigned by the explicit-levels-and-
/// directions rules (X1–X8) using the directional status stack (RLE/LRE/RLO/LRO/RLI/LRI/
/// FSI/PDF/PDI).  The level runs are joined across matched isolates into isolating run
/// sequences (X10), and the weak-type, paired-bracket, neutral (N0–N2) and implicit-level
/// (I1–I2) rules are applied per sequence, followed by L1 and the L2 reorder.
/// </remarks>
public static class BidiAlgorithm
{
    /// <summary>Maximum explicit embedding depth (UAX #9 default).</summary>
    private const int MaxDepth = 125;

    /// <summary>Paragraph direction taken from the paragraph's first strong character (P2/P3).</summary>
    public const int Auto = -1;

    /// <summary>Direction constant: left-to-right.</summary>
    public const int LeftToRight = 0;

    /// <summary>Direction constant: right-to-left.</summary>
    public const int RightToLeft = 1;

    /// <summary>Resolve a paragraph's per-character bidi levels via X1–X10 + L1–L2.</summary>
    /// <param name="codepoints">Paragraph codepoints.</param>
    /// <param name="baseDirection">Optional forced paragraph direction (see <see cref="Auto"/>).</param>
    /// <returns>A <see cref="BidiResult"/> with the paragraph level, per-character levels and L2 reorder map.</returns>
    public static BidiResult Resolve(IReadOnlyList<int> codepoints, int baseDirection = Auto)
    {
        ArgumentNullException.ThrowIfNull(codepoints);
        int n = codepoints.Count;

        // Preliminary classification.
        var original = new BidiClass[n];
        for (int i = 0; i < n; i++) original[i] = BidiClassTable.Of(codepoints[i]);

        int paraLevel = baseDirection switch
        {
            LeftToRight => 0,
            RightToLeft => 1,
            _ => FirstStrongLevel(original, 0, n)
        };

        var matchingPdi = new int[n];
        var matchingIsolate = new int[n];
        ComputeMatchingIsolates(original, matchingPdi, matchingIsolate);

        // X1–X8: explicit levels and directions.
        var types = (BidiClass[])original.Clone();
        var levels = new int[n];
        DetermineExplicitLevels(original, types, levels, paraLevel, matchingPdi);

        // X9: bidi controls and explicit embedding marks are "removed": they are marked BN,
        // skipped by the later rules and take the level of the preceding character.
        for (int i = 0; i < n; i++)
        {
            if (IsRemovedByX9(original[i])) types[i] = BidiClass.BN;
        }

        int carriedLevel = paraLevel;
        for (int i = 0; i < n; i++)
        {
            if (IsRemovedByX9(original[i])) levels[i] = carriedLevel;
            else carriedLevel = levels[i];
        }

        // X10: build isolating run sequences. A sequence is a run at an isolate initiator
        // through its matching PDI combined with the other runs it joins; here the join is
        // locating the surrounding runs through matchingPdi/matchingIsolate.
        var runs = BuildIsolatingRunSequences(original, types, levels, paraLevel, matchingPdi, matchingIsolate, codepoints);
        foreach (var seq in runs) ResolveSequence(seq, types, levels, codepoints);

        int resolvedLevel = paraLevel;
        for (int i = 0; i < n; i++)
        {
            if (IsRemovedByX9(original[i])) levels[i] = resolvedLevel;
            else resolvedLevel = levels[i];
        }

        // L1: separators / trailing whitespace revert to paragraph level.
        ApplyL1(original, levels, paraLevel, n);

        // L2: compute the visual reorder map.
        var reorder = ComputeReorder(levels, original, paraLevel, n);
        return new BidiResult(paraLevel, levels, reorder);
    }

    /// <summary>BN, and the explicit embedding/override controls removed by X9.</summary>
    private static bool IsRemovedByX9(BidiClass t) =>
        t is BidiClass.BN or BidiClass.RLE or BidiClass.LRE or BidiClass.RLO
             or BidiClass.LRO or BidiClass.PDF;

    /// <summary>Isolate initiators (LRI/RLI/FSI).</summary>
    private static bool IsIsolateInitiator(BidiClass t) => t is BidiClass.LRI or BidiClass.RLI or BidiClass.FSI;

    /// <summary>P2/P3: first strong class in the range outside isolates (0=L, 1=R/AL; none found → 0).</summary>
    private static int FirstStrongLevel(BidiClass[] types, int start, int end)
    {
        int depth = 0;
        for (int i = start; i < end; i++)
        {
            var t = types[i];
            if (IsIsolateInitiator(t)) { depth++; continue; }
            if (t == BidiClass.PDI) { if (depth > 0) depth--; continue; }
            if (depth > 0) continue;
            switch (t)
            {
                case BidiClass.L: return 0;
                case BidiClass.R or BidiClass.AL: return 1;
            }
        }
        return 0;
    }

    /// <summary>BD9 — the index of each isolate initiator's matching PDI (or end), and each PDI's matching initiator.</summary>
    /// <remarks>
    /// Each PDI is paired with the innermost still-open isolate initiator.  An initiator
    /// with no pair gets <c>matchingPdi = n</c> (treated as end of text).
    /// </remarks>
    private static void ComputeMatchingIsolates(BidiClass[] types, int[] matchingPdi, int[] matchingIsolate)
    {
        int n = types.Length;
        for (int i = 0; i < n; i++) { matchingPdi[i] = -1; matchingIsolate[i] = -1; }

        var stack = new Stack<int>();
        for (int i = 0; i < n; i++)
        {
            var t = types[i];
            if (IsIsolateInitiator(t))
            {
                matchingPdi[i] = n; // pair set later when the next PDI is found
                stack.Push(i);
            }
            else if (t == BidiClass.PDI && stack.Count > 0)
            {
                var init = stack.Pop();
                matchingPdi[init] = i;
                matchingIsolate[i] = init;
            }
        }
    }

    /// <summary>X1–X8: assign each character its embedding level and (possibly overridden) directional class.</summary>
    private static void DetermineExplicitLevels(
        BidiClass[] original, BidiClass[] types, int[] levels, int paraLevel, int[] matchingPdi)
    {
        int n = original.Length;
        var stack = new Stack<StatusEntry>();
        stack.Push(new StatusEntry(paraLevel, BidiClass.ON, false));

        int overflowIsolate = 0;
        int overflowEmbedding = 0;
        int validIsolate = 0;

        for (int i = 0; i < n; i++)
        {
            var t = original[i];
            switch (t)
            {
                case BidiClass.RLE or BidiClass.LRE or BidiClass.RLO or BidiClass.LRO:
                {
                    // X2–X5: explicit embedding/override.
                    levels[i] = stack.Peek().Level;
                    int newLevel = t is BidiClass.RLE or BidiClass.RLO ? NextOdd(stack.Peek().Level) : NextEven(stack.Peek().Level);
                    if (newLevel <= MaxDepth && overflowIsolate == 0 && overflowEmbedding == 0)
                    {
                        var over = t == BidiClass.RLO ? BidiClass.R : t == BidiClass.LRO ? BidiClass.L : BidiClass.ON;
                        stack.Push(new StatusEntry(newLevel, over, false));
                    }
                    else if (overflowIsolate == 0) overflowEmbedding++;
                    break;
                }
                case BidiClass.RLI or BidiClass.LRI or BidiClass.FSI:
                {
                    // X5a–X5c: initiate an isolate.
                    levels[i] = stack.Peek().Level;
                    // The initiator itself takes the enclosing override, read before the
                    // isolate's own status is pushed.
                    var topOverride = stack.Peek().Override;
                    if (topOverride != BidiClass.ON) types[i] = topOverride;

                    bool rtl;
                    if (t == BidiClass.FSI)
                    {
                        int last = matchingPdi[i] == n ? n : matchingPdi[i];
                        rtl = FirstStrongLevel(original, i + 1, last) == 1;
                    }
                    else rtl = t == BidiClass.RLI;

                    int newLevel = rtl ? NextOdd(stack.Peek().Level) : NextEven(stack.Peek().Level);
                    if (newLevel <= MaxDepth && overflowIsolate == 0 && overflowEmbedding == 0)
                    {
                        validIsolate++;
                        stack.Push(new StatusEntry(newLevel, BidiClass.ON, true));
                    }
                    else overflowIsolate++;
                    break;
                }
                case BidiClass.PDI:
                {
                    // X6a.
                    if (overflowIsolate > 0) overflowIsolate--;
                    else if (validIsolate > 0)
                    {
                        overflowEmbedding = 0;
                        while (!stack.Peek().Isolate) stack.Pop();
                        stack.Pop();
                        validIsolate--;
                    }
                    levels[i] = stack.Peek().Level;
                    if (stack.Peek().Override != BidiClass.ON) types[i] = stack.Peek().Override;
                    break;
                }
                case BidiClass.PDF:
                {
                    // X7.
                    if (overflowIsolate <= 0)
                    {
                        if (overflowEmbedding > 0) overflowEmbedding--;
                        else if (!stack.Peek().Isolate && stack.Count >= 2) stack.Pop();
                    }
                    levels[i] = stack.Peek().Level;
                    break;
                }
                case BidiClass.B:
                {
                    // X8 — acts as a paragraph delimiter; also reset to paraLevel (L1 re-applied later).
                    stack.Clear();
                    stack.Push(new StatusEntry(paraLevel, BidiClass.ON, false));
                    overflowIsolate = overflowEmbedding = validIsolate = 0;
                    levels[i] = paraLevel;
                    break;
                }
                case BidiClass.BN:
                {
                    // BN is removed by X9 — it takes the current embedding level.
                    levels[i] = stack.Peek().Level;
                    break;
                }
                default:
                {
                    levels[i] = stack.Peek().Level;
                    if (stack.Peek().Override != BidiClass.ON) types[i] = stack.Peek().Override;
                    break;
                }
            }
        }
    }

    private static int NextOdd(int level) => (level + 1) | 1;
    private static int NextEven(int level) => (level + 2) & ~1;

    /// <summary>
    /// Builds the isolating run sequences of X10/BD13: each sequence is a level run
    /// extended through the run holding the matching PDI of an isolate initiator that ends
    /// it.  Each sequence holds its character indices in logical order; its boundaries
    /// give the sos/eos directions.
    /// </summary>
    private static List<RunSequence> BuildIsolatingRunSequences(
        BidiClass[] original, BidiClass[] types, int[] levels, int paraLevel,
        int[] matchingPdi, int[] matchingIsolate, IReadOnlyList<int> codepoints)
    {
        int n = original.Length;
        // Level runs (logical order, BN retained).
        var levelRuns = new List<List<int>>();
        for (int i = 0; i < n; )
        {
            int level = levels[i];
            var run = new List<int> { i };
            int j = i + 1;
            while (j < n && levels[j] == level) { run.Add(j); j++; }
            levelRuns.Add(run);
            i = j;
        }
        // Map character index → level-run index.
        var runOfChar = new int[n];
        for (int r = 0; r < levelRuns.Count; r++)
        {
            foreach (int c in levelRuns[r]) runOfChar[c] = r;
        }

        var inSeq = new bool[levelRuns.Count];
        var sequences = new List<RunSequence>();

        for (int start = 0; start < levelRuns.Count; start++)
        {
            if (inSeq[start]) continue;
            // Skip a run that starts on a matched PDI (it continues its initiator's sequence).
            int first = levelRuns[start][0];
            if (original[first] == BidiClass.PDI && matchingIsolate[first] != -1) continue;

            // Build the sequence by collecting the chain of runs.
            var seqRuns = new List<int> { start };
            inSeq[start] = true;
            int current = start;
            while (true)
            {
                var cur = levelRuns[current];
                int last = cur[cur.Count - 1];
                if (!IsIsolateInitiator(original[last]) || matchingPdi[last] == n) break;
                int pdi = matchingPdi[last];
                int nextRun = runOfChar[pdi];
                if (inSeq[nextRun]) break;
                seqRuns.Add(nextRun);
                inSeq[nextRun] = true;
                current = nextRun;
            }

            var seqIndices = new List<int>();
            foreach (int r in seqRuns) seqIndices.AddRange(levelRuns[r]);

            // sos/eos per X10: parity of the higher of the sequence's level and the adjacent
            // level (paragraph level at the text ends or after an unmatched isolate initiator).
            int seqLevel = levels[seqIndices[0]];
            int firstIdx = seqIndices[0];
            int prevLevel = PreviousNonRemoved(levels, original, firstIdx) is var pidx && pidx >= 0 ? levels[pidx] : paraLevel;
            int sos = Math.Max(seqLevel, prevLevel) % 2;

            int lastIdx = seqIndices[seqIndices.Count - 1];
            int eosLevel;
            if (IsIsolateInitiator(original[lastIdx]) && matchingPdi[lastIdx] == n) eosLevel = Math.Max(seqLevel, paraLevel) % 2;
            else
            {
                int nidx = NextNonRemoved(levels, original, lastIdx);
                int nextLevel = nidx >= 0 ? levels[nidx] : paraLevel;
                eosLevel = Math.Max(seqLevel, nextLevel) % 2;
            }

            sequences.Add(new RunSequence { Indices = seqIndices.ToArray(), Sos = sos, Eos = eosLevel });
        }

        return sequences;
    }

    /// <summary>Nearest preceding index not removed by X9 (BN/RLE/LRE/RLO/LRO/PDF); -1 if none.</summary>
    private static int PreviousNonRemoved(int[] levels, BidiClass[] original, int pos)
    {
        for (int i = pos - 1; i >= 0; i--)
            if (!IsRemovedByX9(original[i])) return i;
        return -1;
    }

    /// <summary>Nearest following index not removed by X9; -1 if none.</summary>
    private static int NextNonRemoved(int[] levels, BidiClass[] original, int pos)
    {
        for (int i = pos + 1; i < original.Length; i++)
            if (!IsRemovedByX9(original[i])) return i;
        return -1;
    }

    /// <summary>Resolve one isolating run sequence (W1–W7, N0–N2, then I1–I2 per char).</summary>
    private static void ResolveSequence(
        RunSequence seq, BidiClass[] types, int[] levels, IReadOnlyList<int> codepoints)
    {
        // Collect non-BN indices in logical order with their current types; BN positions
        // are skipped by the W/N/I rules.
        var indices = seq.Indices;
        var keep = new List<int>(indices.Length);
        foreach (int i in indices) if (types[i] != BidiClass.BN) keep.Add(i);
        int m = keep.Count;
        if (m == 0) return;

        var t = new BidiClass[m];
        for (int i = 0; i < m; i++) t[i] = types[keep[i]];

        // sos/eos as L/R.
        BidiClass sos = seq.Sos == 1 ? BidiClass.R : BidiClass.L;
        BidiClass eos = seq.Eos == 1 ? BidiClass.R : BidiClass.L;

        // W1: NSM takes the previous character's type; after isolate initiators / PDI it becomes ON.
        BidiClass prev = sos;
        for (int i = 0; i < m; i++)
        {
            var h = t[i];
            if (h == BidiClass.NSM)
            {
                t[i] = IsIsolateInitiator(prev) || prev == BidiClass.PDI ? BidiClass.ON : prev;
            }
            prev = t[i];
        }

        // W2: EN → AN when the last strong (L/R/AL) before it is AL.
        var lastStrong = sos;
        for (int i = 0; i < m; i++)
        {
            if (t[i] == BidiClass.EN && lastStrong == BidiClass.AL) t[i] = BidiClass.AN;
            var h = t[i];
            if (h is BidiClass.L or BidiClass.R or BidiClass.AL) lastStrong = t[i];
        }

        // W3: AL → R.
        for (int i = 0; i < m; i++) if (t[i] == BidiClass.AL) t[i] = BidiClass.R;

        // W4: ES between two EN → EN; CS between two EN (or two AN) → that class.
        for (int i = 1; i < m - 1; i++)
        {
            if (t[i] == BidiClass.ES && t[i - 1] == BidiClass.EN && t[i + 1] == BidiClass.EN) t[i] = BidiClass.EN;
            else if (t[i] == BidiClass.CS && t[i - 1] == t[i + 1])
            {
                if (t[i - 1] == BidiClass.EN || t[i - 1] == BidiClass.AN) t[i] = t[i - 1];
            }
        }

        // W5: a run of ET adjacent to EN becomes EN.
        for (int i = 0; i < m; i++)
        {
            if (t[i] != BidiClass.ET) continue;
            int lo = i;
            while (i < m && t[i] == BidiClass.ET) i++;
            bool before = lo > 0 && t[lo - 1] == BidiClass.EN;
            bool after = i < m && t[i] == BidiClass.EN;
            if (before || after)
            {
                for (int k = lo; k < i; k++) t[k] = BidiClass.EN;
            }
            i--;
        }

        // W6: remaining ET, ES, CS → ON.
        for (int i = 0; i < m; i++)
        {
            var h = t[i];
            if (h is BidiClass.ET or BidiClass.ES or BidiClass.CS) t[i] = BidiClass.ON;
        }

        // W7: EN → L when the last strong (L/R) before it is L.
        lastStrong = sos;
        for (int i = 0; i < m; i++)
        {
            if (t[i] == BidiClass.EN && lastStrong == BidiClass.L) t[i] = BidiClass.L;
            var h = t[i];
            if (h is BidiClass.L or BidiClass.R) lastStrong = t[i];
        }

        // N0 (UAX #9 §6.4).
        ResolveBrackets(t, keep, codepoints, sos, levels);

        // N1: a run of neutrals (including isolate initiators and PDI) between two characters
        // of the same direction takes that direction; EN and AN count as R, and sos/eos stand
        // in at the ends of the sequence.
        for (int i = 0; i < m; i++)
        {
            if (!IsNeutralOrIsolate(t[i])) continue;
            int start = i;
            while (i < m && IsNeutralOrIsolate(t[i]))
                i++;
            BidiClass before = start > 0 ? DirectionClass(t[start - 1]) : sos;
            BidiClass after = i < m ? DirectionClass(t[i]) : eos;
            if (before == after && before is BidiClass.L or BidiClass.R)
            {
                for (int k = start; k < i; k++) t[k] = before;
            }
            i = i - 1;
        }

        // N2: remaining neutrals take the embedding direction of their level.
        for (int i = 0; i < m; i++)
        {
            if (!IsNeutralOrIsolate(t[i])) continue;
            t[i] = (levels[keep[i]] & 1) == 0 ? BidiClass.L : BidiClass.R;
        }

        // I1/I2: assign resolved levels per the embedding level.
        for (int i = 0; i < m; i++)
        {
            var v = t[i];
            int lvl = levels[keep[i]];
            if ((lvl & 1) == 0) // L (even)
            {
                if (v == BidiClass.R) levels[keep[i]] = lvl + 1;
                else if (v is BidiClass.EN or BidiClass.AN) levels[keep[i]] = lvl + 2;
            }
            else // R (odd)
            {
                if (v is BidiClass.L or BidiClass.EN or BidiClass.AN) levels[keep[i]] = lvl + 1;
            }
        }

        // Store the resolved types back.
        for (int i = 0; i < m; i++) types[keep[i]] = t[i];
    }

    /// <summary>The "neutrals and isolates" type set used by N1/N2.</summary>
    private static bool IsNeutralOrIsolate(BidiClass t) =>
        t is BidiClass.ON or BidiClass.WS or BidiClass.S or BidiClass.B
          or BidiClass.LRI or BidiClass.RLI or BidiClass.FSI or BidiClass.PDI;

    /// <summary>Direction class of AN/EN/L/R for direction comparison (others unchanged).</summary>
    private static BidiClass DirectionClass(BidiClass t) => t switch
    {
        BidiClass.L => BidiClass.L,
        BidiClass.R or BidiClass.AN or BidiClass.EN => BidiClass.R,
        _ => t
    };

    /// <summary>
    /// N0: bracket-pair-based directional assignment.  Bracket pairs among the ON characters
    /// are found with a stack of openers (BD16; searching stops once the stack exceeds 63
    /// entries, and a closer discards every opener above its match).  Pairs are processed in
    /// order of their openers: a strong type matching the embedding direction inside gives
    /// the embedding direction; only an opposite strong type inside gives the opposite
    /// direction if the preceding context (or sos) is also opposite, else the embedding
    /// direction.  NSMs directly after either bracket take the same direction.
    /// </summary>
    private static void ResolveBrackets(BidiClass[] t, List<int> keep, IReadOnlyList<int> codepoints, BidiClass sos, int[] levels)
    {
        int m = t.Length;

        // BD16: stack of (closing bracket value, opener index).
        var stack = new List<(int PairValue, int Index)>();
        var pairs = new List<(int Open, int Close)>();
        for (int i = 0; i < m && stack.Count <= 63; i++)
        {
            if (t[i] != BidiClass.ON) continue;
            int cp = codepoints[keep[i]];
            int canon = CanonicalBracket(cp);
            // An opener pushes its closer; a closer is matched against the stack from the top.
            if (BracketOpeners.TryGetValue(canon, out int closer)) // opener found
            {
                stack.Add((closer, i));
                continue;
            }
            if (!IsBracketCloser(cp)) continue;
            canon = CanonicalBracket(cp);
            for (int s = stack.Count - 1; s >= 0; s--)
            {
                if (stack[s].PairValue != canon) continue;
                pairs.Add((stack[s].Index, i));
                stack.RemoveRange(s, stack.Count - s); // "All other stack elements ... above removed"
                break;
            }
        }

        // BD16 step 2: process pairs sorted by opening bracket's text start.
        pairs.Sort((a, b) => a.Open.CompareTo(b.Open));

        // Embedding direction of the sequence.
        BidiClass e = (levels[keep[0]] & 1) == 1 ? BidiClass.R : BidiClass.L;

        var sorted = pairs;
        foreach (var (open, close) in sorted)
        {
            BidiClass o = e == BidiClass.L ? BidiClass.R : BidiClass.L;

            bool hasEInside = false, hasOInside = false;
            for (int i = open + 1; i < close; i++)
            {
                BidiClass c = DirectionClass(t[i]);
                if (c == BidiClass.L || c == BidiClass.R)
                {
                    if (c == e) { hasEInside = true; break; }
                    hasOInside = true;
                }
            }

            // N0.b: a strong type matching the embedding direction found → embed both.
            BidiClass assigned;
            if (hasEInside) assigned = e;
            else if (!hasOInside) continue;
            else
            {
                // N0.c: only the opposite direction inside. The context is the last L/R
                // before the opening bracket, else sos.
                BidiClass eoSos = sos;
                for (int i = open - 1; i >= 0; i--)
                {
                    BidiClass c = DirectionClass(t[i]);
                    if (c == BidiClass.L || c == BidiClass.R) { eoSos = c; break; }
                }
                assigned = eoSos == o ? o : e;
            }

            t[open] = assigned;
            t[close] = assigned;

            // NSMs immediately following the opening and closing brackets take assigned.
            for (int i = open + 1; i < m; i++)
            {
                if (codepoints[keep[i]] == 0 || BidiClassTable.Of(codepoints[keep[i]]) != BidiClass.NSM) break;
                t[i] = assigned;
            }
            for (int i = close + 1; i < m; i++)
            {
                if (codepoints[keep[i]] == 0 || BidiClassTable.Of(codepoints[keep[i]]) != BidiClass.NSM) break;
                t[i] = assigned;
            }
        }
    }

    /// <summary>BD16 canonical equivalence (CJK angle brackets → deprecated angles).</summary>
    private static int CanonicalBracket(int cp) => cp switch
    {
        0x3008 => 0x2329,
        0x3009 => 0x232A,
        _ => cp
    };

    /// <summary>True for a BD14/BD15 bracket closer.</summary>
    private static bool IsBracketCloser(int cp) => BracketClosers.Contains(CanonicalBracket(cp));

    /// <summary>L1: reset separators (S/B) and whitespace/isolate runs before them or at the end to the paragraph level.</summary>
    private static void ApplyL1(BidiClass[] original, int[] levels, int paraLevel, int n)
    {
        int trailStart = -1;
        for (int i = 0; i < n; i++)
        {
            var t = original[i];
            // Characters removed by X9 join a whitespace run.
            if (t is BidiClass.S or BidiClass.B)
            {
                levels[i] = paraLevel;
                if (trailStart >= 0)
                {
                    for (int k = trailStart; k < i; k++) levels[k] = paraLevel;
                    trailStart = -1;
                }
            }
            else if (t is BidiClass.WS or BidiClass.FSI or BidiClass.LRI or BidiClass.RLI or BidiClass.PDI)
            {
                if (trailStart < 0) trailStart = i;
            }
            else if (IsRemovedByX9(t))
            {
                if (trailStart < 0) trailStart = i;
            }
            else
            {
                trailStart = -1;
            }
        }
        // Paragraph end — a trailing whitespace/isolate run at the end of the paragraph
        // reverts to paragraph level.
        if (trailStart >= 0)
        {
            for (int i = trailStart; i < n; i++) levels[i] = paraLevel;
        }
    }

    /// <summary>L2 visual reorder map: for each displayed position, the logical source index.</summary>
    /// <remarks>
    /// L2 is applied from the highest level in the text down to the lowest odd level,
    /// reversing each maximal run of characters at that level or above.
    /// </remarks>
    private static int[] ComputeReorder(int[] levels, BidiClass[] original, int paraLevel, int n)
    {
        var order = new int[n];
        for (int i = 0; i < n; i++) order[i] = i;
        if (n == 0) return order;

        int highest = 0, lowestOdd = 127;
        for (int i = 0; i < n; i++)
        {
            int lvl = levels[i];
            if (lvl > highest) highest = lvl;
            if ((lvl & 1) == 1 && lvl < lowestOdd) lowestOdd = lvl;
        }

        for (int level = highest; level >= lowestOdd; level--)
        {
            int i = 0;
            while (i < n)
            {
                if (levels[order[i]] >= level)
                {
                    int start = i;
                    while (i < n && levels[order[i]] >= level) i++;
                    System.Array.Reverse(order, start, i - start);
                }
                else i++;
            }
        }

        return order;
    }

    /// <summary>Build the BD16 opener → closer table from <see cref="BracketPairs"/>.</summary>
    private static Dictionary<int, int> BuildOpeners()
    {
        var d = new Dictionary<int, int>(BracketPairs.Length);
        foreach (var (open, close) in BracketPairs)
        {
            d[open] = close;
        }
        return d;
    }

    /// <summary>Build the BD16 closer set from <see cref="BracketPairs"/>.</summary>
    private static HashSet<int> BuildClosers()
    {
        var s = new HashSet<int>();
        foreach (var (_, close) in BracketPairs) s.Add(close);
        return s;
    }

    /// <summary>BD14/BD15 paired-bracket table: the 64 opener/closer pairs from Unicode's BidiBrackets.txt.</summary>
    private static readonly (int Open, int Close)[] BracketPairs =
    {
        (0x0028, 0x0029), (0x005B, 0x005D), (0x007B, 0x007D),
        (0x0F3A, 0x0F3B), (0x0F3C, 0x0F3D), (0x169B, 0x169C),
        (0x2045, 0x2046), (0x207D, 0x207E), (0x208D, 0x208E),
        (0x2308, 0x2309), (0x230A, 0x230B),
        (0x2329, 0x232A),                     // also folded from CJK brackets by CanonicalBracket
        (0x2768, 0x2769), (0x276A, 0x276B), (0x276C, 0x276D), (0x276E, 0x276F),
        (0x2770, 0x2771), (0x2772, 0x2773), (0x2774, 0x2775),
        (0x27C5, 0x27C6), (0x27E6, 0x27E7), (0x27E8, 0x27E9),
        (0x27EA, 0x27EB), (0x27EC, 0x27ED), (0x27EE, 0x27EF),
        (0x2983, 0x2984), (0x2985, 0x2986), (0x2987, 0x2988),
        (0x2989, 0x298A), (0x298B, 0x298C), (0x298D, 0x2990),
        (0x298F, 0x298E), (0x2991, 0x2992), (0x2993, 0x2994),
        (0x2995, 0x2996), (0x2997, 0x2998), (0x29D8, 0x29D9),
        (0x29DA, 0x29DB), (0x29FC, 0x29FD), (0x2E22, 0x2E23),
        (0x2E24, 0x2E25), (0x2E26, 0x2E27), (0x2E28, 0x2E29),
        (0x2E55, 0x2E56), (0x2E57, 0x2E58), (0x2E59, 0x2E5A),
        (0x2E5B, 0x2E5C),
        (0x3008, 0x3009), (0x300A, 0x300B), (0x300C, 0x300D),
        (0x300E, 0x300F), (0x3010, 0x3011), (0x3014, 0x3015),
        (0x3016, 0x3017), (0x3018, 0x3019), (0x301A, 0x301B),
        (0xFE59, 0xFE5A), (0xFE5B, 0xFE5C), (0xFE5D, 0xFE5E),
        (0xFF08, 0xFF09), (0xFF3B, 0xFF3D), (0xFF5B, 0xFF5D),
        (0xFF5F, 0xFF60), (0xFF62, 0xFF63),
    };

    /// <summary>BD16 opener → closer table built from <see cref="BracketPairs"/>.</summary>
    private static readonly Dictionary<int, int> BracketOpeners = BuildOpeners();

    /// <summary>BD16 closer set built from <see cref="BracketPairs"/>.</summary>
    private static readonly HashSet<int> BracketClosers = BuildClosers();

    /// <summary>
    /// Directional status stack entry (BD2/X5): the embedding level, the directional override
    /// (<see cref="BidiClass.ON"/> = no override, L/R = override), and whether the entry is an
    /// isolate (LRI/RLI/FSI) — PDF never pops an isolate entry (X7).
    /// </summary>
    private readonly struct StatusEntry
    {
        public readonly int Level;
        public readonly BidiClass Override;
        public readonly bool Isolate;
        public StatusEntry(int level, BidiClass over, bool isolate) { Level = level; Override = over; Isolate = isolate; }
    }

    /// <summary>One isolating run sequence (X10): character indices in logical order with its sos/eos directions.</summary>
    private sealed class RunSequence
    {
        /// <summary>Character indices of the sequence in logical order.</summary>
        public required int[] Indices;
        public required int Sos; // 0 L, 1 R
        public required int Eos; // 0 L, 1 R
    }
}
