using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;

namespace Wellavik.UI.Text;

/// <summary>
/// Eine Schriftbibliothek: Schriften aus dem Speicher, aus Dateien, aus Projektordnern und aus den
/// <see cref="Systemschriftordner">Systemschriftordnern</see>, nach Familie plus Gewicht/Breite/Kursiv aufgelöst und je
/// Schnitt zwischengespeichert. Was sich nicht lesen lässt, überspringt sie — und schreibt es in <see cref="Meldungen"/>,
/// damit «warum fehlt mir die Schrift» eine Antwort hat.
///
/// <para><b>Projekt vor System:</b> Bei gleicher Familie liegt die mitgelieferte Schrift vor der im System installierten.</para>
///
/// <para><b>Abgleich:</b> Innerhalb der Herkunft wird der Schnitt nach dem CSS-Schriftabgleich gewählt; ein Eintrag,
/// der sich nicht laden lässt, wird als defekt übergangen. Fehlt die Familie, liefert <see cref="Rueckfall"/> eine
/// Schrift aus den <see cref="Ersatzfamilien"/>.</para>
/// </summary>
public sealed class Schriftbibliothek
{
    /// <summary>Längengrenze für eine Datei.</summary>
    public const long StandardMaxDateiGroesse = 128L * 1024 * 1024;

    /// <summary>Höchstzahl gelesener Schriftdateien über alle Durchsuchungen.</summary>
    public const int StandardMaxDateien = 10_000;

    /// <summary>Höchstzahl aufgenommener Schriften.</summary>
    public const int StandardMaxEintraege = 20_000;

    /// <summary>Längengrenze für <see cref="Meldungen"/>; danach folgt ein einzelner Hinweis, dass weitere unterdrückt werden.</summary>
    public const int MaxMeldungen = 1000;

    /// <summary>Höchstzahl aufgezählter Ordnereinträge je Durchsuchung eines Ordners.</summary>
    public const int MaxAufgezaehlt = 200_000;

    /// <summary>Wegtiefe unter dem durchsuchten Ordner; tiefer verschachtelte Ordner werden nicht betreten.</summary>
    public const int MaxOrdnerTiefe = 16;

    private readonly long _maxDateiGroesse;
    private readonly int _maxDateien;
    private readonly int _maxEintraege;

    private readonly Lock _sperre = new();
    private readonly List<SchriftEintrag> _eintraege = new();
    private string[] _ersatzfamilien;

    private readonly List<SchriftMeldung> _meldungen = new();
    private int _gelesen;
    private bool _meldungenVoll;

    public Schriftbibliothek(long maxDateiGroesse = StandardMaxDateiGroesse,
        int maxDateien = StandardMaxDateien,
        int maxEintraege = StandardMaxEintraege)
    {
        _maxDateiGroesse = maxDateiGroesse;
        _maxDateien = maxDateien;
        _maxEintraege = maxEintraege;
        _ersatzfamilien = Standardersatzkette(Systemschriftordner.Aktuelle).ToArray();
    }

    /// <summary>Die Familien, die <see cref="Rueckfall"/> und <see cref="FuerZeichen"/> der Reihe nach versuchen.</summary>
    public IReadOnlyList<string> Ersatzfamilien => Volatile.Read(ref _ersatzfamilien);

    /// <summary>Tauscht die Ersatzkette aus und verwirft die zwischengespeicherten Ketten.</summary>
    public void SetzeErsatzfamilien(IEnumerable<string> familien)
    {
        ArgumentNullException.ThrowIfNull(familien);
        var neu = familien.ToArray();
        lock (_sperre)
        {
            Volatile.Write(ref _ersatzfamilien, neu);
            VerwerfeKetten();
        }
    }

    /// <summary>Alle aufgenommenen Schriften. Schnappschuss.</summary>
    public IReadOnlyList<SchriftEintrag> Eintraege
    {
        get { lock (_sperre) { return [.. _eintraege]; } }
    }

    /// <summary>Was beim Durchsuchen und Laden übersprungen wurde. Schnappschuss.</summary>
    public IReadOnlyList<SchriftMeldung> Meldungen
    {
        get { lock (_sperre) { return [.. _meldungen]; } }
    }

