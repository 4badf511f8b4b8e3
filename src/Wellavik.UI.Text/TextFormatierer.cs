/*
 * Turns a string into per-codepoint data and line pieces for a TextLayout. Codepoints decodes
 * UTF-16 into scalar values, maps UTF-16 units to codepoints and back, and marks grapheme starts.
 * Zeilenende picks each line end from advances and break opportunities. Laeufe splits a line into
 * runs of the same font, section and bidi level, puts them in visual order and shapes each through
 * Lauf. Laeufe clears and Lauf fills the shared links/rechts edge arrays, which Kanten then
 * completes, so Kanten must run after Laeufe for the same line.
 */
using Wellavik.UI.Media;
using Wellavik.UI.Text.Fonts;
using System.Globalization;
using System.Text;

namespace Wellavik.UI.Text;

/// <summary>Formatiert Text in ein unveränderliches <see cref="TextLayout"/>.</summary>
/// <remarks>
/// Dasselbe Objekt kann gleichzeitig für mehrere Aufträge oder Oberflächen verwendet werden.
/// Neue Formatierung ersetzt das erzeugte Objekt nicht in gerenderten Zeichnungen.
/// </remarks>
public sealed partial class TextFormatierer
{
    private Schriftbibliothek? _bibliothek;
    /// <summary>
    /// Slack added to maxBreite in Zeilenende, so rounding error in summed advances does not force
    /// a break when text fits exactly.
    /// </summary>
    private const double Toleranz = 1e-9;
    private const double MaxGroesse = 1e6;

    public TextFormatierer(Schriftbibliothek? bibliothek = null)
    {
        _bibliothek = bibliothek;
    }

