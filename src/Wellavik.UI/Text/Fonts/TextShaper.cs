using System.Globalization;
using Wellavik.UI.Text.Shaping;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Formt eine Codepunktfolge zu positionierten Glyphen (<see cref="ShapedGlyph"/>) in
/// visueller Reihenfolge: Bidi-Auflösung, Zerlegung nach Ebene und Schrift,
/// schriftspezifische Formung und Umordnung der Läufe (L2).
/// </summary>
internal static class TextShaper
{
    /// <summary>Grundrichtung automatisch (erste starke Richtung) – vgl. <see cref="TextShaper.ResolveParagraphBaseDirection(System.Collections.Generic.IReadOnlyList{int})"/>.</summary>
    internal const int AutoBase = -1;

    /// <summary>Grundrichtung immer links-nach-rechts.</summary>
    internal const int LeftToRightBase = 0;

    /// <summary>Grundrichtung immer rechts-nach-links.</summary>
    internal const int RightToLeftBase = 1;

    /// <summary>
    /// Ermittelt die Grundrichtung eines Absatzes aus seiner ersten starken Richtung:
    /// <see cref="RightToLeftBase"/> bei ungerader Absatzebene, sonst (auch bei leerer
    /// Eingabe) <see cref="LeftToRightBase"/>.
    /// </summary>
    /// <param name="codepoints">Die Codepunkte des Absatzes.</param>
    public static int ResolveParagraphBaseDirection(IReadOnlyList<int> codepoints)
    {
        ArgumentNullException.ThrowIfNull(codepoints);
        if (codepoints.Count == 0)
        {
            return LeftToRightBase;
        }

        var bidi = BidiAlgorithm.Resolve(codepoints, AutoBase);
        return (bidi.ParagraphLevel & 1) == 1 ? RightToLeftBase : LeftToRightBase;
    }

    /// <summary>
    /// Formt die Codepunkte mit automatischer Grundrichtung und liefert die Glyphen in
    /// <b>visueller</b> Reihenfolge (L2).
    /// </summary>
    /// <param name="codepoints">Die zu formenden Codepunkte.</param>
    /// <param name="font">Die Schrift.</param>
    public static ShapedGlyph[] ShapeVisual(
        IReadOnlyList<int> codepoints, TrueTypeFont font)
        => ShapeVisual(codepoints, font, AutoBase);

    /// <summary>
    /// Wie <see cref="ShapeVisual(IReadOnlyList{int}, TrueTypeFont)"/>, wahlweise mit
    /// erzwungener rechtsläufiger Grundrichtung (<paramref name="forceRtlBase"/>).
    /// </summary>
    /// <param name="forceRtlBase">Bei <c>true</c> wird die Grundrichtung auf rechtsläufig
    /// gesetzt, sonst automatisch ermittelt.</param>
    public static ShapedGlyph[] ShapeVisual(
        IReadOnlyList<int> codepoints, TrueTypeFont font, bool forceRtlBase)
        => ShapeVisual(codepoints, font, forceRtlBase ? RightToLeftBase : AutoBase);

    /// <summary>
    /// Wie <see cref="ShapeVisual(IReadOnlyList{int}, TrueTypeFont)"/>, aber mit der
    /// angegebenen Grundrichtung <paramref name="baseDirection"/>.
    /// </summary>
    /// <param name="baseDirection"><see cref="AutoBase"/> (erste starke Richtung) oder
    /// bindend <see cref="LeftToRightBase"/>/<see cref="RightToLeftBase"/>.</param>
    public static ShapedGlyph[] ShapeVisual(
        IReadOnlyList<int> codepoints, TrueTypeFont font, int baseDirection)
        => ShapeVisual(codepoints, font, baseDirection, standardFeatures: false);

