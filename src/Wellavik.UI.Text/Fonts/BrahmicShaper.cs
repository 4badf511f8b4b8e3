/*
 * Shapes a run of codepoints in one Brahmic script into glyph ids, or into positioned glyphs.
 * Split vowels are first expanded through a per-script table, and the code records which input
 * index each piece came from. The run is then cut into syllables by SyllableEnd, and ShapeSyllable
 * shapes each syllable in turn. A syllable may have its leading ra and virama turned into one
 * repha glyph. Left-side dependent vowels are moved before the first consonant, and the result
 * goes through the GSUB features one at a time. ShapePositioned adds advance widths and, when a
 * GPOS engine is present, mark positioning.
 */
using Wellavik.UI.Text.Shaping;

namespace Wellavik.UI.Text.Fonts;

internal sealed class BrahmicShaper
{
    private readonly TrueTypeFont _font;
    private readonly GsubEngine _gsub;
    private readonly GposEngine _gpos;
    private readonly BrahmicScript _script;

    /// <summary>
    /// Each tag gets its own GSUB pass in this order, so a later feature sees the output of every
    /// earlier one.
    /// </summary>
    private static readonly string[] Features =
    {
        "ccmp", "locl", "nukt", "akhn", "rkrf", "blwf", "half", "pstf", "vatu", "cjct", "pres", "abvs", "blws",
        "psts", "haln", "calt", "clig"
    };
    /// <summary>
    /// Passed to GPOS together in a single call, unlike the GSUB list.
    /// </summary>
    private static readonly string[] GposFeatures = { "dist", "abvm", "blwm", "mark", "mkmk" };

    private static readonly IReadOnlyDictionary<int, int[]> TamilDecomposition = new Dictionary<int, int[]>
    {
        [0x0BCA] = new[] { 0x0BC6, 0x0BBE }, [0x0BCB] = new[] { 0x0BC7, 0x0BBE }, [0x0BCC] = new[] { 0x0BC6, 0x0BD7 }
    };
    private static readonly IReadOnlyDictionary<int, int[]> BengaliDecomposition = new Dictionary<int, int[]>
    {
        [0x09CC] = new[] { 0x09C7, 0x09D7 }, [0x09CB] = new[] { 0x09C7, 0x09BE }
    };
    private static readonly IReadOnlyDictionary<int, int[]> MalayalamDecomposition = new Dictionary<int, int[]>
    {
        [0x0D4A] = new[] { 0x0D46, 0x0D3E }, [0x0D4B] = new[] { 0x0D47, 0x0D3E }, [0x0D4C] = new[] { 0x0D46, 0x0D57 }
    };
    private static readonly IReadOnlyDictionary<int, int[]> TeluguDecomposition = new Dictionary<int, int[]>
    {
        [0x0C48] = new[] { 0x0C46, 0x0C56 }
    };
    private static readonly IReadOnlyDictionary<int, int[]> KannadaDecomposition = new Dictionary<int, int[]>
    {
        [0x0CCA] = new[] { 0x0CC6, 0x0CC2 }, [0x0CCB] = new[] { 0x0CC6, 0x0CC2, 0x0CD5 },
        [0x0CC0] = new[] { 0x0CBF, 0x0CD5 }, [0x0CC7] = new[] { 0x0CC6, 0x0CD5 }, [0x0CC8] = new[] { 0x0CC6, 0x0CD6 }
    };
    /// <summary>
    /// Used for scripts without a table, so their codepoints pass through unsplit.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, int[]> EmptyDecomposition = new Dictionary<int, int[]>();

    private BrahmicShaper(BrahmicScript script, TrueTypeFont font, GsubEngine gsub, GposEngine gpos)
    {
        _script = script;
        _font = font;
        _gsub = gsub;
        _gpos = gpos;
    }

    /// <summary>
    /// Either engine may be null; each use below checks for that and skips that stage.
    /// </summary>
    public static BrahmicShaper For(BrahmicScript script, TrueTypeFont font) => new(script, font, MotorSpeicher.Gsub(font), MotorSpeicher.Gpos(font));

    private IReadOnlyDictionary<int, int[]> Decomposition => _script switch
    {
        BrahmicScript.Tamil => TamilDecomposition, BrahmicScript.Bengali => BengaliDecomposition,
        BrahmicScript.Malayalam => MalayalamDecomposition, BrahmicScript.Telugu => TeluguDecomposition,
        BrahmicScript.Kannada => KannadaDecomposition, _ => EmptyDecomposition
    };

