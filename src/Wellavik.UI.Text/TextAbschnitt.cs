using Wellavik.UI.Media;
using Wellavik.UI.Text.Fonts;

namespace Wellavik.UI.Text;

/// <summary>
/// Beschreibt einen zusammenhängenden Teil eines Textes mit einem einzigen Schriftschnitt.
/// </summary>
/// <remarks>
/// <para>
/// Die <see cref="Laenge"/> ist in UTF-16-Code-Units angegeben, nicht in Zeichen. Bei einem Text
/// <c>"Café"</c> und dem zerlegten Unicode-Format hat die Zeichenkette fünf Code-Units, obwohl die Anzeige
/// vier Zeichen zeigt.
/// </para>
/// <para>
/// Die <see cref="Groesse"/> ist in DIP angegeben. <see cref="Kennung"/> bleibt unberührt
/// und wird in allen resultierenden Läufen wiederholt.
/// </para>
/// </remarks>
/// <param name="Laenge">Nicht-negative UTF-16-Länge dieses Abschnitts.</param>
/// <param name="Schrift">Aktiver Schnitt; darf nicht <see langword="null"/> sein, wenn er Zeichen erzeugt.</param>
/// <param name="Groesse">Schriftgrösse in DIP; muss endlich und grösser als 0 sein.</param>
/// <param name="Kennung">Ganzzahliger Bezeichner, mit dem der Renderer einen Pinsel wählt.</param>
public readonly record struct TextAbschnitt(int Laenge, Schrift Schrift, double Groesse, int Kennung = 0);

/// <summary>Ein unveränderlicher, an seiner Grundlinie ausgerichteter Lauf sichtbarer Glyphen.</summary>
/// <remarks>
/// Erzeugte <see cref="Wellavik.UI.Media.GlyphRun"/>-Objekte werden je Ursprung in einem kleinen Ring
/// zwischengespeichert.
/// </remarks>
public sealed class GlyphenLauf
{
    private readonly int[] _glyphen, _cluster;
    private readonly Point[] _positionen;
    private const int RingGroesse = 4;
    private GlyphRun?[]? _glyphRuns;
    private int _ringNaechster;

    internal GlyphenLauf(Schrift schrift, double groesse, int kennung, double x, int[] glyphen, Point[] positionen, int[] cluster, double breite)
    {
        Schrift = schrift; Groesse = groesse; Kennung = kennung; X = x;
        _glyphen = glyphen; _positionen = positionen; _cluster = cluster; Breite = breite;
    }

    /// <summary>Der Schnitt, der diesen Lauf erzeugt hat.</summary>
    public Schrift Schrift { get; }

    /// <summary>Die Schriftgrösse in DIP.</summary>
    public double Groesse { get; }

    /// <summary>Der vom Aufrufer gelieferte Inhaltsbezeichner.</summary>
    public int Kennung { get; }

    /// <summary>Die horizontale Position dieses Laufs relativ zum Zeilenursprung.</summary>
    public double X { get; }

    /// <summary>Die Fortschreitung des Laufs.</summary>
    public double Breite { get; }

    /// <summary>Die Glyphenindizes des Laufs.</summary>
    public ReadOnlySpan<int> Glyphen => _glyphen;

    /// <summary>Die Offsets der einzelnen Glyphen relativ zum Ursprung des Glyphen-Laufs.</summary>
    public ReadOnlySpan<Point> Positionen => _positionen;

    /// <summary>Der Codepoint-Index des Clusters jeder Glyphe.</summary>
    public ReadOnlySpan<int> Cluster => _cluster;

    internal GlyphRun AlsGlyphRun(Point origin)
    {
        var ring = _glyphRuns ??= new GlyphRun[RingGroesse];
        for (int i = 0; i < ring.Length; i++) if (ring[i] is { } r && r.Origin == origin) return r;
        var run = new GlyphRun(Schrift, Groesse, origin, _glyphen, _positionen);
        int index = _ringNaechster;
        ring[index] = run;
        _ringNaechster = (index + 1) % RingGroesse;
        return run;
    }
}

/// <summary>Eine visuelle Zeile eines <see cref="TextLayout"/>.</summary>
public sealed class TextZeile
{
    internal TextZeile(double x, double oben, double grundlinie, double hoehe, double breite, int anfang, int laenge, bool rtl, GlyphenLauf[] laeufe)
    { X = x; Oben = oben; Grundlinie = grundlinie; Hoehe = hoehe; Breite = breite; Anfang = anfang; Laenge = laenge; RechtsNachLinks = rtl; Laeufe = laeufe; }