    /// <summary>
    /// Wie <see cref="ShapeVisual(IReadOnlyList{int}, TrueTypeFont, int)"/>, wahlweise mit
    /// den Standardmerkmalen für Schriften ohne eigenen Former.
    /// </summary>
    /// <param name="standardFeatures">
    /// <c>true</c>: <c>ccmp</c>/<c>liga</c>/<c>clig</c> über GSUB und Positionierung mit
    /// <c>kern</c>/<c>mark</c>/<c>mkmk</c> über GPOS (ersatzweise die Kerning-Paare der
    /// Schrift); <c>false</c>: nominale Glyphen mit ihren Vorschüben.
    /// </param>
    public static ShapedGlyph[] ShapeVisual(
        IReadOnlyList<int> codepoints, TrueTypeFont font, int baseDirection, bool standardFeatures)
    {
        ArgumentNullException.ThrowIfNull(codepoints);
        ArgumentNullException.ThrowIfNull(font);
        if (codepoints.Count == 0)
        {
            return Array.Empty<ShapedGlyph>();
        }

        IReadOnlyList<int> levels = BidiAlgorithm.Resolve(codepoints, baseDirection).Levels;

        // In Läufe gleicher Bidi-Ebene zerlegen; jeder Lauf wird für sich geformt.
        List<int> runStart = new();
        List<int> runLen = new();
        List<int> runLevel = new();
        int i = 0;
        while (i < codepoints.Count)
        {
            int level = levels[i];
            int start = i;
            while (i < codepoints.Count && levels[i] == level)
            {
                i++;
            }

            runStart.Add(start);
            runLen.Add(i - start);
            runLevel.Add(level);
        }

        List<ShapedGlyph>[] shaped = new List<ShapedGlyph>[runStart.Count];
        for (int r = 0; r < runStart.Count; r++)
        {
            int[] sub = new int[runLen[r]];
            for (int k = 0; k < sub.Length; k++)
            {
                sub[k] = codepoints[runStart[r] + k];
            }

            List<ShapedGlyph> run = ShapeRun(sub, runLevel[r], font, standardFeatures);

            // Cluster vom Laufindex auf den Index im gesamten Text umstellen.
            for (int k = 0; k < run.Count; k++)
            {
                run[k] = run[k] with { Cluster = run[k].Cluster + runStart[r] };
            }

            if ((runLevel[r] & 1) == 1)
            {
                run.Reverse();
            }

            shaped[r] = run;
        }

        // Läufe in visueller Reihenfolge zusammensetzen.
        int[] order = ReorderRuns(runLevel.ToArray());
        List<ShapedGlyph> result = new(codepoints.Count);
        foreach (int r in order)
        {
            result.AddRange(shaped[r]);
        }

        return result.ToArray();
    }

