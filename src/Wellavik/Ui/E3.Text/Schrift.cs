using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using System.Text;
using Wellavik.UI.Media;
using Wellavik.UI.Text.Fonts;

namespace Wellavik.UI.Text;

/// <summary>
/// Eine eingelesene Schrift: der <see cref="IGlyphTypeface"/> des Textbaus.
///
/// <para>
/// Aus einer reinen <see cref="TrueTypeFont"/> entstehen die Kennzahlen hier: die Familie,
/// das Gewicht, die Breite, ob kursiv. Das läuft einmal beim Laden durch und wird mitgehalten.
/// </para>
///
/// <para>
/// Das Ergebnis einer Formung liegt in einem Zwischenspeicher: die Messung und das
/// Zeichnen greifen auf dieselben Formungen zu.
/// </para>
///
/// <para>
/// Eine <c>.ttc</c> birgt mehrere Schriften in einer Datei; <see cref="Laden"/> holt
/// die gewünschte heraus.
/// </para>
/// </summary>
public sealed class Schrift : IGlyphTypeface
{
    /// <summary>
    /// Größte Zahl von Schriften, die wir einer <c>.ttc</c> zutrauen.
    /// </summary>
    public const int MaxSammlung = 0x100;

    /// <summary>
    /// Größte Zahl von Bytes, die wir für eine Schrift aus einer Sammlung hinnehmen.
    /// </summary>
    public const int MaxSchriftBytes = 0x800_0000;

    /// <summary>
    /// 'ttcf'
    ///
    /// (Die vier Zeichen am Anfang einer Schriftsammlung.)
    /// </summary>
    private const uint SammlungsKennung = 0x74746366;

    private readonly GlyphBoundsReader _leser;
    private readonly Formungsspeicher _formungen = new();
    private int _formungsAnzahl;
    private PathGeometry[]? _umrisse;
    private readonly Lock _sperre = new();

    private Schrift(TrueTypeFont font)
    {
        Font = font;
        // Den Leser nur einmal bauen.
        _leser = GlyphBoundsReader.Create(font);

        var em = (double)font.UnitsPerEm;
        Familie = font.FamilyName ?? string.Empty;
        Schnitt = font.SubfamilyName ?? string.Empty;
        Ascent = font.Ascent / em;
        Descent = font.Descent / em;

        // hhea.lineGap gehört seit der ersten OpenType-Fassung, liegt also in jeder
        // Schrift an derselben Stelle.
        var hhea = Tabelle(font, "hhea");
        LineGap = hhea.Length >= 10 ? Math.Max(0, (int)BinaryPrimitives.ReadInt16BigEndian(hhea[8..])) / (double)em : 0;

        // OS/2 gibt Gewichts- und Breitenklasse zuverlässiger an als das Benennen
        var os2 = Tabelle(font, "OS/2");
        var gewichtsklasse = os2.Length >= 6 ? BinaryPrimitives.ReadUInt16BigEndian(os2[4..]) : 400;
        // Werte von 1 bis 9 sind die kurze Skala, sonst gilt der Wert bis 1000 selbst.
        Gewicht = gewichtsklasse is >= 1 and <= 9 ? gewichtsklasse * 100
                : gewichtsklasse is >= 1 and <= 1000 ? gewichtsklasse
                : 400;
        var breitenklasse = os2.Length >= 8 ? BinaryPrimitives.ReadUInt16BigEndian(os2[6..]) : 5;
        Breite = breitenklasse is >= 1 and <= 9 ? breitenklasse : 5;

        // fsSelection Bit 0 (kursiv) oder Bit 9 (schräg) bzw. head.macStyle Bit 1.
        var head = Tabelle(font, "head");
        Kursiv = os2.Length >= 64
            ? (BinaryPrimitives.ReadUInt16BigEndian(os2[62..]) & 0b10_0000_0001) != 0
            : head.Length >= 46 && (BinaryPrimitives.ReadUInt16BigEndian(head[44..]) & 0b10) != 0;
    }

