using System.Buffers;
using Wellavik.UI.Text.Fonts;

namespace Wellavik.UI.Text;

/// <summary>
/// Kleiner Speicher für fertige Formungen.
///
/// <para>
/// Die gleiche Zeichenkette wird bei jedem Messen und bei jedem Zeichnen erneut 
/// durch die Ligaturen und die Schreibung geführt.
/// Bei der zweiten und jeder weiteren Fassung kommen dieselben Zeichen in derselben 
/// Schrift, derselben Richtung und denselben Hinweisen zurück, und die Antwort ist
/// ebenso dieselbe. Sie war bei jedem Mal neu zu errechnen.
/// </para>
///
/// <para>
/// Nachgeschlagen wird mit der Zeichenkette selbst, nicht mit einem bloßen
/// Streuwert: beide werden auf Gleichheit geprüft.
/// </para>
/// </summary>
internal sealed class Formungsspeicher
{
    /// <summary>
    /// Wie viele verschiedene Fassungen er hält.
    /// </summary>
    public const int MaxEintraege = 256;

    /// <summary>
    /// Wie lang eine Fassung noch sein darf, um gemerkt zu werden.
    ///
    /// <para>
    /// Überlange Fassungen passieren nur einmal und würden den Speicher 
    /// aufblähen — eine einzige sehr lange Zelle hielte er bei fast jedem
    /// Nachschlagen aufs Neue in der Hand.
    /// </para>
    /// </summary>
    public const int MaxLaenge = 512;

    private readonly Lock _sperre = new();
    private readonly Eintrag[] _eintraege = new Eintrag[MaxEintraege];
    private int _anzahl;
    private long _uhr;

    /// <summary>
    /// Wie viele Fassungen er gerade hält.
    /// </summary>
    internal int Anzahl
    {
        get
        {
            using (_sperre.EnterScope())
            {
                return _anzahl;
            }
        }
    }

    /// <summary>
    /// Sucht die Fassung; <c>false</c> bei einem Fehlschlag 
    /// (dann ist gewöhnlich zu formen).
    /// </summary>
    public bool Versuche(ReadOnlySpan<int> codepoints, int richtung, out ShapedGlyph[] glyphen)
    {
        glyphen = [];

        // Überlange Fassungen werden gar nicht erst angeguckt noch des öfteren
        // vergeblich abgesucht.
        if (codepoints.Length > MaxLaenge)
            return false;

        var streuwert = Streuwert(codepoints, richtung);

        using (_sperre.EnterScope())
        {
            for (var i = 0; i < _anzahl; i++)
            {
                ref var e = ref _eintraege[i];

                if (e.Streuwert == streuwert
                    && e.Richtung == richtung
                    && Gleich(e.Codepoints, codepoints))
                {
                    e.Zeit = ++_uhr;
                    glyphen = e.Glyphen;

                    return true;
                }
            }
        }

        return false;
    }

    public void Merke(ReadOnlySpan<int> codepoints, int richtung, ShapedGlyph[] glyphen)
    {
        if (codepoints.Length > MaxLaenge)
            return;

        var streuwert = Streuwert(codepoints, richtung);

        using (_sperre.EnterScope())
        {
            // Steht sie schon da (sie könnte inzwischen jemand anderes geprüft
            // und gemerkt haben), dann genügt der Zeitstempel.
            for (var i = 0; i < _anzahl; i++)
            {
                ref var v = ref _eintraege[i];

                if (v.Streuwert == streuwert
                    && v.Richtung == richtung
                    && Gleich(v.Codepoints, codepoints))
                {
                    v.Zeit = ++_uhr;
                    return;
                }
            }

            var kopie = codepoints.ToArray();
            var stelle = _anzahl;


            if (_anzahl == MaxEintraege)
            {
                // Der am längsten nicht mehr angefragte Eintrag muss dran.
                stelle = 0;
                for (var i = 1; i < _anzahl; i++)
                    if (_eintraege[i].Zeit < _eintraege[stelle].Zeit)
                        stelle = i;
            }
            else
            {
                _anzahl++;
            }

            _eintraege[stelle] = new Eintrag(streuwert, richtung, kopie, glyphen, ++_uhr);
        }
    }

    private record struct Eintrag(
        int Streuwert,
        int Richtung,
        int[] Codepoints,
        ShapedGlyph[] Glyphen,
        long Zeit);

    private static int Streuwert(ReadOnlySpan<int> codepoints, int richtung)
    {
        var streuwert = new HashCode();
        streuwert.Add(richtung);

        for (var i = 0; i < codepoints.Length; i++)
            streuwert.Add(codepoints[i]);

        return streuwert.ToHashCode();
    }

    // Die richtige Gleichheit statt Vertrauen auf den Streuwert allein:
    // ein Fehltreffer wäre hier keine Kleinigkeit mehr, er gäbe eine
    // andere als die angefragte Zeichenkette zurück.
    private static bool Gleich(int[] a, ReadOnlySpan<int> b)
    {
        if (a.Length != b.Length)
            return false;

        for (var i = 0; i < a.Length; i++)
            if (a[i] != b[i])
                return false;

        return true;
    }
}