    /// <summary>Der horizontale Versatz der Zeile.</summary>
    public double X { get; }

    /// <summary>Die Oberkante der Zeile relativ zum Ursprung des <see cref="TextLayout"/>.</summary>
    public double Oben { get; }

    /// <summary>Die Grundlinie der Zeile relativ zum Ursprung des <see cref="TextLayout"/>.</summary>
    public double Grundlinie { get; }

    /// <summary>Die Höhe der Zeile, berechnet aus den Schriften ihrer <see cref="TextAbschnitt"/>e.</summary>
    public double Hoehe { get; }

    /// <summary>Die Breite des sichtbaren Inhalts der Zeile.</summary>
    public double Breite { get; }

    /// <summary>Der Index des ersten Codepoints in dieser Zeile.</summary>
    public int Anfang { get; }

    /// <summary>Die Anzahl der Codepoints in dieser Zeile.</summary>
    public int Laenge { get; }

    /// <summary>Ob diese Zeile rechts-nach-links angeordnet ist.</summary>
    public bool RechtsNachLinks { get; }

    /// <summary>Die Läufe in visueller Reihenfolge.</summary>
    public IReadOnlyList<GlyphenLauf> Laeufe { get; }
}

/// <summary>Unveränderliches Ergebnis der Formatierung eines Textes.</summary>
/// <remarks>
/// Das Layout ist nach der Erzeugung unveränderlich.
/// </remarks>
public sealed class TextLayout
{
    private const double Nah = 1e-6, Fern = 1e12;
    private readonly TextZeile[] _zeilen;
    private readonly double[] _links, _rechts;
    private readonly bool[] _rtl, _graphem, _hart;
    private readonly int[] _utf16, _cp;

    internal TextLayout(TextZeile[] zeilen, double breite, double hoehe, int codepoints, double[] links, double[] rechts, bool[] rtl, bool[] graphem, bool[] hart, int[] utf16, int[] cp)
    {
        _zeilen = zeilen; Zeilen = zeilen; Breite = breite; Hoehe = hoehe; CodepointAnzahl = codepoints;
        _links = links; _rechts = rechts; _rtl = rtl; _graphem = graphem; _hart = hart; _utf16 = utf16; _cp = cp;
    }

    /// <summary>Die sichtbaren Zeilen in Leserichtung.</summary>
    public IReadOnlyList<TextZeile> Zeilen { get; }

    /// <summary>Die Breite des formatierten Inhalts.</summary>
    public double Breite { get; }

    /// <summary>Die Höhe des kompletten Inhalts.</summary>
    public double Hoehe { get; }

    /// <summary>Die Anzahl der kodierten Skalarwerte, ohne Grenzenmarkierung am Ende.</summary>
    public int CodepointAnzahl { get; }

    /// <summary>Die UTF-16-Länge des Inhalts.</summary>
    public int Laenge => _cp.Length - 1;

    /// <summary>Ob ein UTF-16-Index eine natürliche Cursor-Stelle ist.</summary>
    public bool IstGraphemGrenze(int index) => index <= 0 || index >= Laenge || _utf16[_cp[index]] == index && _graphem[_cp[index]];

    /// <summary>Die nächste Caret-Grenze als UTF-16-Index.</summary>
    public int NaechsteGrenze(int index)
    {
        index = Begrenze(index);
        if (index >= Laenge) return Laenge;
        int cp = _cp[index] + 1;
        while (cp < CodepointAnzahl && !_graphem[cp]) cp++;
        return _utf16[cp];
    }

    /// <summary>Die vorige Caret-Grenze als UTF-16-Index.</summary>
    public int VorigeGrenze(int index)
    {
        index = Begrenze(index);
        if (index <= 0) return 0;
        int cp = _cp[index];
        if (_utf16[cp] == index) cp--;
        return _utf16[GraphemAnfang(cp)];
    }

    /// <summary>Die visuelle Zeile, die den Codepoint am UTF-16-Index enthält.</summary>
    public int ZeileVon(int index) => ZeileVonCp(_cp[Begrenze(index)]);

