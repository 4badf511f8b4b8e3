using Wellavik.UI.Text.Fonts;
using Wellavik.UI.Text.Shaping;

namespace Wellavik.UI.Text;

public sealed partial class TextFormatierer
{
    /// <summary>Formatiert einen Text aus Abschnitten mit je eigenem Schnitt, eigener Grösse und Kennung.</summary>
    /// <param name="text">Der Text.</param>
    /// <param name="abschnitte">Die Abschnitte; ihre Längen in UTF-16-Code-Units decken den Text genau ab.</param>
    /// <param name="maxBreite">Die Breite, an der Zeilen umbrechen, in DIP.</param>
    /// <param name="ausrichtung">Die Ausrichtung der Zeilen.</param>
    public TextLayout Formatiere(string text, ReadOnlySpan<TextAbschnitt> abschnitte, double maxBreite = double.PositiveInfinity, TextAusrichtung ausrichtung = TextAusrichtung.Anfang)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (abschnitte.IsEmpty) throw new ArgumentException("Es braucht mindestens einen Abschnitt.", nameof(abschnitte));
        long summe = 0;
        foreach (var a in abschnitte)
        {
            if (a.Laenge < 0) throw new ArgumentException("Die Länge eines Abschnitts darf nicht negativ sein.", nameof(abschnitte));
            PruefeGroesse(a.Groesse, nameof(abschnitte));
            if (a.Laenge > 0 && a.Schrift is null) throw new ArgumentNullException(nameof(abschnitte), "Ein Abschnitt mit Zeichen braucht eine Schrift.");
            summe += a.Laenge;
        }
        if (summe != text.Length) throw new ArgumentException("Die Längen der Abschnitte ergeben nicht die Länge des Textes.", nameof(abschnitte));

        var cps = Codepoints(text, out var graphemAnfang, out var utf16, out var cpVon);
        int n = cps.Length;
        var abschnittVon = new int[n];
        var schriften = new Schrift[n];
        for (int i = 0, a = 0, abschnittEnde = abschnitte[0].Laenge; i < n; i++)
        {
            while (utf16[i] >= abschnittEnde) abschnittEnde += abschnitte[++a].Laenge;
            abschnittVon[i] = a;
            schriften[i] = _bibliothek?.FuerZeichen(cps[i], abschnitte[a].Schrift) ?? abschnitte[a].Schrift;
        }

        var umbruch = new Umbruch[n];
        Zeilenumbruch.Bestimme(cps, umbruch);
        // Jeder Absatz (UAX #9 P1: bis hinter einen Absatztrenner, CR LF als einer) hat seine eigene Richtung;
        // eine leere letzte Zeile hat die des Absatzes davor.
        var stufe = new int[n];
        var absatzRtl = new bool[n + 1];
        for (int a = 0, e; a < n; a = e)
        {
            for (e = a; e < n && BidiClassTable.Of(cps[e]) != BidiClass.B;) e++;
            e = Math.Min(n, e + (e + 1 < n && cps[e] == 0x0D && cps[e + 1] == 0x0A ? 2 : 1));
            var bidi = BidiAlgorithm.Resolve(cps[a..e], TextShaper.AutoBase);
            for (int i = a; i < e; i++) (stufe[i], absatzRtl[i]) = (bidi.Levels[i - a], (bidi.ParagraphLevel & 1) == 1);
        }
        absatzRtl[n] = n > 0 && absatzRtl[n - 1];
        var hart = new bool[n];
        var rtl = new bool[n];
        var vorschub = new double[n];
        for (int i = 0; i < n; i++) { hart[i] = Zeilenumbruch.IstHarterUmbruch(cps[i]); rtl[i] = (stufe[i] & 1) == 1; }

        var links = new double[n];
        var rechts = new double[n];
        var zeilen = new List<(int Anfang, int SichtbarEnde, int Ende, GlyphenLauf[] Laeufe, double Breite)>();
        for (int anfang = 0; ;)
        {
            int inhaltEnde = anfang;
            while (inhaltEnde < n && !hart[inhaltEnde]) inhaltEnde++;
            int stueckEnde = inhaltEnde == n ? n : inhaltEnde + (cps[inhaltEnde] == 0x0D && inhaltEnde + 1 < n && cps[inhaltEnde + 1] == 0x0A ? 2 : 1);

            // Gemessen wird mit denselben Formungen, die später gezeichnet werden.
            for (int s = anfang; s < inhaltEnde;)
            {
                int e = LaufEnde(schriften, abschnittVon, stufe, s, inhaltEnde);
                double skala = abschnitte[abschnittVon[s]].Groesse / schriften[s].UnitsPerEm;
                foreach (var g in schriften[s].Forme(cps.AsSpan(s, e - s), stufe[s] & 1)) vorschub[s + g.Cluster] += g.XAdvance * skala;
                s = e;
            }

            int z = anfang;
            do
            {
                int ende = z < inhaltEnde ? Zeilenende(cps, umbruch, vorschub, graphemAnfang, z, inhaltEnde, maxBreite) : inhaltEnde;
                if (ende == inhaltEnde) ende = stueckEnde;
                int sichtbarEnde = ende;
                while (sichtbarEnde > z && (hart[sichtbarEnde - 1] || Zeilenumbruch.IstLeerraum(cps[sichtbarEnde - 1]))) sichtbarEnde--;
                var laeufe = Laeufe(cps, schriften, abschnitte, abschnittVon, z, sichtbarEnde, absatzRtl[z], stufe, links, rechts);
                zeilen.Add((z, sichtbarEnde, ende, laeufe, Summe(laeufe)));
                z = ende;
            }
            while (z < inhaltEnde);

            if (stueckEnde == inhaltEnde) break;
            anfang = stueckEnde;
        }

        double breite = 0;
        foreach (var zeile in zeilen) breite = Math.Max(breite, zeile.Breite);
        double bezug = double.IsPositiveInfinity(maxBreite) ? breite : maxBreite;
        var fertig = new TextZeile[zeilen.Count];
        double oben = 0;
        for (int k = 0; k < fertig.Length; k++)
        {
            var (anfang, sichtbarEnde, ende, laeufe, zeilenBreite) = zeilen[k];
            bool rtlAbsatz = absatzRtl[anfang];
            bool rechtsbuendig = ausrichtung == TextAusrichtung.Rechts
                || ausrichtung == (rtlAbsatz ? TextAusrichtung.Anfang : TextAusrichtung.Ende);
            double einzug = Math.Max(0, ausrichtung == TextAusrichtung.Mitte ? (bezug - zeilenBreite) / 2 : rechtsbuendig ? bezug - zeilenBreite : 0);
            Kanten(anfang, sichtbarEnde, ende, rtlAbsatz, einzug, laeufe, hart, vorschub, links, rechts, rtl);
            var (o, u) = Hoehen(abschnitte, abschnittVon, anfang, ende, n);
            fertig[k] = new TextZeile(einzug, oben, oben + o, o + u, zeilenBreite, anfang, ende - anfang, rtlAbsatz, laeufe);
            oben += o + u;
        }

        return new TextLayout(fertig, breite, oben, n, links, rechts, rtl, graphemAnfang, hart, utf16, cpVon);
    }
}