    /// <summary>
    /// Compared with a syllable's first codepoint for repha and used to build the rphf input;
    /// scripts not listed fall to the default arm.
    /// </summary>
    private int Ra => _script switch
    {
        BrahmicScript.Tamil => 0x0BB0, BrahmicScript.Bengali => 0x09B0, BrahmicScript.Malayalam => 0x0D30,
        BrahmicScript.Telugu => 0x0C30, BrahmicScript.Kannada => 0x0CB0, BrahmicScript.Khmer => 0x179A, _ => 0x101B
    };
    private int Virama => _script switch
    {
        BrahmicScript.Tamil => 0x0BCD, BrahmicScript.Bengali => 0x09CD, BrahmicScript.Malayalam => 0x0D4D,
        BrahmicScript.Telugu => 0x0C4D, BrahmicScript.Kannada => 0x0CCD, BrahmicScript.Khmer => 0x17D2, _ => 0x1039
    };
    /// <summary>
    /// Only Bengali syllables are tried for repha formation.
    /// </summary>
    private bool UsesReph => _script == BrahmicScript.Bengali;

    public int[] Shape(IReadOnlyList<int> codepoints) => ShapeTracked(codepoints, null);

    /// <summary>
    /// When cluster is not null, it receives one entry per output glyph, appended after whatever it
    /// already holds.
    /// </summary>
    internal int[] ShapeTracked(IReadOnlyList<int> codepoints, List<int> cluster)
    {
        ArgumentNullException.ThrowIfNull(codepoints);
        var cps = new List<int>(codepoints.Count + 2);
        var source = new List<int>(codepoints.Count + 2);
        for (var sourceIndex = 0; sourceIndex < codepoints.Count; sourceIndex++)
        {
            var cp = codepoints[sourceIndex];
            // source holds one entry per expanded codepoint, giving its input index. For input [X,
            // Y] where X splits into two parts, cps has three entries and source is [0, 0, 1].
            if (Decomposition.TryGetValue(cp, out var parts)) { cps.AddRange(parts); for (var _ = 0; _ < parts.Length; _++) source.Add(sourceIndex); }
            else { cps.Add(cp); source.Add(sourceIndex); }
        }
        var output = new List<int>(cps.Count);
        for (var index = 0; index < cps.Count;)
        {
            var end = SyllableEnd(cps, index);
            var outputStart = output.Count;
            ShapeSyllable(cps, index, end, output);
            // Every glyph of a syllable, a repha included, gets the input index of the syllable's
            // first codepoint.
            for (var glyph = outputStart; cluster != null && glyph < output.Count; glyph++)
            {
                cluster.Add(source[index]);
            }

            index = end;
        }
        return output.ToArray();
    }

    public ShapedGlyph[] ShapePositioned(IReadOnlyList<int> codepoints) => ShapePositionedTracked(codepoints, null);

    internal ShapedGlyph[] ShapePositionedTracked(IReadOnlyList<int> codepoints, List<int> cluster)
    {
        // Each glyph starts with the font's advance width and the three remaining values set to
        // zero.
        var glyphs = ShapeTracked(codepoints, cluster).Select(glyph => new ShapedGlyph(glyph, _font.AdvanceWidth(glyph), 0, 0, 0)).ToArray();
        return _gpos == null ? glyphs : _gpos.Apply(glyphs, GposFeatures);
    }