    /// <summary>Formatiert mit einem einzigen Schnitt und einer Schriftgrösse.</summary>
    public TextLayout Formatiere(string text, Schrift schrift, double groesse, double maxBreite = double.PositiveInfinity, TextAusrichtung ausrichtung = TextAusrichtung.Anfang)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(schrift);
        PruefeGroesse(groesse, nameof(groesse));
        // Wraps the whole text as one section of text.Length UTF-16 units with Kennung 0, then
        // passes it as a one-element span without allocating an array.
        var abschnitt = new TextAbschnitt(text.Length, schrift, groesse);
        return Formatiere(text, new ReadOnlySpan<TextAbschnitt>(in abschnitt), maxBreite, ausrichtung);
    }

    private static void PruefeGroesse(double groesse, string name)
    {
        // NaN and infinities fail IsFinite; 0, -1 and 2e6 throw, while 1e6 passes.
        if (!double.IsFinite(groesse) || groesse <= 0 || groesse > MaxGroesse)
            throw new ArgumentOutOfRangeException(name, "Die Grösse muss grösser als 0 und höchstens 1e6 sein.");
    }

    /// <summary>
    /// Takes the largest ascent and descent over the sections touched by codepoints anfang to ende;
    /// alt skips repeated lookups while consecutive codepoints share a section.
    /// </summary>
    private static (double Oben, double Unten) Hoehen(ReadOnlySpan<TextAbschnitt> abschnitte, int[] abschnittVon, int anfang, int ende, int n)
    {
        double oben = 0, unten = 0;
        int alt = -1;
        for (int i = anfang; i < ende; i++)
        {
            int a = abschnittVon[i];
            if (a == alt) continue;
            alt = a;
            var (o, u) = Hoehe(abschnitte[a]);
            oben = Math.Max(oben, o);
            unten = Math.Max(unten, u);
        }
        // For an empty range, alt is still -1, so the height comes from the section of the
        // codepoint at anfang (clamped to the last codepoint), or section 0 when there are no
        // codepoints.
        return alt >= 0 ? (oben, unten) : Hoehe(abschnitte[n == 0 ? 0 : abschnittVon[Math.Min(anfang, n - 1)]]);
    }

    /// <summary>
    /// Half the line gap goes above and half below, and Descent is subtracted. Example: Ascent 0.8,
    /// Descent -0.2, LineGap 0.1, size 20 gives top 17 and bottom 5.
    /// </summary>
    private static (double Oben, double Unten) Hoehe(TextAbschnitt a)
        => a.Schrift is null ? (0, 0) : ((a.Schrift.LineGap / 2 + a.Schrift.Ascent) * a.Groesse, (a.Schrift.LineGap / 2 - a.Schrift.Descent) * a.Groesse);

    /// <summary>
    /// Returns the exclusive end of a run, which is always at least s + 1. Fonts are compared by
    /// reference, so two equal but distinct Schrift objects start a new run.
    /// </summary>
    private static int LaufEnde(Schrift[] schriften, int[] abschnittVon, int[] stufe, int s, int ende)
    {
        int e = s + 1;
        while (e < ende && ReferenceEquals(schriften[e], schriften[s]) && abschnittVon[e] == abschnittVon[s] && stufe[e] == stufe[s]) e++;
        return e;
    }

    /// <summary>
    /// Only a non-whitespace codepoint after start can overflow, so trailing spaces may hang past
    /// maxBreite. On overflow, the last allowed break wins. Otherwise the line ends at the last
    /// grapheme start at or before the overflowing codepoint. Failing both, it ends after the first
    /// grapheme, so every line takes at least one. Example: maxBreite 10, advances 4, 4, 4, and a
    /// break allowed after index 1: at i = 2 the width is 12, so it returns 2.
    /// </summary>
    private static int Zeilenende(int[] cps, Umbruch[] umbruch, double[] vorschub, bool[] graphemAnfang, int start, int inhaltEnde, double maxBreite)
    {
        double breite = 0;
        int umbruchEnde = -1;
        for (int i = start; i < inhaltEnde; i++)
        {
            breite += vorschub[i];
            if (breite > maxBreite + Toleranz && !Zeilenumbruch.IstLeerraum(cps[i]) && i > start)
            {
                if (umbruchEnde > start) return umbruchEnde;
                for (int j = i; j > start; j--) if (graphemAnfang[j]) return j;
                int e = start + 1;
                while (e < inhaltEnde && !graphemAnfang[e]) e++;
                return e;
            }
            // This is recorded after the overflow test, so a break allowed after the overflowing
            // codepoint itself is not used.
            if (umbruch[i] == Umbruch.Erlaubt) umbruchEnde = i + 1;
        }
        return inhaltEnde;
    }

    private static GlyphenLauf[] Laeufe(int[] cps, Schrift[] schriften, ReadOnlySpan<TextAbschnitt> abschnitte, int[] abschnittVon, int anfang, int ende, bool absatzRtl, int[] stufe, double[] links, double[] rechts)
    {
        var reihenfolge = new List<(int Start, int Ende)>();
        int maxStufe = 0, minUngerade = int.MaxValue;
        for (int i = anfang; i < ende;)
        {
            int e = LaufEnde(schriften, abschnittVon, stufe, i, ende);
            reihenfolge.Add((i, e));
            maxStufe = Math.Max(maxStufe, stufe[i]);
            if ((stufe[i] & 1) == 1) minUngerade = Math.Min(minUngerade, stufe[i]);
            i = e;
        }
        // Reverses every maximal sequence of runs at or above each level, from the highest level
        // down to the lowest odd one. Example: levels 0, 1, 2 become order 0, 2, 1. With no odd
        // level, minUngerade stays int.MaxValue and logical order is kept.
        for (int level = maxStufe; level >= minUngerade; level--)
        {
            for (int i = 0; i < reihenfolge.Count;)
            {
                if (stufe[reihenfolge[i].Start] < level) { i++; continue; }
                int e = i + 1;
                while (e < reihenfolge.Count && stufe[reihenfolge[e].Start] >= level) e++;
                reihenfolge.Reverse(i, e - i);
                i = e;
            }
        }
        // NaN marks codepoints no glyph has reached yet. Lauf uses it to spot a cluster's first
        // glyph, and Kanten uses it to find uncovered codepoints.
        for (int i = anfang; i < ende; i++) links[i] = rechts[i] = double.NaN;
        var erzeugt = new GlyphenLauf[reihenfolge.Count];
        double x = 0;
        for (int l = 0; l < erzeugt.Length; l++)
        {
            var (s, e) = reihenfolge[l];
            var abschnitt = abschnitte[abschnittVon[s]];
            int rtl = (stufe[s] & 1) == 1 ? 1 : 0;
            erzeugt[l] = Lauf(cps, schriften[s], s, e, rtl, abschnitt.Groesse, abschnitt.Kennung, x, links, rechts);
            // Runs are placed edge to edge from x = 0 in visual order.
            x += erzeugt[l].Breite;
        }
        return erzeugt;
    }

    private static GlyphenLauf Lauf(int[] cps, Schrift schrift, int s, int e, int richtung, double groesse, int kennung, double x, double[] links, double[] rechts)
    {
        var geformt = schrift.Forme(cps.AsSpan(s, e - s), richtung);
        // Converts font units to DIP. For example, size 16 with 2048 units per em gives 0.0078125.
        double skala = groesse / schrift.UnitsPerEm;
        double breite = 0;
        var glyphen = new int[geformt.Length];
        var positionen = new Point[geformt.Length];
        var clusterAbsolut = new int[geformt.Length];
        for (int i = 0; i < geformt.Length; i++)
        {
            var g = geformt[i];
            glyphen[i] = g.Glyph;
            positionen[i] = new Point(breite + g.XOffset * skala, -g.YOffset * skala);
            // The shaper's cluster is relative to s, so s is added to index the line-wide arrays.
            int cluster = clusterAbsolut[i] = s + g.Cluster;
            double linkeRichtStelle = x + breite, rechteRichtStelle = linkeRichtStelle + g.XAdvance * skala;
            // A cluster hit by several glyphs gets the union of their advance spans, in line
            // coordinates.
            if (double.IsNaN(links[cluster])) { links[cluster] = linkeRichtStelle; rechts[cluster] = rechteRichtStelle; }
            else
            {
                links[cluster] = Math.Min(links[cluster], linkeRichtStelle);
                rechts[cluster] = Math.Max(rechts[cluster], rechteRichtStelle);
            }
            breite += g.XAdvance * skala;
        }
        return new GlyphenLauf(schrift, groesse, kennung, x, glyphen, positionen, clusterAbsolut, breite);
    }

    /// <summary>
    /// Fills edges for codepoints that no glyph covered. Leading ones collapse onto the start edge:
    /// 0, or the total run width in an RTL paragraph. Ones after a shaped cluster split its span
    /// evenly. Example: a cluster spanning 10 to 22 with two followers gives 10–14, 14–18 and 18–22
    /// left to right, mirrored for RTL.
    /// </summary>
    private static void Kanten(int anfang, int sichtbarEnde, int ende, bool absatzRtl, double einzug, GlyphenLauf[] laeufe, bool[] hart, double[] vorschub, double[] links, double[] rechts, bool[] rtl)
    {
        for (int i = anfang; i < sichtbarEnde;)
        {
            if (double.IsNaN(links[i]))
            {
                double kante = i <= anfang ? (absatzRtl ? Summe(laeufe) : 0) : (rtl[i - 1] ? links[i - 1] : rechts[i - 1]);
                links[i] = rechts[i] = kante;
                i++;
                continue;
            }
            int alt = i++, lueckeLaenge = 0;
            while (i < sichtbarEnde && double.IsNaN(links[i])) { i++; lueckeLaenge++; }
            if (lueckeLaenge != 0)
            {
                double linkeGrenze = links[alt], rechteGrenze = rechts[alt];
                double schritt = (rechteGrenze - linkeGrenze) / (lueckeLaenge + 1);
                for (int j = 0; j <= lueckeLaenge; j++)
                {
                    int p = alt + j;
                    if (!rtl[alt]) { double l = linkeGrenze + j * schritt, r = linkeGrenze + (j + 1) * schritt; links[p] = l; rechts[p] = r; }
                    else { double r = rechteGrenze - (j + 1) * schritt, l = rechteGrenze - j * schritt; links[p] = r; rechts[p] = l; }
                }
            }
        }
        // Codepoints between sichtbarEnde and ende go past the visible content: rightward for LTR,
        // leftward from 0 for RTL. Hard breaks get zero width.
        double cursor = absatzRtl ? 0 : Summe(laeufe);
        for (int i = sichtbarEnde; i < ende; i++)
        {
            double v = hart[i] ? 0 : vorschub[i];
            if (absatzRtl) { links[i] = cursor - v; rechts[i] = cursor; cursor -= v; }
            else { links[i] = cursor; rechts[i] = cursor + v; cursor += v; }
        }
        // The indent is added last, so every edge on the line shares the same offset.
        for (int i = anfang; i < ende; i++) { links[i] += einzug; rechts[i] += einzug; }
    }

    private static double Summe(GlyphenLauf[] laeufe)
    {
        double s = 0;
        foreach (var l in laeufe) s += l.Breite;
        return s;
    }

    /// <summary>
    /// Returns the codepoints and fills three arrays. utf16[k] is the UTF-16 start of codepoint k,
    /// with the text length as a sentinel at n. cpVon maps every UTF-16 unit, including both
    /// surrogate halves, to its codepoint, and maps the length to n. Example: "a", a surrogate
    /// pair, then "b" gives utf16 [0,1,3,4] and cpVon [0,1,1,2,3].
    /// </summary>
    private static int[] Codepoints(string text, out bool[] graphemAnfang, out int[] utf16, out int[] cpVon)
    {
        var span = text.AsSpan();
        var cps = new int[span.Length];
        var quelle = new int[span.Length + 1];
        cpVon = new int[span.Length + 1];
        int n = 0;
        for (int i = 0; i < span.Length;)
        {
            // A lone surrogate decodes as U+FFFD with length 1, so every unit still maps to a
            // codepoint.
            Rune.DecodeFromUtf16(span[i..], out var rune, out int laenge);
            cps[n] = rune.Value;
            quelle[n] = i;
            for (int k = 0; k < laenge; k++) cpVon[i + k] = n;
            i += laenge;
            n++;
        }
        quelle[n] = span.Length;
        cpVon[span.Length] = n;
        graphemAnfang = new bool[n + 1];
        // The true sentinel at n stops forward grapheme scans at the end of the text.
        graphemAnfang[n] = true;
        int u = 0, g = 0;
        while (u < span.Length)
        {
            while (quelle[g] < u) g++;
            graphemAnfang[g] = true;
            // Marks the codepoint at each StringInfo text-element start; Math.Max keeps the loop
            // advancing if a length of 0 is returned.
            u += Math.Max(1, StringInfo.GetNextTextElementLength(span[u..]));
        }
        Array.Resize(ref cps, n);
        Array.Resize(ref quelle, n + 1);
        utf16 = quelle;
        return cps;
    }
}