    /// <summary>Die Standardersatzkette einer Plattform: verbreitete Systemschriften, die zusammen die gängigen
    /// Schriftsysteme abdecken; leer, wo keine bekannt ist.</summary>
    public static IReadOnlyList<string> Standardersatzkette(Plattform plattform) => plattform switch
    {
        Plattform.Windows =>
        [
            "Segoe UI", "Segoe UI Symbol", "Segoe UI Emoji", "Microsoft YaHei", "Yu Gothic UI",
            "Malgun Gothic", "Nirmala UI", "Leelawadee UI", "Ebrima",
        ],
        Plattform.Linux =>
        [
            "Noto Sans", "DejaVu Sans", "Noto Sans CJK SC", "Noto Sans Arabic", "Noto Sans Hebrew",
            "Noto Sans Devanagari", "Noto Sans Thai", "Noto Color Emoji",
        ],
        Plattform.MacOS or Plattform.IOS =>
        [
            "Helvetica Neue", "PingFang SC", "Hiragino Sans", "Apple SD Gothic Neo", "Geeza Pro",
            "Kohinoor Devanagari", "Thonburi", "Apple Color Emoji",
        ],
        Plattform.Android =>
        [
            "Roboto", "Noto Sans CJK JP", "Noto Naskh Arabic", "Noto Sans Hebrew",
            "Noto Sans Devanagari", "Noto Sans Thai", "Noto Color Emoji",
        ],
        _ => [],
    };

    /// <summary>
    /// Nimmt Schriftdaten aus dem Speicher in die Bibliothek auf (wie CSS @font-face); die Schriften bleiben geladen.
    /// Liefert die Zahl aufgenommener Schriften (bei einer Sammlung jede einzeln).
    /// </summary>
    public int Hinzufuegen(ReadOnlyMemory<byte> daten, string quelle, SchriftHerkunft herkunft = SchriftHerkunft.Projekt)
    {
        ArgumentNullException.ThrowIfNull(quelle);
        return Registriere(daten, quelle, herkunft, behalten: true);
    }

    /// <summary>Eine Datei in die Bibliothek aufnehmen (<c>0</c> und eine Meldung, wo sich nichts laden liess).</summary>
    public int HinzufuegenDatei(string pfad, SchriftHerkunft herkunft = SchriftHerkunft.Projekt)
    {
        ArgumentNullException.ThrowIfNull(pfad);
        var bytes = LeseDatei(pfad);
        return bytes is null ? 0 : Registriere(bytes, pfad, herkunft, behalten: false);
    }

    /// <summary>Einen Ordner rekursiv absuchen (Ordner-Links werden nicht betreten); die Zahl gefundener Schriften (bei einer Sammlung jede einzeln).</summary>
    public int DurchsucheOrdner(string ordner, SchriftHerkunft herkunft = SchriftHerkunft.Projekt)
    {
        ArgumentNullException.ThrowIfNull(ordner);
        if (!Directory.Exists(ordner))
        {
            Melde(ordner, "Ordner nicht gefunden.");
            return 0;
        }

        int anzahl = 0;
        int aufgezaehlt = 0;
        var stapel = new Stack<(string Pfad, int Tiefe)>();
        stapel.Push((ordner, 0));
        var optionen = new EnumerationOptions { IgnoreInaccessible = true };
        while (stapel.Count > 0)
        {
            var (pfad, tiefe) = stapel.Pop();
            try
            {
                foreach (var eintrag in new DirectoryInfo(pfad).EnumerateFileSystemInfos("*", optionen))
                {
                    if (++aufgezaehlt > MaxAufgezaehlt)
                    {
                        Melde(ordner, $"Deckel von {MaxAufgezaehlt} Einträgen erreicht; der Rest wird übersprungen.");
                        return anzahl;
                    }

                    try
                    {
                        PruefeEintrag?.Invoke(eintrag.FullName);
                        if ((eintrag.Attributes & FileAttributes.Directory) != 0)
                        {
                            if (tiefe < MaxOrdnerTiefe
                                && (eintrag.Attributes & FileAttributes.ReparsePoint) == 0)
                            {
                                stapel.Push((eintrag.FullName, tiefe + 1));
                            }

                            continue;
                        }

                        if (!IstSchriftdatei(eintrag.Name))
                        {
                            continue;
                        }

                        if (EintraegeVoll())
                        {
                            Melde(ordner, $"Deckel von {_maxEintraege} Schriften erreicht; der Rest wird übersprungen.");
                            return anzahl;
                        }

                        if (Interlocked.Increment(ref _gelesen) > _maxDateien)
                        {
                            Melde(ordner, $"Deckel von {_maxDateien} Schriftdateien erreicht; der Rest wird übersprungen.");
                            return anzahl;
                        }

                        anzahl += HinzufuegenDatei(eintrag.FullName, herkunft);
                    }
                    catch (Exception ex) when (IstDateifehler(ex))
                    {
                        Melde(eintrag.FullName, ex.Message);
                    }
                }
            }
            catch (Exception ex) when (IstDateifehler(ex))
            {
                Melde(pfad, ex.Message);
            }
        }

        return anzahl;
    }