    private static List<ShapedGlyph> ShapeRun(int[] rawCodepoints, int level, TrueTypeFont font, bool standardFeatures)
    {
        bool rtl = (level & 1) == 1;

        // Explizite Bidi-Steuerzeichen erzeugen keine Glyphen.
        int[] filtered = FilterInvisibleFormatControls(rawCodepoints, out int[] origin);
        if (filtered.Length == 0)
        {
            return new List<ShapedGlyph>();
        }

        List<ShapedGlyph> result = new(filtered.Length);
        List<int> cluster = new(filtered.Length); // je Glyph: Index im Teilstück der Schrift
        foreach (ScriptRun sr in ScriptItemizer.Itemize(filtered))
        {
            int[] sub = new int[sr.Length];
            Array.Copy(filtered, sr.Start, sub, 0, sr.Length);
            int first = result.Count;

            cluster.Clear();

            if (sr.Script == Script.Arabic && rtl)
            {
                result.AddRange(ArabicShaper.For(font).ShapePositionedTracked(sub, cluster));
            }
            else if (sr.Script == Script.Devanagari)
            {
                result.AddRange(DevanagariShaper.For(font).ShapePositionedTracked(sub, cluster));
            }
            else if (sr.Script == Script.Tamil)
            {
                result.AddRange(BrahmicShaper.For(BrahmicScript.Tamil, font)
                    .ShapePositionedTracked(sub, cluster));
            }
            else if (sr.Script == Script.Bengali)
            {
                result.AddRange(BrahmicShaper.For(BrahmicScript.Bengali, font)
                    .ShapePositionedTracked(sub, cluster));
            }
            else if (sr.Script == Script.Malayalam)
            {
                result.AddRange(BrahmicShaper.For(BrahmicScript.Malayalam, font)
                    .ShapePositionedTracked(sub, cluster));
            }
            else if (sr.Script == Script.Telugu)
            {
                result.AddRange(BrahmicShaper.For(BrahmicScript.Telugu, font)
                    .ShapePositionedTracked(sub, cluster));
            }
            else if (sr.Script == Script.Kannada)
            {
                result.AddRange(BrahmicShaper.For(BrahmicScript.Kannada, font)
                    .ShapePositionedTracked(sub, cluster));
            }
            else if (sr.Script == Script.Khmer)
            {
                result.AddRange(BrahmicShaper.For(BrahmicScript.Khmer, font)
                    .ShapePositionedTracked(sub, cluster));
            }
            else if (sr.Script == Script.Myanmar)
            {
                result.AddRange(BrahmicShaper.For(BrahmicScript.Myanmar, font)
                    .ShapePositionedTracked(sub, cluster));
            }
            else if (sr.Script == Script.Thai)
            {
                result.AddRange(ThaiShaper.For(font).ShapePositionedTracked(sub, cluster));
            }
            else if (sr.Script == Script.Hebrew && rtl)
            {
                // Hebräisch: ccmp/rlig/calt über GSUB, danach mark/dist/kern über GPOS.
                List<int> nominal = Nominal(sub, font, cluster);
                GsubEngine? gsub = MotorSpeicher.Gsub(font);
                List<int> ersetzt = gsub != null
                    ? gsub.ApplyTracked(nominal, cluster, "ccmp", "rlig", "calt")
                    : nominal;
                ShapedGlyph[] positioned = new ShapedGlyph[ersetzt.Count];
                for (int k = 0; k < ersetzt.Count; k++)
                {
                    positioned[k] = new ShapedGlyph(ersetzt[k], font.AdvanceWidth(ersetzt[k]), 0, 0);
                }

                result.AddRange(Position(positioned, font, true, "mark", "dist", "kern"));
            }
            else
            {
                List<int> nominal = Nominal(sub, font, cluster);

                // Übrige Schriften: mit Standardmerkmalen ccmp/liga/clig und Positionierung,
                // sonst die nominalen Glyphen mit ihren Vorschüben.
                GsubEngine? gsub = standardFeatures ? MotorSpeicher.Gsub(font) : null;
                List<int> ersetzt = gsub != null
                    ? gsub.ApplyTracked(nominal, cluster, "ccmp", "liga", "clig")
                    : nominal;

                ShapedGlyph[] placed = new ShapedGlyph[ersetzt.Count];
                for (int k = 0; k < ersetzt.Count; k++)
                {
                    placed[k] = new ShapedGlyph(ersetzt[k], font.AdvanceWidth(ersetzt[k]), 0, 0);
                }

                result.AddRange(standardFeatures
                    ? Position(placed, font, rtl, "kern", "mark", "mkmk")
                    : placed);
            }

            // Jedem neuen Glyph den Index seines erzeugenden Codepunkts im Lauf zuordnen.
            AssignClusters(result, first, cluster, origin, sr.Start, rawCodepoints);
        }

        return result;
    }

    // Nominale Glyphen ohne Ersetzung; jedes Glyph gehört zu seinem Codepunkt.
    private static List<int> Nominal(int[] sub, TrueTypeFont font, List<int> cluster)
    {
        List<int> n = new(sub.Length);
        for (int k = 0; k < sub.Length; k++)
        {
            n.Add(font.GidForCodepoint(sub[k]));
            cluster.Add(k);
        }

        return n;
    }

    private static ShapedGlyph[] Position(ShapedGlyph[] glyphs, TrueTypeFont font, bool rtl, params string[] features)
    {
        GposEngine? d = MotorSpeicher.Gpos(font);

        // Die Kerning-Paare der Schrift (kern und GPOS-PairPos, das GposEngine nicht anwendet)
        // auf den Vorschub addieren (bei rechtsläufigen Läufen auf das jeweils folgende Glyph).
        for (int i = 0; font.HasKerning && i + 1 < glyphs.Length; i++)
        {
            glyphs[rtl ? i + 1 : i] = rtl
                ? glyphs[i + 1] with { XAdvance = glyphs[i + 1].XAdvance + font.Kerning(glyphs[i].Glyph, glyphs[i + 1].Glyph) }
                : glyphs[i] with { XAdvance = glyphs[i].XAdvance + font.Kerning(glyphs[i].Glyph, glyphs[i + 1].Glyph) };
        }

        return d != null ? d.Apply(glyphs, rtl, features) : glyphs;
    }