    /// <summary>
    /// Die reine Schrift, und der Weg zur Formung.
    /// </summary>
    internal TrueTypeFont Font { get; }

    // ===== Kennzahlen =======================================================

    /// <summary>
    /// Der Name der Familie, so wie die Schrift ihn selbst ansagt.
    /// </summary>
    public string Familie { get; }

    /// <summary>
    /// Der Name des Schnitts innerhalb der Familie.
    /// </summary>
    public string Schnitt { get; }

    /// <summary>
    /// Das Gewicht auf der Skala von <c>100</c> bis <c>900</c> (<c>400</c> ist normal).
    /// </summary>
    public int Gewicht { get; }

    /// <summary>
    /// Die Breitenklasse, <c>1</c> (sehr schmal) bis <c>9</c> (sehr breit), <c>5</c> ist normal.
    /// </summary>
    public int Breite { get; }

    /// <summary>
    /// Ob eine kursive oder eine schräg gestellte Schrift ist
    /// </summary>
    public bool Kursiv { get; }

    /// <inheritdoc/>
    public int UnitsPerEm => Font.UnitsPerEm;

    /// <inheritdoc/>
    public double Ascent { get; }

    /// <inheritdoc/>
    public double Descent { get; }

    /// <inheritdoc/>
    public double LineGap { get; }

    /// <summary>
    /// Der Zeilenabstand, wie die Schrift ihn angibt:
    /// <c>Ascent - Descent + LineGap</c>, als Anteil der Schriftgröße.
    /// </summary>
    public double ZeilenHoehe => Ascent - Descent + LineGap;

    /// <inheritdoc/>
    public int GlyphAnzahl => Font.GlyphCount;

    /// <inheritdoc/>
    public int GlyphFuer(int codepoint) => Font.GidForCodepoint(codepoint);

    /// <inheritdoc/>
    public bool HatZeichen(int codepoint) => Font.GidForCodepoint(codepoint) != 0;

    /// <inheritdoc/>
    public int Vorschub(int glyphId) => Font.AdvanceWidth(glyphId);

    /// <inheritdoc/>
    public PathGeometry Umriss(int glyphId)
    {
        if ((uint)glyphId >= (uint)GlyphAnzahl)
            return KeinUmriss;

        // Jeder Umriss wird einmal gelesen und dann mitgehalten.
        using (_sperre.EnterScope())
        {
            _umrisse ??= new PathGeometry[GlyphAnzahl];
            return _umrisse[glyphId] ??= LeseUmriss(glyphId);
        }
    }

    /// <summary>
    /// Liest eine Schrift aus dem Speicher.
    /// </summary>
    /// <param name="daten">Die Datei, entweder eine einzelne Schrift oder eine Sammlung.</param>
    /// <param name="index">Welche Schrift der Sammlung gemeint ist, bei einer einzelnen Schrift ist es nur 0.</param>

    public static Schrift Laden(ReadOnlyMemory<byte> daten, int index = 0)
    {
        if (IstSammlung(daten.Span))
            return new Schrift(TrueTypeFont.Parse(AusSammlung(daten.Span, index)));

        // Eine einzelne Schrift hat nur die Nummer 0.
        if (index != 0)
            throw new InvalidDataException($"Die Datei ist keine Sammlung; Schrift Nummer {index} gibt es nicht.");

        return new Schrift(TrueTypeFont.Parse(daten));
    }