    /// <summary>
    /// Returns the exclusive end of the syllable that begins at start. For consonant, virama,
    /// consonant, dependent vowel, consonant from 0: index reaches 1, the virama pair takes it to
    /// 3, the vowel to 4, and the next consonant stops the scan, giving 4.
    /// </summary>
    private int SyllableEnd(IReadOnlyList<int> cp, int start)
    {
        var index = start;
        var count = cp.Count;
        var category = IndicCategory.Syllabic(cp[index]);
        if (category is IndicSyllabic.Consonant or IndicSyllabic.ConsonantPrecedingRepha or IndicSyllabic.ConsonantDead)
        {
            index++;
            if (index < count && IndicCategory.Syllabic(cp[index]) == IndicSyllabic.Nukta)
            {
                index++;
            }

            while (index < count && IsVirama(cp[index]))
            {
                // A virama at the end, or one not followed by a consonant, closes the cluster and
                // stays in this syllable.
                if (index + 1 >= count || !IsConsonant(cp[index + 1]))
                {
                    index++;
                    break;
                }

                index += 2;
                if (index < count && IndicCategory.Syllabic(cp[index]) == IndicSyllabic.Nukta)
                {
                    index++;
                }
            }

            while (index < count && IndicCategory.Syllabic(cp[index]) is IndicSyllabic.VowelDependent or IndicSyllabic.Nukta or IndicSyllabic.Bindu or IndicSyllabic.Visarga or IndicSyllabic.CantillationMark or IndicSyllabic.GeminationMark or IndicSyllabic.SyllableModifier or IndicSyllabic.ToneMark)
            {
                index++;
            }
        }
        else if (category is IndicSyllabic.Vowel or IndicSyllabic.VowelIndependent)
        {
            index++;
            while (index < count && IndicCategory.Syllabic(cp[index]) is IndicSyllabic.VowelDependent or IndicSyllabic.Nukta or IndicSyllabic.Bindu or IndicSyllabic.Visarga or IndicSyllabic.CantillationMark or IndicSyllabic.GeminationMark or IndicSyllabic.SyllableModifier or IndicSyllabic.ToneMark)
            {
                index++;
            }
        }

        // A codepoint that starts neither a consonant nor a vowel syllable becomes a syllable of
        // its own. This also makes sure the caller's loop always advances.
        return index <= start ? start + 1 : index;
    }

    private void ShapeSyllable(IReadOnlyList<int> cp, int start, int end, List<int> output)
    {
        var working = new List<int>(end - start);
        for (var index = start; index < end; index++)
        {
            working.Add(cp[index]);
        }

        var repha = -1;
        // If rphf does not yield exactly one glyph, the syllable is left intact.
        if (UsesReph && working.Count >= 3 && working[0] == Ra && IsVirama(working[1]) && IsConsonant(working[2]) && _gsub != null)
        {
            var rephaGlyphs = _gsub.Apply(new List<int> { _font.GidForCodepoint(Ra), _font.GidForCodepoint(Virama) }, new[] { "rphf" });
            if (rephaGlyphs.Count == 1)
            {
                repha = rephaGlyphs[0];
                // Ra and virama are removed so they are not shaped again; the repha glyph is
                // appended after all features run.
                working.RemoveRange(0, 2);
            }
        }

        var firstConsonant = -1;
        for (var index = 0; index < working.Count; index++)
        {
            if (IsConsonant(working[index])) { firstConsonant = index; break; }
        }
        // Scanning backwards and inserting at the front of moved keeps the vowels in their
        // original order. For example, [K, L] with L left-positioned becomes [L, K].
        if (firstConsonant >= 0)
        {
            var moved = new List<int>();
            for (var index = working.Count - 1; index > firstConsonant; index--)
            {
                if (IndicCategory.Positional(working[index]) == IndicPositional.Left && IndicCategory.Syllabic(working[index]) == IndicSyllabic.VowelDependent)
                {
                    moved.Insert(0, working[index]);
                    working.RemoveAt(index);
                }
            }
            working.InsertRange(firstConsonant, moved);
        }

        var glyphs = working.Select(_font.GidForCodepoint).ToList();
        if (_gsub != null) foreach (var feature in Features) glyphs = _gsub.Apply(glyphs, new[] { feature });
        if (repha >= 0) glyphs.Add(repha);
        output.AddRange(glyphs);
    }

    /// <summary>
    /// This set is broader than the one that starts a syllable in SyllableEnd. Subjoined and
    /// stacker consonants count here, so they can follow a virama, but on their own each forms a
    /// one-codepoint syllable.
    /// </summary>
    private static bool IsConsonant(int cp)
    {
        var category = IndicCategory.Syllabic(cp);
        return category is IndicSyllabic.Consonant or IndicSyllabic.ConsonantPrecedingRepha or IndicSyllabic.ConsonantDead or IndicSyllabic.ConsonantSubjoined or IndicSyllabic.ConsonantWithStacker;
    }

    private static bool IsVirama(int cp)
    {
        var category = IndicCategory.Syllabic(cp);
        // An invisible stacker joins consonants just as a virama does.
        return category is IndicSyllabic.Virama or IndicSyllabic.InvisibleStacker;
    }
}