    /// <summary>Das Caret-Rechteck an einem UTF-16-Index.</summary>
    public Rect Caret(int index)
    {
        int cp = GraphemAnfang(_cp[Begrenze(index)]);
        var zeile = _zeilen[ZeileVonCp(cp)];
        return new Rect(CaretX(zeile, cp), zeile.Oben, 0, zeile.Hoehe);
    }

    /// <summary>Die zum angegebenen Punkt nächste Caret-Grenze als UTF-16-Index.</summary>
    public int IndexBei(Point punkt)
    {
        double x = double.IsNaN(punkt.X) ? 0 : Math.Clamp(punkt.X, -Fern, Fern);
        double y = double.IsNaN(punkt.Y) ? 0 : punkt.Y;
        int zeile = 0;
        while (zeile < _zeilen.Length - 1 && y >= _zeilen[zeile].Oben + _zeilen[zeile].Hoehe) zeile++;
        var z = _zeilen[zeile];
        int grenzenEnde = z.Anfang + z.Laenge, sichtbarEnde = grenzenEnde;
        while (sichtbarEnde > z.Anfang && _hart[sichtbarEnde - 1]) sichtbarEnde--;
        if (sichtbarEnde == grenzenEnde && zeile < _zeilen.Length - 1 && grenzenEnde > z.Anfang)
            sichtbarEnde = GraphemAnfang(grenzenEnde - 1);
        int besser = z.Anfang;
        double bestAbstand = double.PositiveInfinity;
        for (int cp = z.Anfang; cp <= sichtbarEnde; cp++)
        {
            if (cp < CodepointAnzahl && !_graphem[cp]) continue;
            double cx = CaretX(z, cp), d = Math.Abs(cx - x);
            if (d < bestAbstand) { bestAbstand = d; besser = cp; }
        }
        return _utf16[besser];
    }

    /// <summary>Der Cluster-Anfang des Zeichens oder <c>-1</c> ausserhalb des Layouts.</summary>
    public int ZeichenBei(Point punkt)
    {
        if (!(punkt.Y >= 0) || !(punkt.Y < Hoehe) || double.IsNaN(punkt.X)) return -1;
        int zeile = 0;
        while (zeile < _zeilen.Length - 1 && punkt.Y >= _zeilen[zeile].Oben + _zeilen[zeile].Hoehe) zeile++;
        var z = _zeilen[zeile];
        for (int i = z.Anfang, e = z.Anfang + z.Laenge; i < e; i++)
            if (punkt.X >= _links[i] && punkt.X < _rechts[i]) return _utf16[GraphemAnfang(i)];
        return -1;
    }

    /// <summary>Fügt <paramref name="ziel"/> zusammengefasste Auswahlrechtecke für einen Bereich in UTF-16-Units
    /// hinzu, je Zeile verbunden.</summary>
    public void Auswahl(int von, int bis, List<Rect> ziel)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        int anfang = _cp[Begrenze(Math.Min(von, bis))], ende = _cp[Begrenze(Math.Max(von, bis))];
        if (anfang >= ende) return;
        for (int zeile = ZeileVonCp(anfang); zeile < _zeilen.Length && _zeilen[zeile].Anfang < ende; zeile++)
        {
            var z = _zeilen[zeile];
            int erster = ziel.Count;
            for (int i = Math.Max(anfang, z.Anfang), e = Math.Min(ende, z.Anfang + z.Laenge); i < e; i++)
            {
                double l = _links[i], r = _rechts[i];
                if (r - l <= Nah) continue;
                if (ziel.Count > erster)
                {
                    var vorher = ziel[^1];
                    if (l <= vorher.Right + Nah && r >= vorher.X - Nah)
                    {
                        double links = Math.Min(l, vorher.X);
                        ziel[^1] = new Rect(links, z.Oben, Math.Max(r, vorher.Right) - links, z.Hoehe);
                        continue;
                    }
                }
                ziel.Add(new Rect(l, z.Oben, r - l, z.Hoehe));
            }
        }
    }

    private int Begrenze(int index) => Math.Clamp(index, 0, Laenge);
    private int GraphemAnfang(int cp) { while (cp > 0 && cp < CodepointAnzahl && !_graphem[cp]) cp--; return cp; }
    private int ZeileVonCp(int cp)
    {
        int links = 0, rechts = _zeilen.Length - 1;
        while (links < rechts) { int m = (links + rechts + 1) / 2; if (_zeilen[m].Anfang <= cp) links = m; else rechts = m - 1; }
        return links;
    }
    private double CaretX(TextZeile z, int cp)
    {
        if (cp < z.Anfang + z.Laenge) return _rtl[cp] ? _rechts[cp] : _links[cp];
        if (z.Laenge == 0) return z.X;
        int letzter = cp - 1;
        return _rtl[letzter] ? _links[letzter] : _rechts[letzter];
    }
}