    /// <summary>Wird beim Durchsuchen mit dem vollen Pfad jedes Eintrags aufgerufen, bevor er bearbeitet wird.</summary>
    internal Action<string>? PruefeEintrag { get; set; }

    /// <summary>Die Systemschriften (<see cref="Systemschriftordner"/>), soweit sie da sind; die Zahl gefundener Schriften.</summary>
    public int DurchsucheSystemschriften()
    {
        int anzahl = 0;
        foreach (var ordner in Systemschriftordner.Ermittle())
        {
            anzahl += DurchsucheOrdner(ordner, SchriftHerkunft.System);
        }

        return anzahl;
    }

    /// <summary>Ob die Höchstzahl aufgenommener Schriften erreicht ist.</summary>
    private bool EintraegeVoll()
    {
        lock (_sperre)
        {
            return _eintraege.Count >= _maxEintraege;
        }
    }

    /// <summary>
    /// Eine Schrift der Familie im gewünschten Gewicht (1–1000), der Breite (1–9), optional kursiv. Fehlt die Familie
    /// oder lässt sich keiner ihrer Schnitte laden, gibt es <c>null</c>; eine Ersatzschrift liefert <see cref="Rueckfall"/>.
    /// </summary>
    public Schrift? Finde(string familie, int gewicht = 400, int breite = 5, bool kursiv = false)
    {
        ArgumentNullException.ThrowIfNull(familie);
        gewicht = Math.Clamp(gewicht, 1, 1000);
        breite = Math.Clamp(breite, 1, 9);
        lock (_sperre)
        {
            if (!_gefunden.TryGetValue(familie, out var schnitte))
            {
                _gefunden[familie] = schnitte = new();
            }

            var suche = (gewicht, breite, kursiv);
            if (schnitte.TryGetValue(suche, out var schon))
            {
                return schon;
            }

            // Projekt vor System; lässt sich keiner der mitgelieferten Schnitte laden, gelten die des Systems.
            Schrift? schrift = null;
            foreach (var herkunft in (SchriftHerkunft[])[SchriftHerkunft.Projekt, SchriftHerkunft.System])
            {
                var kandidaten = Kandidaten(familie, herkunft);
                while (schrift is null && kandidaten.Count > 0)
                {
                    var gewaehlt = Schriftabgleich.Waehle(kandidaten.ToList(), gewicht, breite, kursiv)!;
                    schrift = Lade(gewaehlt);
                    kandidaten.Remove(gewaehlt);
                }
            }

            return schnitte[suche] = schrift;
        }
    }

    /// <summary>
    /// Die erste Familie der Ersatzkette (<see cref="Ersatzfamilien"/>), die sich auflösen lässt; sonst die Familie des
    /// ersten Eintrags. <c>null</c>, wenn die Bibliothek keine ladbare Schrift kennt.
    /// </summary>
    public Schrift? Rueckfall(int gewicht = 400, int breite = 5, bool kursiv = false)
    {
        foreach (var familie in Volatile.Read(ref _ersatzfamilien))
        {
            var schrift = Finde(familie, gewicht, breite, kursiv);
            if (schrift is not null)
            {
                return schrift;
            }
        }

        string? erste;
        lock (_sperre)
        {
            erste = _eintraege.Count > 0 ? _eintraege[0].Familie : null;
        }

        return erste is not null ? Finde(erste, gewicht, breite, kursiv) : null;
    }