    /// <summary>
    /// Zählt die Schriften in einer Datei.
    /// </summary>
    /// <param name="daten">
    /// Datei mit einer einzelnen Schrift oder einer Sammlung.
    /// </param>
    /// <returns>
    /// Die Zahl der Schriften in der Sammlung, <c>1</c> bei einer einzelnen Schrift.
    /// </returns>
    /// <exception cref="InvalidDataException">
    /// Der Kopf der Sammlung ist abgeschnitten oder nennt eine ungültige Zahl.
    /// </exception>
    public static int AnzahlInSammlung(ReadOnlySpan<byte> daten)
    {
        if (!IstSammlung(daten))
            return 1;

        // 4 Kennung + 4 Version + 4 Zahl der Schriften
        if (daten.Length < 12)
            throw new InvalidDataException("Der Kopf der Schriftsammlung ist abgeschnitten.");

        var zahl = BinaryPrimitives.ReadUInt32BigEndian(daten[8..]);

        if (zahl is 0 or > MaxSammlung || 12 + 4 * zahl > daten.Length)
            throw new InvalidDataException("Die Schriftsammlung nennt eine ungültige Zahl von Schriften.");

        return (int)zahl;
    }

    // ===== Formung ==========================================================

    /// <summary>
    /// Wie viele Fassungen <see cref="Forme"/> wirklich berechnet hat 
    /// (weil keine zwischengespeicherte passte).
    /// </summary>
    internal int FormungsAnzahl => Volatile.Read(ref _formungsAnzahl);


    /// <summary>
    /// Formt eine Zeichenfolge zu Glyphen in Sichtreihenfolge
    /// </summary>
    internal ShapedGlyph[] Forme(IReadOnlyList<int> codepoints, int grundrichtung)
    {
        if (codepoints is int[] a)
            return Forme(new ReadOnlySpan<int>(a), grundrichtung);

        var folge = new int[codepoints.Count];

        for (var i = 0; i < folge.Length; i++)
            folge[i] = codepoints[i];

        return Forme(new ReadOnlySpan<int>(folge), grundrichtung);
    }


    /// <summary>
    /// Formt eine Zeichenfolge zu Glyphen in Sichtreihenfolge
    /// </summary>
    internal ShapedGlyph[] Forme(ReadOnlySpan<int> codepoints, int grundrichtung)
    {
        if (_formungen.Versuche(codepoints, grundrichtung, out var vermerkt))
            return vermerkt;

        var gefunden = FormeNeu(codepoints.ToArray(), grundrichtung);

        _formungen.Merke(codepoints, grundrichtung, gefunden);

        return gefunden;
    }

    // Formt ohne Zwischenspeicher. Scheitert die Formung an der Schrift,
    // steht jedes Zeichen für sich mit seinem eigenen Vorschub.
    private ShapedGlyph[] FormeNeu(int[] codepoints, int grundrichtung)
    {
        Interlocked.Increment(ref _formungsAnzahl);

        try
        {
            return TextShaper.ShapeVisual(codepoints, Font, grundrichtung, true);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException or InvalidOperationException or OverflowException)
        {
            var glyphen = new ShapedGlyph[codepoints.Length];

            for (var i = 0; i < glyphen.Length; i++)
            {
                var g = Font.GidForCodepoint(codepoints[i]);

                glyphen[i] = new ShapedGlyph(g, Font.AdvanceWidth(g), 0, 0, i);
            }

            return glyphen;
        }
    }
    // Der Umriss eines Glyphen.
    private PathGeometry LeseUmriss(int glyphId)
    {
        var sammler = new UmrissSammler();
        bool gelesen;

        // Der Leser wird nur von einem Aufrufer zugleich benutzt.
        using (_sperre.EnterScope())
        {
            try
            {
                gelesen = _leser.TryGetOutline(glyphId, sammler);
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException or InvalidOperationException or OverflowException)
            {
                gelesen = false;
            }

        }

        


        if (gelesen && sammler.HatInhalt)
            return sammler.Baue();

        return glyphId == 0 ? NotdefKasten() : KeinUmriss;
    }

    /// <summary>
    /// Zeichnet den Ersatzkasten für <c>.notdef</c>.
    /// </summary>
    private PathGeometry NotdefKasten()
    {
        var em = (double)UnitsPerEm;
        var linie = em / 20;
        var breite = Math.Max(Vorschub(0), em / 2);
        var hoehe = em * 0.7;

        return new PathBuilder()
            .MoveTo(linie, 0).LineTo(linie, hoehe).LineTo(breite - linie, hoehe).LineTo(breite - linie, 0).Close()
            .MoveTo(linie + linie, linie).LineTo(breite - linie - linie, linie).LineTo(breite - linie - linie, hoehe - linie).LineTo(linie + linie, hoehe - linie).Close()
            .Build(FillRule.NonZero);
    }