/// <summary>Zeichnet <see cref="TextLayout"/>s und <see cref="GlyphenLauf"/>e in einen <see cref="DrawingContext"/>.</summary>
public static class TextZeichner
{
    /// <summary>Zeichnet alle Läufe eines <see cref="TextLayout"/> Zeile für Zeile mit einem Pinsel.</summary>
    public static void DrawTextLayout(this DrawingContext dc, Media.Brush brush, TextLayout layout, Point ursprung)
    {
        ArgumentNullException.ThrowIfNull(dc); ArgumentNullException.ThrowIfNull(brush); ArgumentNullException.ThrowIfNull(layout);
        var zeilen = layout.Zeilen;
        for (int zi = 0; zi < zeilen.Count; zi++)
        {
            var zeile = zeilen[zi];
            var laeufe = zeile.Laeufe;
            for (int li = 0; li < laeufe.Count; li++)
            {
                var lauf = laeufe[li];
                dc.DrawGlyphRun(brush, lauf.AlsGlyphRun(new Point(ursprung.X + zeile.X + lauf.X, ursprung.Y + zeile.Grundlinie)));
            }
        }
    }

    /// <summary>Zeichnet einen bereits geformten Lauf an der in <paramref name="grundlinie"/> gegebenen Grundlinie.</summary>
    public static void DrawGlyphenLauf(this DrawingContext dc, Media.Brush brush, GlyphenLauf lauf, Point grundlinie)
    {
        ArgumentNullException.ThrowIfNull(dc); ArgumentNullException.ThrowIfNull(brush); ArgumentNullException.ThrowIfNull(lauf);
        dc.DrawGlyphRun(brush, lauf.AlsGlyphRun(grundlinie));
    }

    /// <summary>Zeichnet alle Läufe eines <see cref="TextLayout"/> mit dem Pinsel, den die <see cref="TextAbschnitt.Kennung"/>
    /// des erzeugenden <see cref="TextAbschnitt"/>s auswählt, begrenzt auf die vorhandenen Pinsel.</summary>
    public static void DrawTextLayout(this DrawingContext dc, ReadOnlySpan<Media.Brush> pinsel, TextLayout layout, Point ursprung)
    {
        ArgumentNullException.ThrowIfNull(dc); ArgumentNullException.ThrowIfNull(layout);
        if (pinsel.IsEmpty) return;
        var zeilen = layout.Zeilen;
        for (int zi = 0; zi < zeilen.Count; zi++)
        {
            var zeile = zeilen[zi];
            var laeufe = zeile.Laeufe;
            for (int li = 0; li < laeufe.Count; li++)
            {
                var lauf = laeufe[li];
                int index = Math.Clamp(lauf.Kennung, 0, pinsel.Length - 1);
                dc.DrawGlyphRun(pinsel[index], lauf.AlsGlyphRun(new Point(ursprung.X + zeile.X + lauf.X, ursprung.Y + zeile.Grundlinie)));
            }
        }
    }
}

/// <summary>Sammelt Glyphenumrisse in einer <see cref="PathGeometry"/>.</summary>
internal sealed class UmrissSammler : IQuadraticGlyphOutlineSink
{
    private readonly PathBuilder _pfad = new();
    private bool _offen;
    public bool HatInhalt { get; private set; }
    public void MoveTo(double x, double y) { if (_offen) _pfad.Close(); _pfad.MoveTo(x, y); _offen = HatInhalt = true; }
    public void LineTo(double x, double y) { if (_offen) _pfad.LineTo(x, y); }
    public void QuadraticTo(double cx, double cy, double x, double y) { if (_offen) _pfad.QuadraticTo(cx, cy, x, y); }
    public void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3) { if (_offen) _pfad.CubicTo(x1, y1, x2, y2, x3, y3); }
    public PathGeometry Baue() { if (_offen) _pfad.Close(); _offen = false; return _pfad.Build(FillRule.NonZero); }
}