    // Setzt den Cluster der Glyphen ab first auf den Index ihres Codepunkts im Lauf;
    // kombinierende Zeichen übernehmen den Cluster des vorangehenden Glyphs. Passt die
    // Clusterliste nicht zur Glyphzahl, gilt der Anfang des Teilstücks.
    private static void AssignClusters(
        List<ShapedGlyph> result, int first, List<int> cluster, int[] origin, int subStart,
        int[] rawCodepoints)
    {
        bool aligned = cluster.Count == result.Count - first;
        for (int i = first; i < result.Count; i++)
        {
            int index = origin[subStart + (aligned ? cluster[i - first] : 0)];
            if (i > first && IsCombining(rawCodepoints[index]))
            {
                index = result[i - 1].Cluster;
            }

            result[i] = result[i] with { Cluster = index };
        }
    }

    private static bool IsCombining(int cp) =>
        cp == 0x200D
        || (uint)cp <= 0x10FFFF
           && CharUnicodeInfo.GetUnicodeCategory(cp) is UnicodeCategory.NonSpacingMark
               or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    /// <summary>
    /// Entfernt explizite Bidi-Steuerzeichen (Einbettungen, Überschreibungen, Isolate);
    /// <paramref name="origin"/> liefert je verbliebenem Codepunkt seinen Index in der Eingabe.
    /// </summary>
    private static int[] FilterInvisibleFormatControls(int[] codepoints, out int[] origin)
    {
        List<int> keep = new(codepoints.Length);
        List<int> srcIndex = new(codepoints.Length);

        for (int i = 0; i < codepoints.Length; i++)
        {
            if (IsInvisibleFormatControl(codepoints[i]))
            {
                continue;
            }

            keep.Add(codepoints[i]);
            srcIndex.Add(i);
        }

        origin = srcIndex.ToArray();
        return keep.ToArray();
    }

    private static bool IsInvisibleFormatControl(int cp)
    {
        BidiClass bc = BidiClassTable.Of(cp);
        return bc is BidiClass.LRE or BidiClass.LRO or BidiClass.RLE or BidiClass.RLO or BidiClass.PDF
            or BidiClass.LRI or BidiClass.RLI or BidiClass.FSI or BidiClass.PDI;
    }

    /// <summary>
    /// L2: von der höchsten Ebene bis zur niedrigsten ungeraden jede maximale Folge von
    /// Läufen mit mindestens dieser Ebene umkehren (<see cref="Array.Reverse(int[], int, int)"/>).
    /// Gibt die Laufindizes in visueller Reihenfolge zurück.
    /// </summary>
    /// <param name="runLevels">Je Lauf die Bidi-Ebene (gerade = links-nach-rechts).</param>
    public static int[] ReorderRuns(int[] runLevels)
    {
        int n = runLevels.Length;
        int[] order = new int[n];
        for (int i = 0; i < n; i++)
        {
            order[i] = i;
        }

        if (n == 0)
        {
            return order;
        }

        int highest = 0;
        int lowestOdd = int.MaxValue;
        foreach (int lv in runLevels)
        {
            if (lv > highest)
            {
                highest = lv;
            }

            if ((lv & 1) == 1 && lv < lowestOdd)
            {
                lowestOdd = lv;
            }
        }

        if (lowestOdd == int.MaxValue)
        {
            return order; // keine ungerade Ebene — nichts umzuordnen
        }

        for (int level = highest; level >= lowestOdd; level--)
        {
            int i = 0;
            while (i < n)
            {
                if (runLevels[order[i]] < level)
                {
                    i++;
                    continue;
                }

                int end = i;
                while (end < n && runLevels[order[end]] >= level)
                {
                    end++;
                }

                Array.Reverse(order, i, end - i);
                i = end;
            }
        }

        return order;
    }
}