    private static bool IstSammlung(ReadOnlySpan<byte> s) => s.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian(s) == SammlungsKennung;

    private static byte[] AusSammlung(ReadOnlySpan<byte> s, int index)
    {
        var zahl = AnzahlInSammlung(s);

        if ((uint)index >= (uint)zahl)
            throw new InvalidDataException($"Die Sammlung enthält keine Schrift Nummer {index}.");

        // Der Kopf der Sammlung wurde eben geprüft.
        var verzeichnisStelle = BinaryPrimitives.ReadUInt32BigEndian(s[(12 + 4 * index)..]);

        // Der Kopf des Tabellenverzeichnisses ist 12 Bytes lang.
        if (verzeichnisStelle + 12L > s.Length)
            throw new InvalidDataException("Das Tabellenverzeichnis liegt ausserhalb der Datei.");

        var verzeichnis = (int)verzeichnisStelle;

        // sfntVersion der enthaltenen Schrift
        var version = BinaryPrimitives.ReadUInt32BigEndian(s[verzeichnis..]);

        // numTables, die Anzahl der Tabellen
        var tabellenAnzahl = BinaryPrimitives.ReadUInt16BigEndian(s[(verzeichnis + 4)..]);

        // Jeder Tabelleneintrag ist 16 Bytes lang.
        if (verzeichnis + 12L + 16L * tabellenAnzahl > s.Length)
            throw new InvalidDataException("Das Tabellenverzeichnis ist abgeschnitten.");

        // Erst alle Längen prüfen, bevor eine von ihnen auch nur gelesen wird.
        var gesamt = 0L;
        var bereiche = new (int offset, int length)[tabellenAnzahl];

        for (var i = 0; i < tabellenAnzahl; i++)
        {
            var rec = verzeichnis + 12 + 16 * i;
            long abstand = BinaryPrimitives.ReadUInt32BigEndian(s[(rec + 8)..]);
            long laenge = BinaryPrimitives.ReadUInt32BigEndian(s[(rec + 12)..]);

            if (abstand + laenge > s.Length)
                throw new InvalidDataException("Eine Tabelle liegt ausserhalb der Datei.");

            if ((gesamt += laenge) > MaxSchriftBytes)
                throw new InvalidDataException("Die Schrift in der Sammlung ist zu gross.");

            bereiche[i] = ((int)abstand, (int)laenge);
        }

        List<(string Tag, byte[] Daten)> tabellen = new(tabellenAnzahl);

        for (var i = 0; i < tabellenAnzahl; i++)
        {
            var rec = verzeichnis + 12 + 16 * i;
            var (abstand, laenge) = bereiche[i];
            var tag = Encoding.ASCII.GetString(s.Slice(rec, 4));
            tabellen.Add((tag, s.Slice(abstand, laenge).ToArray()));
        }

        return SfntWriter.Write(version, tabellen);
    }

    /// <summary>
    /// Sucht eine Tabelle der Schrift.
    /// </summary>
    /// <param name="font">Die reine Schrift.</param>
    /// <param name="tag">Das Tag der Tabelle.</param>
    /// <returns>Die Bytes der Tabelle, leer wenn sie fehlt oder nicht in der Datei liegt.</returns>
    private static ReadOnlySpan<byte> Tabelle(TrueTypeFont font, string tag)
    {
        if (!font.TryGetTable(tag, out var abstand, out var laenge) || abstand < 0 || laenge <= 0 || (long)abstand + laenge > font.Bytes.Length)
            return default;

        return font.Bytes.Span.Slice(abstand, laenge);
    }

    private static readonly PathGeometry KeinUmriss = new PathBuilder().Build(FillRule.NonZero);
}