    /// <summary>Die gewählte Schrift, wenn sie das Zeichen trägt, sonst die erste der Ersatzkette, die es hat — die gewählte, wenn keine es hat.</summary>
    public Schrift FuerZeichen(int codepoint, Schrift gewaehlt)
    {
        ArgumentNullException.ThrowIfNull(gewaehlt);
        if (gewaehlt.HatZeichen(codepoint))
        {
            return gewaehlt;
        }

        foreach (var schrift in Kette(gewaehlt))
        {
            if (schrift.HatZeichen(codepoint))
            {
                return schrift;
            }
        }

        return gewaehlt;
    }

    /// <summary>Die aufgelösten Ersatzschriften je Schnitt (<see cref="Kette"/>).</summary>
    private ConcurrentDictionary<(int Gewicht, int Breite, bool Kursiv), Schrift[]> _ketten = new();
    private readonly Dictionary<string, Dictionary<(int Gewicht, int Breite, bool Kursiv), Schrift?>> _gefunden = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Die auflösbaren Schriften der Ersatzkette im Schnitt der gewählten, je Schnitt zwischengespeichert.</summary>
    private Schrift[] Kette(Schrift gewaehlt)
    {
        var schnitt = (gewaehlt.Gewicht, gewaehlt.Breite, gewaehlt.Kursiv);
        var ersatz = Volatile.Read(ref _ketten);
        if (ersatz.TryGetValue(schnitt, out var zuvor))
        {
            return zuvor;
        }

        var kette = new List<Schrift>();
        foreach (var familie in Volatile.Read(ref _ersatzfamilien))
        {
            if (Finde(familie, schnitt.Gewicht, schnitt.Breite, schnitt.Kursiv) is { } schrift)
            {
                kette.Add(schrift);
            }
        }

        // Das Rennen zweier Threads um dasselbe Ergebnis vertut Arbeit, nicht Richtigkeit.
        return ersatz.GetOrAdd(schnitt, kette.ToArray());
    }

    /// <summary>Verwirft die zwischengespeicherten Ersatzketten.</summary>
    private void VerwerfeKetten() => Volatile.Write(ref _ketten, new());

    private List<SchriftEintrag> Kandidaten(string familie, SchriftHerkunft herkunft)
    {
        var liste = new List<SchriftEintrag>();
        foreach (var eintrag in _eintraege)
        {
            if (eintrag.Herkunft == herkunft && !eintrag.Defekt
                && string.Equals(eintrag.Familie, familie, StringComparison.OrdinalIgnoreCase))
            {
                liste.Add(eintrag);
            }
        }

        return liste;
    }

    private Schrift? Lade(SchriftEintrag eintrag)
    {
        if (eintrag.Geladen is not null)
        {
            return eintrag.Geladen;
        }

        var bytes = LeseDatei(eintrag.Quelle);
        if (bytes is not null)
        {
            try
            {
                return eintrag.Geladen = Schrift.Laden(bytes, eintrag.Index);
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException
                or IndexOutOfRangeException or OverflowException)
            {
                Melde(eintrag.Quelle, ex.Message);
            }
        }

        eintrag.Defekt = true;
        return null;
    }

    private int Registriere(ReadOnlyMemory<byte> daten, string quelle, SchriftHerkunft herkunft, bool behalten)
    {
        int anzahl;
        try
        {
            anzahl = Schrift.AnzahlInSammlung(daten.Span);
        }
        catch (InvalidDataException ex)
        {
            Melde(quelle, ex.Message);
            return 0;
        }

        int gefunden = 0;
        for (int i = 0; i < anzahl; i++)
        {
            try
            {
                var schrift = Schrift.Laden(daten, i);
                var eintrag = new SchriftEintrag(schrift, herkunft, quelle, i, behalten);
                using (_sperre.EnterScope())
                {
                    if (_eintraege.Count >= _maxEintraege)
                    {
                        MeldeUnterSperre(quelle, $"Deckel von {_maxEintraege} Schriften erreicht; der Rest wird übersprungen.");
                        return gefunden;
                    }

                    _eintraege.Add(eintrag);
                    _gefunden.Clear();
                    VerwerfeKetten();
                }

                gefunden++;
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException
                or IndexOutOfRangeException or OverflowException)
            {
                Melde(anzahl == 1 ? quelle : $"{quelle} #{i}", ex.Message);
            }
        }

        return gefunden;
    }

