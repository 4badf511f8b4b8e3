using Wellavik.UI.Text.Shaping;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Shapes Devanagari syllables. Glyphs for left-positional vowel signs are drawn BEFORE the
/// consonant cluster they follow, so logical text order is not glyph draw order. Per syllable this
/// moves those vowel signs ahead of the consonant cluster, forms the repha (<c>rphf</c>), and runs
/// the GSUB feature list across the syllable.
/// </summary>
internal sealed class DevanagariShaper
{
    private readonly TrueTypeFont _font;
    private readonly GsubEngine? _gsub;
    /// <summary>
    /// GSUB features applied to each syllable, one at a time and in this order.
    /// </summary>
    private static readonly string[] Features =
    [
        "ccmp", "locl", "nukt", "akhn", "rkrf", "blwf", "abvf", "half", "pstf",
        "vatu", "cjct", "pres", "abvs", "blws", "psts", "haln", "calt", "clig",
    ];

    /// <summary>GPOS features applied to the shaped glyphs by <see cref="ShapePositioned"/>.</summary>
    private static readonly string[] GposFeatures = ["dist", "abvm", "blwm", "mark", "mkmk"];

    private const int Ra = 0x0930;
    private const int Virama = 0x094D;

    private readonly GposEngine? _gpos;

    private DevanagariShaper(TrueTypeFont font, GsubEngine? gsub, GposEngine? gpos)
    {
        _font = font;
        _gsub = gsub;
        _gpos = gpos;
    }

    /// <summary>Builds the shaper around a parsed font's GSUB and GPOS layout.</summary>
    public static DevanagariShaper For(TrueTypeFont font)
        => new(font, MotorSpeicher.Gsub(font), MotorSpeicher.Gpos(font));

    /// <summary>
    /// Shapes codepoints into glyph IDs in draw order. Syllables are located per-cluster
    /// (<see cref="IndicCategory"/>), matras are reordered ahead of their base, and the GSUB
    /// feature list is applied within each syllable.
    /// </summary>
    public int[] Shape(IReadOnlyList<int> codepoints) => ShapeTracked(codepoints, null);

    internal int[] ShapeTracked(IReadOnlyList<int> codepoints, List<int>? cluster)
    {
        ArgumentNullException.ThrowIfNull(codepoints);
        List<int> output = new(codepoints.Count);
        int n = codepoints.Count;
        int i = 0;
        while (i < n)
        {
            int end = SyllableEnd(codepoints, i);
            int mark = output.Count;
            ShapeSyllable(codepoints, i, end, output);
            for (int k = mark; cluster is not null && k < output.Count; k++) cluster.Add(i);
            i = end;
        }
        return [.. output];
    }

    /// <summary>
    /// Partitions codepoints into syllable clusters: a run beginning with one or more
    /// consonant + virama pairs (a conjunct) followed by a vowel, a vowel, and/or dependent
    /// marks (nukta, visarga, anusvara, etc.). <c>Reph = ra + virama + X</c> sits at the start
    /// of the syllable.
    /// </summary>
    private int SyllableEnd(IReadOnlyList<int> cp, int start)
    {
        int j = start;
        int n = cp.Count;
        IndicSyllabic head = IndicCategory.Syllabic(cp[j]);
        if (head is IndicSyllabic.Consonant or IndicSyllabic.ConsonantDead or IndicSyllabic.ConsonantFinal)
        {
            // Consume the first consonant + an optional nukta + any conjunct repetitions
            // (consonant + virama, plus an optional nukta on each subsequent consonant).
            j++;
            if (j < n && IndicCategory.Syllabic(cp[j]) == IndicSyllabic.Nukta) j++;
            while (j < n && IsVirama(cp[j]))
            {
                // Conjunct continuation requires virama followed by another consonant.
                if (j + 1 < n && IsConsonant(cp[j + 1]))
                {
                    j += 2;
                    if (j < n && IndicCategory.Syllabic(cp[j]) == IndicSyllabic.Nukta) j++;
                }
                else
                {
                    j++;
                    break;  // Virama not followed by a consonant (word-final, explicit, etc.)
                }
            }
        }
        else if (head == IndicSyllabic.VowelIndependent || head == IndicSyllabic.Number)
        {
            j++;
        }
        else
        {
            // Stray matra / dependent mark / punctuation -- treat as a one-codepoint cluster.
            return start + 1;
        }

        // Absorb trailing dependent marks (matras, nukta, bindu, visarga, anusvara).
        bool inMarks = true;
        while (inMarks && j < n)
        {
            switch (IndicCategory.Syllabic(cp[j]))
            {
                case IndicSyllabic.VowelDependent:
                case IndicSyllabic.Nukta:
                case IndicSyllabic.Bindu:
                case IndicSyllabic.Visarga:
                case IndicSyllabic.CantillationMark:
                case IndicSyllabic.GeminationMark:
                case IndicSyllabic.SyllableModifier:
                case IndicSyllabic.ToneMark:
                    j++;
                    break;
                default:
                    inMarks = false;
                    break;
            }
        }
        return j > start ? j : start + 1;
    }