    private byte[]? LeseDatei(string pfad)
    {
        try
        {
            var info = new FileInfo(pfad);
            if (!info.Exists)
            {
                Melde(pfad, "Datei nicht gefunden.");
                return null;
            }

            // Geräte und leere Dateien sind keine Schriften.
            if ((info.Attributes & FileAttributes.Device) != 0 || info.Length == 0)
            {
                Melde(pfad, "Keine lesbare reguläre Datei (Gerät oder leer); übersprungen.");
                return null;
            }

            // Die Längengrenze wird vor dem Lesen geprüft.
            if (info.Length > _maxDateiGroesse)
            {
                Melde(pfad, $"Datei grösser als {_maxDateiGroesse} Bytes; übersprungen.");
                return null;
            }

            return File.ReadAllBytes(pfad);
        }
        catch (Exception ex) when (IstDateifehler(ex))
        {
            Melde(pfad, ex.Message);
            return null;
        }
    }

    /// <summary>Die Fehler beim Zugriff auf Dateien und Ordner, die gemeldet und übersprungen werden.</summary>
    private static bool IstDateifehler(Exception e) => e is
        IOException
        or UnauthorizedAccessException
        or ArgumentException
        or NotSupportedException
        or SecurityException;

    /// <summary>Endungen, die als Schriftdatei gelten; Groß- und Kleinschreibung zählt nicht.</summary>
    private static readonly string[] Endungen = { ".ttf", ".otf", ".ttc", ".otc", ".woff", ".woff2" };