    /// <summary>
    /// Shapes one syllable from its codepoints and appends the resulting glyph IDs in draw
    /// order. Matras are moved ahead of their base, reph (<c>ra + virama + base</c>) is handled
    /// by the GSUB <c>rphf</c> feature, and the rest of the feature list applies stacked
    /// substitutions within the cluster.
    /// </summary>
    private void ShapeSyllable(IReadOnlyList<int> cp, int start, int end, List<int> output)
    {
        List<int> consonants = new(end - start);
        for (int i = start; i < end; i++) consonants.Add(cp[i]);

        // Repha: detect leading ra + virama + consonant and form the reph glyph via rphf.
        int repha = -1;
        if (consonants.Count >= 3 && consonants[0] == Ra && IsVirama(consonants[1]) && IsConsonant(consonants[2]))
        {
            List<int>? rphfAttempt = _gsub?.Apply(
                [_font.GidForCodepoint(Ra), _font.GidForCodepoint(Virama)],
                ["rphf"]);
            if (rphfAttempt is { Count: 1 })
            {
                repha = rphfAttempt[0];
                consonants.RemoveRange(0, 2);
            }
        }

        // Identify the base consonant: the last consonant in the remaining cluster.
        int baseIdx = -1;
        for (int i = 0; i < consonants.Count; i++)
        {
            if (IsConsonant(consonants[i])) baseIdx = i;
        }

        // Left-positional vowel signs move ahead of the first consonant, so they are drawn
        // before the whole conjunct.
        int firstConsonant = -1;
        for (int i = 0; i < consonants.Count; i++)
        {
            if (IsConsonant(consonants[i])) { firstConsonant = i; break; }
        }
        if (firstConsonant >= 0 && baseIdx >= 0)
        {
            List<int> leading = new();
            for (int i = consonants.Count - 1; i > firstConsonant; i--)
            {
                // Only left-positional dependent vowel signs are relocated.
                if (
                    IndicCategory.Positional(consonants[i]) == IndicPositional.Left
                    && IndicCategory.Syllabic(consonants[i]) == IndicSyllabic.VowelDependent
                ) { leading.Insert(0, consonants[i]); consonants.RemoveAt(i); }
            }
            consonants.InsertRange(firstConsonant, leading);
        }

        // Codepoint -> glyph mapping.
        List<int> glyphs = new(consonants.Count);
        foreach (int cpi in consonants) glyphs.Add(_font.GidForCodepoint(cpi));

        // Standard GSUB pass per feature, applied singly across the cluster.
        if (_gsub is not null)
        {
            foreach (string feature in Features)
            {
                glyphs = _gsub.Apply(glyphs, [feature]);
            }
        }

        // Reph appended at the END of the cluster's drawn glyphs.
        if (repha >= 0) glyphs.Add(repha);

        // Final copy into the caller's buffer.
        output.AddRange(glyphs);
    }

    /// <summary>
    /// Shapes and then applies the GPOS features, returning per-glyph positioning data in the
    /// SAME order as <see cref="Shape"/>.
    /// </summary>
    public ShapedGlyph[] ShapePositioned(IReadOnlyList<int> codepoints)
        => ShapePositionedTracked(codepoints, null);

    internal ShapedGlyph[] ShapePositionedTracked(IReadOnlyList<int> codepoints, List<int>? cluster)
    {
        int[] gids = ShapeTracked(codepoints, cluster);
        ShapedGlyph[] shaped = new ShapedGlyph[gids.Length];
        for (int i = 0; i < gids.Length; i++)
            shaped[i] = new(gids[i], _font.AdvanceWidth(gids[i]), 0, 0, 0);

        return _gpos is null ? shaped : _gpos.Apply(shaped, GposFeatures);
    }

    private static bool IsConsonant(int cp) => IndicCategory.Syllabic(cp) switch
    {
        IndicSyllabic.Consonant or IndicSyllabic.ConsonantDead or IndicSyllabic.ConsonantFinal
            or IndicSyllabic.ConsonantSubjoined or IndicSyllabic.ConsonantWithStacker => true,
        _ => false,
    };

    // Virama / Pure_Killer / Virama_For_Repha.
    private static bool IsVirama(int cp) => IndicCategory.Syllabic(cp) is
        IndicSyllabic.Virama or IndicSyllabic.PureKiller;
}