    private static bool IstSchriftdatei(string pfad)
    {
        var endung = Path.GetExtension(pfad);
        foreach (var x in Endungen)
        {
            if (string.Equals(x, endung, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Schreibt eine Meldung; nach <see cref="MaxMeldungen"/> Einträgen folgt ein einzelner Hinweis, danach nichts mehr.</summary>
    public void Melde(string quelle, string text)
    {
        ArgumentNullException.ThrowIfNull(quelle);
        ArgumentNullException.ThrowIfNull(text);
        using (_sperre.EnterScope())
        {
            MeldeUnterSperre(quelle, text);
        }
    }

    private void MeldeUnterSperre(string quelle, string text)
    {
        if (_meldungen.Count < MaxMeldungen)
        {
            _meldungen.Add(new SchriftMeldung(quelle, text));
        }
        else if (!_meldungenVoll)
        {
            _meldungenVoll = true;
            _meldungen.Add(new SchriftMeldung(quelle,
                $"Weitere Meldungen unterdrückt (Deckel {MaxMeldungen})."));
        }
    }
}

/// <summary>Eine Meldung der Schriftbibliothek: woher und was.</summary>
public sealed record SchriftMeldung(string Quelle, string Text);

/// <summary>
/// Ein Eintrag der Schriftbibliothek: Familie und Schnitt einer Schrift samt Herkunft und Quelle. Die Schrift selbst
/// wird bei Bedarf aus der Quelle geladen; ein Eintrag, der sich nicht laden lässt, gilt als defekt.
/// </summary>
public sealed class SchriftEintrag
{
    internal SchriftEintrag(Schrift schrift, SchriftHerkunft herkunft, string quelle, int index, bool behalten)
    {
        Familie = schrift.Familie;
        Schnitt = schrift.Schnitt;
        Gewicht = schrift.Gewicht;
        Breite = schrift.Breite;
        Kursiv = schrift.Kursiv;
        Herkunft = herkunft;
        Quelle = quelle;
        Index = index;
        // Aus dem Speicher übergebene Schriften bleiben geladen; aus einer Datei wird bei Bedarf neu gelesen.
        Geladen = behalten ? schrift : null;
    }

    public string Familie { get; }
    public string Schnitt { get; }
    public int Gewicht { get; }
    public int Breite { get; }
    public bool Kursiv { get; }
    public SchriftHerkunft Herkunft { get; }
    public string Quelle { get; }
    /// <summary>Der Schnitt innerhalb einer Sammlung.</summary>
    public int Index { get; }

    internal Schrift? Geladen { get; set; }
    internal bool Defekt { get; set; }
}

/// <summary>
/// Die Systemschriftordner je Plattform. Die Benutzerordner (macOS <c>~/Library/Fonts</c>, Linux <c>~/.fonts</c> und
/// <c>$XDG_DATA_HOME/fonts</c>) gehören zum Konto des laufenden Prozesses.
/// </summary>
public static class Systemschriftordner
{
    /// <summary>Die Plattform des laufenden Prozesses.</summary>
    public static Plattform Aktuelle => OperatingSystem.IsBrowser() ? Plattform.Browser
        : OperatingSystem.IsAndroid() ? Plattform.Android
        : OperatingSystem.IsIOS() ? Plattform.IOS
        : OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst() ? Plattform.MacOS
        : OperatingSystem.IsWindows() ? Plattform.Windows
        : OperatingSystem.IsLinux() ? Plattform.Linux
        : Plattform.Unbekannt;

    /// <summary>Die vorhandenen Schriftordner der laufenden Plattform; leere Liste, wo keine bekannt sind.</summary>
    public static IReadOnlyList<string> Ermittle()
    {
        var gefunden = new List<string>();
        foreach (var ordner in Fuer(Aktuelle, Environment.GetEnvironmentVariable,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))
        {
            if (Directory.Exists(ordner))
            {
                gefunden.Add(ordner);
            }
        }

        return gefunden;
    }

    /// <summary>
    /// Die Schriftordner einer Plattform unter einer gegebenen Umgebung und einem Heimordner, ohne zu prüfen, ob sie
    /// bestehen. Leere und relative Umgebungswerte werden übergangen; doppelte Ordner fallen weg.
    /// </summary>
    public static IReadOnlyList<string> Fuer(Plattform plattform, Func<string, string?> umgebung, string heim)
    {
        ArgumentNullException.ThrowIfNull(umgebung);
        ArgumentNullException.ThrowIfNull(heim);
        var ordner = new List<string>();
        var hatHeim = !string.IsNullOrWhiteSpace(heim);
        switch (plattform)
        {
            case Plattform.Windows:
                if (Gesetzt(umgebung("WINDIR")) is { } windir)
                {
                    ordner.Add(Windows(windir, "Fonts")); // für alle Benutzer
                }

                if (Gesetzt(umgebung("LOCALAPPDATA")) is { } lokal)
                {
                    ordner.Add(Windows(lokal, @"Microsoft\Windows\Fonts")); // je Benutzer
                }

                break;
            case Plattform.Linux:
                // Ohne $XDG_DATA_HOME gilt ~/.local/share (XDG Base Directory); relative Werte sind ungültig.
                if (Absolut(umgebung("XDG_DATA_HOME")) is { } datenheim)
                {
                    ordner.Add(Unix(datenheim, "fonts"));
                }
                else if (hatHeim)
                {
                    ordner.Add(Unix(Unix(heim, ".local/share"), "fonts"));
                }

                var dirs = Gesetzt(umgebung("XDG_DATA_DIRS")) ?? "/usr/local/share:/usr/share";
                foreach (var stamm in dirs.Split(':', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Nur absolute Pfade; ein relativer hinge vom Arbeitsordner ab.
                    if (Absolut(stamm) is { } bezogen)
                    {
                        ordner.Add(Unix(bezogen, "fonts"));
                    }
                }

                if (hatHeim)
                {
                    ordner.Add(Unix(heim, ".fonts")); // der ältere Benutzerordner
                }

                break;
            case Plattform.MacOS:
                ordner.Add("/System/Library/Fonts");
                ordner.Add("/Library/Fonts");
                if (hatHeim)
                {
                    ordner.Add(Unix(heim, "Library/Fonts"));
                }

                break;
            case Plattform.IOS:
                ordner.Add("/System/Library/Fonts");
                break;
            case Plattform.Android:
                ordner.Add("/system/fonts");
                break;
        }

        var gesehen = new HashSet<string>(plattform == Plattform.Windows ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);
        ordner.RemoveAll(ordner => !gesehen.Add(ordner));
        return ordner;
    }

    private static string? Gesetzt(string? wert) => string.IsNullOrWhiteSpace(wert) ? null : wert;

    private static string? Absolut(string? wert)
    {
        var gesetzt = Gesetzt(wert);
        return gesetzt is null || gesetzt[0] != '/' ? null : gesetzt;
    }

    private static string Unix(string stamm, string rest) => stamm.TrimEnd('/') + "/" + rest;

    private static string Windows(string stamm, string rest) => stamm.TrimEnd('\\') + "\\" + rest;
}
