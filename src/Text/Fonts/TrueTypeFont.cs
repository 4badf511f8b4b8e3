using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Ein TrueType-/OpenType-Font aus rohen Bytes.
///
/// Die Werte hier sind das, was man fuer Text braucht: vertikale Masse, die glyphenweise
/// Breitenabfrage (<c>hmtx</c>), die Zeichenzuordnung (<c>cmap</c>), Kerning, Ligaturen und
/// die Lage der Glyphen-Umrisse.
///
/// Absichtlich kein Glyph-Rasterizer.
/// </summary>
public sealed class TrueTypeFont
{
    public System.ReadOnlyMemory<byte> Bytes { get; }

    public int UnitsPerEm { get; }
    public int GlyphCount { get; }
    /// <summary>Zahl der Eintraege in <c>hmtx</c>; weitere Glyphen teilen sich die letzte Breite.</summary>
    public int NumberOfHMetrics { get; }
    public int Ascent { get; }
    /// <summary>Unterlaengen als negativer Wert.</summary>
    public int Descent { get; }

    /// <summary>x-Hoehe aus OS/2 (<c>sxHeight</c>); 0, wenn der Font keine OS/2 liefert.</summary>
    public int XHeight => Os2SignedMetric(86);

    /// <summary>Versalhoehe aus OS/2 (<c>sCapHeight</c>); 0, wenn der Font keine OS/2 liefert.</summary>
    public int CapHeight => Os2SignedMetric(88);

    /// <summary>Ein vorzeichenbehafteter 16-Bit-Wert aus der OS/2-Tabelle.</summary>
    private int Os2SignedMetric(int fieldOffset)
    {
        if (!TryGetTable("OS/2", out int os2, out int os2Length) || os2 < 0) return 0;
        ReadOnlySpan<byte> span = Bytes.Span;
        if (os2 + 2 > span.Length || BinaryPrimitives.ReadUInt16BigEndian(span.Slice(os2)) < 2) return 0;
        int at = os2 + fieldOffset;
        if (at < 0 || at + 2 > span.Length || fieldOffset + 2 > os2Length) return 0;
        return BinaryPrimitives.ReadInt16BigEndian(span.Slice(at));
    }
    public int IndexToLocFormat { get; }

    /// <summary>Der Font ist CFF-betrieben (<c>CFF </c> und kein <c>glyf</c>): seine Umrisse sind
    /// Type-2-Charstrings, nicht per <c>loca</c> positionierte TrueType-Glyphen.</summary>
    public bool HasCffOutlines
        => TryGetTable("CFF ", out _, out _) && !TryGetTable("glyf", out _, out _);

    /// <summary>Der Font traegt eine <c>CFF2</c>-Tabelle (die Variable-Font-Geometrie).</summary>
    public bool HasCff2Outlines => TryGetTable("CFF2", out _, out _);

    /// <summary>Die CFF-Tabelle ist CID-keyed (<c>ROS</c>-Operator im Top-DICT) und nicht 8-Bit-
    /// enkodiert. Nur der CID-Subsetter arbeitet darauf.</summary>
    public bool IsCidKeyedCff
    {
        get
        {
            if (!TryGetTable("CFF ", out int table, out int length) || table < 0) return false;
            ReadOnlySpan<byte> span = Bytes.Span;
            int end = Math.Min(table + length, span.Length);
            if (table + 4 > end) return false;
            byte hdrSize = span[table + 2];
            int p = table + hdrSize;
            if (!SkipCffIndex(span, ref p, end)) return false;             // Name-INDEX
            if (!FirstCffIndexObject(span, p, end, out int topStart, out int topStop)) return false;
            return TopDictHasRos(span, topStart, topStop);
        }
    }

    /// <summary>GID→CID-Abbildung eines CID-keyed CFF-Fonts, Zaehlung nach dem dortigen
    /// <c>nGlyphs</c> – gebildet aus dem <c>charset</c> (<c>null</c> bei Format 2, wo der
    /// SID das CID ist). Auf einer TrueType-Tabelle immer <c>null</c>.</summary>
    public IReadOnlyList<int>? CidKeyedGidToCid()
        => CffSubsetter.TryReadGidToCid(this);

    /// <summary>Registry/Ordering/Supplement eines CID-keyed CFF-Fonts – die Grundlage eines
    /// Composite-Font-Typen-0-Dictionarys. Auf einer TrueType-Tabelle immer <c>null</c>.</summary>
    public (string Registry, string Ordering, int Supplement)? CidSystemInfo()
        => CffSubsetter.TryReadCidSystemInfo(this);

    private static int ReadOffset(ReadOnlySpan<byte> span, int at, int offSize, int end)
    {
        if (at < 0 || offSize < 1 || offSize > 4 || at + offSize > end) return -1;
        int v = 0;
        for (int i = 0; i < offSize; i++) v = (v << 8) | span[at + i];
        return v;
    }

    private static bool SkipCffIndex(ReadOnlySpan<byte> span, ref int p, int end)
    {
        if (p < 0 || p + 2 > end) return false;
        int count = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p));
        p += 2;
        if (count == 0) return true;
        if (p + 1 > end) return false;
        int offSize = span[p];
        p += 1;
        int offsBase = p;
        int dataBase = offsBase + (count + 1) * offSize - 1;
        int last = ReadOffset(span, offsBase + count * offSize, offSize, end);
        if (last < 0) return false;
        p = dataBase + last;
        return p >= 0 && p <= end;
    }

    private static bool FirstCffIndexObject(ReadOnlySpan<byte> span, int p, int end,
        out int start, out int stop)
    {
        start = stop = 0;
        if (p < 0 || p + 2 > end) return false;
        int count = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p));
        p += 2;
        if (count == 0 || p + 1 > end) return false;
        int offSize = span[p];
        p += 1;
        int offsBase = p;
        int dataBase = offsBase + (count + 1) * offSize - 1;
        int off0 = ReadOffset(span, offsBase, offSize, end);
        int off1 = ReadOffset(span, offsBase + offSize, offSize, end);
        if (off0 < 0 || off1 < 0 || off1 < off0) return false;
        start = dataBase + off0;
        stop = dataBase + off1;
        return start >= 0 && stop <= end && start <= stop;
    }

    /// <summary>Prueft ein CFF-Top-DICT-Objekt auf den <c>ROS</c>-Operator (12 30).</summary>
    private static bool TopDictHasRos(ReadOnlySpan<byte> span, int start, int end)
    {
        int p = start;
        while (p >= 0 && p < end)
        {
            byte b = span[p];
            if (b == 12)
            {
                if (p + 1 < end && span[p + 1] == 30) return true;  // ROS
                p += 2;
            }
            else if (b <= 21) p += 1;                               // Operatoren
            else if (b == 28) p += 3;
            else if (b == 29) p += 5;
            else if (b == 30)                                       // BCD-Real
            {
                p++;
                while (p < end)
                {
                    byte nib = span[p++];
                    if ((nib & 0x0F) == 0x0F || (nib >> 4) == 0x0F) break;
                }
            }
            else if (b >= 32 && b <= 246) p += 1;
            else if (b >= 247 && b <= 254) p += 2;
            else p += 1;
        }
        return false;
    }

    /// <summary>Laenge des Umrissbereichs eines Glyphen in Bytes; 0 fuer einen leeren Glyphen
    /// (Leerzeichen) oder einen nicht abfragbaren.</summary>
    public int GlyphLength(int glyphId)
        => TryGlyphLocation(glyphId, out _, out int length) ? length : 0;

    /// <summary>Lage eines Glyphen als Datei-Offset und Laenge – aus der <c>loca</c>-Tabelle.
    /// <c>length</c> 0 = leerer Glyph. Nur das <c>glyf</c>-Fontformat hat loca.</summary>
    public bool TryGlyphLocation(int glyphId, out int fileOffset, out int length)
    {
        fileOffset = 0; length = 0;
        if (glyphId < 0 || glyphId >= GlyphCount) return false;
        if (!TryGetTable("glyf", out int glyf, out _)) return false;
        if (!TryGetTable("loca", out int loca, out _)) return false;
        if (glyf < 0 || loca < 0) return false;
        ReadOnlySpan<byte> span = Bytes.Span;
        int LocaAt(ReadOnlySpan<byte> s, int k)
        {
            if (IndexToLocFormat == 0)
            {
                int p = loca + k * 2;
                if (p < 0 || p + 2 > s.Length) return -1;
                return BinaryPrimitives.ReadUInt16BigEndian(s.Slice(p)) * 2;
            }
            int q = loca + k * 4;
            if (q < 0 || q + 4 > s.Length) return -1;
            return (int)BinaryPrimitives.ReadUInt32BigEndian(s.Slice(q));
        }
        int a = LocaAt(span, glyphId), b = LocaAt(span, glyphId + 1);
        if (a < 0 || b < 0 || b < a) return false;
        fileOffset = glyf + a;
        length = b - a;
        if (fileOffset < 0 || length < 0 || fileOffset + length > span.Length) return false;
        return true;
    }

    /// <summary>
    /// Die Glyphen, aus denen ein zusammengesetzter Glyph besteht. Leer fuer einen einfachen
    /// Glyphen, fuer eine CFF-Schrift und bei einem nicht abfragbaren Glyphen - die akzentuierten
    /// Buchstaben (&#232; = e + Gravis) sind aber zusammengesetzt und also ohne diese Liste nicht
    /// einzubetten.
    /// </summary>
    public IReadOnlyList<int> CompositeComponents(int glyphId)
    {
        var list = new List<int>();
        list.AddRange(CompositeParts(glyphId).Select(t => t.GlyphId));
        return list.AsReadOnly();
    }

    /// <summary>Die Bestandteile eines zusammengesetzten Glyphen nebst Anzeige-Offset und
    /// Transformation. Sind die Argumente einer Komponente Punktnummern statt Versatz
    /// (ARGS_ARE_XY_VALUES clear), wird der Offset aus der aufgeloesten Komponente abgeleitet.</summary>
    public IReadOnlyList<GlyphComponent> CompositeParts(int glyphId)
    {
        var parts = new List<GlyphComponent>();
        if (!TryGlyphLocation(glyphId, out int off, out int length) || length < 10) return parts;
        ReadOnlySpan<byte> span = Bytes.Span;
        if (BinaryPrimitives.ReadInt16BigEndian(span.Slice(off)) >= 0) return parts;  // numberOfContours >= 0: einfacher Glyph.
        int p = off + 10;
        int end = off + length;
        int guard = 0;
        bool offDerived = false;
        while (p + 4 <= end && ++guard <= 64)
        {
            ushort flags = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p));
            ushort glyph = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p + 2));
            p += 4;
            int ex = 0, ey = 0;
            bool words = (flags & 0x0001) != 0;
            bool xyValues = (flags & 0x0002) != 0;
            int argSize = words ? 4 : 2;
            if (p + argSize > end) break;
            if (xyValues)
            {
                ex = words ? BinaryPrimitives.ReadInt16BigEndian(span.Slice(p))     : (sbyte)span[p];
                ey = words ? BinaryPrimitives.ReadInt16BigEndian(span.Slice(p + 2)) : (sbyte)span[p + 1];
            }
            else offDerived = true;                          // Punktnummern statt Versatz.
            p += argSize;
            double xx = 1, xy = 0, yx = 0, yy = 1;
            if ((flags & 0x0008) != 0) { if (p + 2 > end) break; yy = xx = F2Dot14(span, p); p += 2; }
            else if ((flags & 0x0040) != 0) { if (p + 4 > end) break; xx = F2Dot14(span, p); yy = F2Dot14(span, p + 2); p += 4; }
            else if ((flags & 0x0080) != 0) { if (p + 8 > end) break; xx = F2Dot14(span, p); xy = F2Dot14(span, p + 2); yx = F2Dot14(span, p + 4); yy = F2Dot14(span, p + 6); p += 8; }
            parts.Add(new GlyphComponent(glyph, ex, ey, xx, xy, yx, yy));
            if ((flags & 0x0020) == 0) break;                // MORE_COMPONENTS aus.
        }
        // Bei Punktnummern die Anzeige-Offsets aus den aufgeloesten Komponenten uebernehmen.
        if (offDerived)
        {
            IReadOnlyList<(int, double, double, double, double, double, double)> comps =
                GlyphBoundsReader.Create(this).ResolveComposite(glyphId);
            if (comps.Count == parts.Count)
                for (int i = 0; i < parts.Count; i++)
                {
                    GlyphComponent cp = parts[i];
                    cp = cp with { Dx = (int)System.Math.Round(comps[i].Item6, System.MidpointRounding.AwayFromZero) };
                    cp = cp with { Dy = (int)System.Math.Round(comps[i].Item7, System.MidpointRounding.AwayFromZero) };
                    parts[i] = cp;
                }
        }
        return parts;
    }
    private static double F2Dot14(ReadOnlySpan<byte> span, int at)
        => BinaryPrimitives.ReadInt16BigEndian(span.Slice(at)) / 16384.0;

    public short LeftSideBearing(int glyphId)
    {
        if (glyphId < 0 || glyphId >= GlyphCount) return 0;
        if (!TryGetTable("hmtx", out int hmtx, out int hmtxLength) || hmtx < 0) return 0;
        int start;
        if (NumberOfHMetrics > 0 && glyphId < NumberOfHMetrics)
        {
            start = hmtx + glyphId * 4 + 2;
        }
        else if (NumberOfHMetrics >= 0 && glyphId >= NumberOfHMetrics)
        {
            start = hmtx + NumberOfHMetrics * 4 + (glyphId - NumberOfHMetrics) * 2;
        }
        else return 0;
        ReadOnlySpan<byte> span = Bytes.Span;
        if (start < hmtx || start + 2 > hmtx + hmtxLength || start + 2 > span.Length) return 0;
        return BinaryPrimitives.ReadInt16BigEndian(span.Slice(start));
    }

    /// <summary>
    /// Kerning-Paare, sofern vorhanden. Die Werte kommen in Schriftraum-Einheiten (em); fuer die
    /// Breite eines Textes in Punkt <see cref="MeasureText"/> nehmen.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<(int, int), int> KerningPairs
        => KerningTable?.ExplicitPairs ?? EmptyKerningPairs;

    private GlyphKerning? _kerning;
    private bool _kerningBuilt;
    /// <summary>Klassisches <c>kern</c> und, falls vorhanden, GPOS-1/2 – beide je Glyphenpaar abfragbar.</summary>
    private GlyphKerning? KerningTable
    {
        get
        {
            if (!_kerningBuilt) { _kerning = GlyphKerning.Build(this); _kerningBuilt = true; }
            return _kerning;
        }
    }

    private GlyphSubstitution? _ligatures;
    private bool _ligaturesBuilt;
    /// <summary>Der Font traegt GSUB-Ligaturen der Standard-Features.</summary>
    public bool HasLigatures => LigatureTable != null;
    internal System.Collections.Generic.IReadOnlyList<GlyphSubstitution.Run> ApplyLigatures(System.Collections.Generic.IReadOnlyList<int> glyphIds)
        => ApplyLigatures(glyphIds, discretionary: false);

    /// <summary>
    /// Setzt Ligaturen. Die Standard-Ligaturen stehen immer an; zusaetzliche Ligaturen
    /// (<c>dlig</c>) nur mit <paramref name="discretionary"/>. Ohne Ligaturen-Tabelle bleibt
    /// jeder Glyph fuer sich.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<GlyphSubstitution.Run> ApplyLigatures(
        System.Collections.Generic.IReadOnlyList<int> glyphIds,
        bool discretionary)
    {
        GlyphSubstitution? t = discretionary ? DiscretionaryLigatureTable : LigatureTable;
        return t == null ? Passthrough(glyphIds) : t.Apply(glyphIds);
    }

    /// <summary>
    /// Der Font traegt Ligaturen aus <c>liga</c> und <c>dlig</c>.
    /// </summary>
    public bool HasDiscretionaryLigatures => DiscretionaryLigatureTable != null;
    private static System.Collections.Generic.IReadOnlyList<GlyphSubstitution.Run> Passthrough(
        System.Collections.Generic.IReadOnlyList<int> glyphIds)
    {
        var runs = new GlyphSubstitution.Run[glyphIds.Count];
        for (int i = 0; i < glyphIds.Count; i++)
            runs[i] = new GlyphSubstitution.Run(glyphIds[i], FirstIndex: i, Length: 1);
        return runs;
    }

    private GlyphSubstitution? LigatureTable
    {
        get
        {
            if (!_ligaturesBuilt)
            {
                _ligatures = GlyphSubstitution.Build(this, System.Array.Empty<string>());
                _ligaturesBuilt = true;
            }
            return _ligatures;
        }
    }

    private GlyphSubstitution? _discretionaryLigatures;
    private bool _discretionaryBuilt;
    /// <summary><c>liga</c> + <c>dlig</c> in einer Tabelle.</summary>
    private GlyphSubstitution? DiscretionaryLigatureTable
    {
        get
        {
            if (!_discretionaryBuilt)
            {
                _discretionaryLigatures = GlyphSubstitution.Build(this, new[] { "liga", "dlig" });
                _discretionaryBuilt = true;
            }
            return _discretionaryLigatures;
        }
    }

    // ---- allgemeines GSUB ------------------------------------------------------------------

    private GsubEngine? _gsubEngine;
    private bool _gsubEngineBuilt;
    private GsubEngine? GsubEngineOrNull
    {
        get
        {
            if (!_gsubEngineBuilt) { _gsubEngine = GsubEngine.Build(this); _gsubEngineBuilt = true; }
            return _gsubEngine;
        }
    }

    internal bool HasGsub => GsubEngineOrNull != null;
    internal System.Collections.Generic.IReadOnlyList<int> ApplyGsubFeatures(
        System.Collections.Generic.IReadOnlyList<int> glyphIds, System.Collections.Generic.IReadOnlyList<string> featureTags)
    {
        GsubEngine? engine = GsubEngineOrNull;
        if (engine == null || featureTags.Count == 0) return glyphIds;
        return engine.Apply(glyphIds, featureTags.ToArray());
    }

    internal bool TryGetTable(string tag, out int offset, out int length)
    {
        if (_tables.TryGetValue(tag, out var e)) { offset = e.offset; length = e.length; return true; }
        offset = length = 0; return false;
    }

    internal IReadOnlyCollection<string> TableTags => _tables.Keys;

    /// <summary>PostScript-Name (name-ID 6); <c>null</c>, wenn der Font keinen traegt.</summary>
    public string? PostScriptName => ReadNameRecord(6);

    /// <summary>Familienname: typografisch (name-ID 16), sonst name-ID 1.</summary>
    public string? FamilyName => ReadNameRecord(16) ?? ReadNameRecord(1);

    /// <summary>Schnittname: typografisch (name-ID 17), sonst name-ID 2.</summary>
    public string? SubfamilyName => ReadNameRecord(17) ?? ReadNameRecord(2);

    /// <summary>Ein Eintrag der <c>name</c>-Tabelle. Windows geht vor Unicode vor Macintosh, darin
    /// jeweils Englisch (USA) bzw. Roman; <c>null</c>, wenn kein lesbarer Eintrag vorliegt.</summary>
    public string? ReadNameRecord(int nameId)
    {
        if (!_tables.TryGetValue("name", out var table) || table.offset < 0) return null;
        try
        {
            ReadOnlySpan<byte> span = Bytes.Span;
            int name = table.offset;
            ushort count = U16(span, name + 2);
            int storage = name + U16(span, name + 4);
            string? best = null;
            int bestRank = int.MaxValue;
            for (int i = 0; i < count; i++)
            {
                int rec = name + 6 + i * 12;
                if (U16(span, rec + 6) != nameId) continue;
                ushort platform = U16(span, rec);
                ushort language = U16(span, rec + 4);
                int platformRank = platform switch
                {
                    3 => 0,
                    0 => 1,
                    1 => 2,
                    _ => int.MaxValue
                };
                if (platformRank == int.MaxValue) continue;
                bool preferred = (platform == 3 && language == 1033) || (platform == 1 && language == 0) || platform == 0;
                int rank = platformRank * 2 + (preferred ? 0 : 1);
                if (rank >= bestRank) continue;
                ushort textLength = U16(span, rec + 8);
                int textStart = storage + U16(span, rec + 10);
                if (textLength == 0 || textStart < 0 || textStart + textLength > span.Length) continue;
                ReadOnlySpan<byte> raw = span.Slice(textStart, textLength);
                string text = platform == 1 ? Encoding.Latin1.GetString(raw) : Encoding.BigEndianUnicode.GetString(raw);
                text = text.Trim().Trim('\0');
                if (text.Length > 0)
                {
                    best = text;
                    bestRank = rank;
                }
            }
            return best;
        }
        catch (System.IO.InvalidDataException)
        {
            return null;
        }
    }

    private readonly Dictionary<string, (int offset, int length)> _tables;

    private TrueTypeFont(ReadOnlyMemory<byte> data, Dictionary<string, (int offset, int length)> tables,
        int unitsPerEm, int glyphCount, int numberOfHMetrics,
        int ascent, int descent, int indexToLocFormat, (int xMin, int yMin, int xMax, int yMax) bbox,
        Dictionary<int, int> cmap)
    {
        Bytes = data;
        _tables = tables;
        UnitsPerEm = unitsPerEm;
        GlyphCount = glyphCount;
        NumberOfHMetrics = numberOfHMetrics;
        Ascent = ascent;
        Descent = descent;
        IndexToLocFormat = indexToLocFormat;
        FontBBox = bbox;
        _cmap = cmap;
    }

    public (int XMin, int YMin, int XMax, int YMax) FontBBox { get; }

    // ---- Lesehilfen (fail-closed: Uebertreten des Puffers wirft, statt zu erraten) ----
    private static ushort U16(ReadOnlySpan<byte> span, int at)
    {
        if (at < 0 || at + 2 > span.Length) throw new System.IO.InvalidDataException("sfnt: Lesezugriff jenseits der Datei.");
        return BinaryPrimitives.ReadUInt16BigEndian(span.Slice(at));
    }
    private static short S16(ReadOnlySpan<byte> span, int at)
    {
        if (at < 0 || at + 2 > span.Length) throw new System.IO.InvalidDataException("sfnt: Lesezugriff jenseits der Datei.");
        return BinaryPrimitives.ReadInt16BigEndian(span.Slice(at));
    }
    private static uint U32(ReadOnlySpan<byte> span, int at)
    {
        if (at < 0 || at + 4 > span.Length) throw new System.IO.InvalidDataException("sfnt: Lesezugriff jenseits der Datei.");
        return BinaryPrimitives.ReadUInt32BigEndian(span.Slice(at));
    }

    /// <summary>
    /// Liest eine TrueType-/OpenType-Datei. WOFF1 und WOFF2 werden zuerst nach sfnt entpackt.
    /// Prueft den Header und die Pflichttabellen (<c>head</c>, <c>hhea</c>, <c>maxp</c>).
    /// </summary>
    public static TrueTypeFont Parse(System.ReadOnlyMemory<byte> data)
    {
        // WOFF vor allem anderen abfangen: es braucht sein eigenes Lesen.
        if (WoffFont.IsWoff(data.Span)) data = WoffFont.Unpack(data.Span);
        else if (Woff2Font.IsWoff2(data.Span)) data = Woff2Font.Unpack(data.Span);
        ReadOnlySpan<byte> span = data.Span;
        if (span.Length < 12) throw new System.IO.InvalidDataException("Zu kurz fuer eine sfnt-Datei.");

        ushort numTables = U16(span, 4);
        var tables = new Dictionary<string, (int, int)>(System.StringComparer.Ordinal);
        int pos = 12;
        for (int i = 0; i < numTables; i++)
        {
            if (pos + 16 > span.Length) throw new System.IO.InvalidDataException("Tabellenverzeichnis abgeschnitten.");
            string tag = System.Text.Encoding.ASCII.GetString(span.Slice(pos, 4));
            int offset = (int)U32(span, pos + 8);
            int length = (int)U32(span, pos + 12);
            // Ein negativer Versatz ist in sfnt nie gueltig; die CFF-Leser rechnen Grenzen direkt
            // ab der Tabelle und wuerden sonst aus dem Puffer lesen.
            if (offset < 0 || length < 0) throw new System.IO.InvalidDataException($"Tabelle '{tag}' hat einen ungueltigen Offset/Laenge.");
            tables[tag] = (offset, length);
            pos += 16;
        }

        static int Req(Dictionary<string, (int offset, int length)> t, string tag)
        {
            if (!t.TryGetValue(tag, out var e) || e.offset < 0) throw new System.IO.InvalidDataException($"Pflichttabelle '{tag}' fehlt.");
            return e.offset;
        }

        int head = Req(tables, "head");
        int hhea = Req(tables, "hhea");
        int maxp = Req(tables, "maxp");

        ushort unitsPerEm = U16(span, head + 18);
        short xMin     = S16(span, head + 36);
        short yMin     = S16(span, head + 38);
        short xMax     = S16(span, head + 40);
        short yMax     = S16(span, head + 42);
        short indexToLocFormat = S16(span, head + 50);   // head.indexToLocFormat bei Offset 50
        short ascent   = S16(span, hhea + 4);
        short descent  = S16(span, hhea + 6);
        ushort numberOfHMetrics = U16(span, hhea + 34);
        ushort numGlyphs        = U16(span, maxp + 4);
        if (unitsPerEm == 0) throw new System.IO.InvalidDataException("sfnt: unitsPerEm ist 0.");

        int cmapOffset = tables.TryGetValue("cmap", out var c) ? c.Item1 : -1;
        var cmap = BuildCmap(span, cmapOffset);

        return new TrueTypeFont(data, tables,
            unitsPerEm, numGlyphs, numberOfHMetrics,
            ascent, descent, indexToLocFormat, (xMin, yMin, xMax, yMax),
            cmap);
    }

    private static readonly Dictionary<(int,int), int> EmptyKerningPairs = new();

    /// <summary>Breite eines Glyphen in Schriftraum-Einheiten (em). Glyphen aus der langen
    /// <c>hmtx</c>-Tabelle teilen sich die Breite des letzten vollen Satzes.</summary>
    public int AdvanceWidth(int glyphId)
    {
        if (glyphId < 0 || glyphId >= GlyphCount) return 0;
        if (!TryGetTable("hmtx", out int hmtx, out _)) return 0;
        int idx = glyphId < NumberOfHMetrics ? glyphId : NumberOfHMetrics - 1;
        int entry = hmtx + idx * 4;
        ReadOnlySpan<byte> span = Bytes.Span;
        if (entry < 0 || entry + 2 > span.Length) return 0;
        return BinaryPrimitives.ReadUInt16BigEndian(span.Slice(entry));
    }

    /// <summary>Der Font hat vertikale Masse (<c>vhea</c> und <c>vmtx</c>).</summary>
    public bool HasVerticalMetrics
        => TryGetTable("vhea", out _, out _) && TryGetTable("vmtx", out _, out _);

    /// <summary>Vertikaler Vorschub eines Glyphen in Schriftraum-Einheiten (em) - das Gegenstueck
    /// zu <see cref="AdvanceWidth"/>, aus der <c>vmtx</c>-Tabelle. 0, wenn der Font keine vertikalen
    /// Masse hat (<c>vhea</c>/<c>vmtx</c> fehlt) oder der Glyph nicht abfragbar ist; gerechnet wird
    /// im Schriftraum, die Umrechnung in Groesse und Renderdichte macht der Aufrufer.</summary>
    public int VerticalAdvance(int glyphId)
    {
        if (glyphId < 0 || glyphId >= GlyphCount) return 0;
        if (!TryGetTable("vhea", out int vhea, out _) || !TryGetTable("vmtx", out int vmtx, out _)) return 0;
        ReadOnlySpan<byte> span = Bytes.Span;
        // vhea laeuft wie hhea: ... caretSlopeRun, caretOffset, 4 Reserve-Felder, metricDataFormat,
        // numOfLongVerMetrics - bei 34.
        if (vhea < 0 || vhea + 36 > span.Length) return 0;
        ushort numLongVerMetrics = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(vhea + 34));
        if (numLongVerMetrics <= 0) return 0;
        int idx = glyphId < numLongVerMetrics ? glyphId : numLongVerMetrics - 1;
        int entry = vmtx + idx * 4;
        if (entry < 0 || entry + 2 > span.Length) return 0;
        return BinaryPrimitives.ReadUInt16BigEndian(span.Slice(entry));
    }

    /// <summary>Kerning-Korrektur zwischen zwei Glyphen in Schriftraum-Einheiten (em).</summary>
    public int Kerning(int leftGlyph, int rightGlyph)
        => KerningTable?.Between(leftGlyph, rightGlyph) ?? 0;

    public bool HasKerning => KerningTable != null;

    /// <summary>
    /// Die Glyph-IDs eines Textes, eine je Codepoint.
    /// Berücksichtigt Surrogatpaare (UTF-16: High+Low → ein Codepoint).
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<int> GlyphIdsForText(string text)
    {
        var glyphs = new List<int>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            int cp = text[i];
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                cp = char.ConvertToUtf32(text[i], text[i + 1]);
                i++;
            }
            glyphs.Add(GidForCodepoint(cp));
        }
        return glyphs;
    }

    /// <summary>Breite eines Textes in Punkt bei der gegebenen Schriftgroesse - Zeichenbreiten und,
    /// falls die Schrift welches traegt, auch Kerning.</summary>
    public double MeasureText(string text, double fontSize)
    {
        int total = 0;
        int previous = -1;
        foreach (int glyph in GlyphIdsForText(text))
        {
            if (previous >= 0) total += Kerning(previous, glyph);
            total += AdvanceWidth(glyph);
            previous = glyph;
        }
        return (double)total / UnitsPerEm * fontSize;
    }

    /// <summary>Codepoint -> Glyph-ID. 0 = kein Glyph.</summary>
    public int GidForCodepoint(int codepoint)
        => _cmap.TryGetValue(codepoint, out int gid) ? gid : 0;

    private readonly Dictionary<int, int> _cmap;

    public IReadOnlyDictionary<int, int> CmapEntries => _cmap;

    /// <summary>Parst die cmap-Tabelle (Formate 0, 2, 4, 6 und 12). Bevorzugt Windows-UCS-4, dann
    /// Windows-BMP, dann Unicode. Leer, wenn keine brauchbare Untertabelle vorliegt.</summary>
    private static Dictionary<int, int> BuildCmap(ReadOnlySpan<byte> span, int cmapOffset)
    {
        var m = new Dictionary<int, int>();
        if (cmapOffset <= 0 || cmapOffset + 4 > span.Length) return m;
        ushort numSubtables = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(cmapOffset + 2));
        int bestOffset = -1;
        int bestRank = -1;
        for (int i = 0; i < numSubtables; i++)
        {
            int rec = cmapOffset + 4 + i * 8;
            if (rec + 8 > span.Length) break;
            ushort platform = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(rec));
            ushort encoding = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(rec + 2));
            int sub = cmapOffset + (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(rec + 4));
            int rank = platform switch
            {
                3 when encoding == 10 => 3,
                3 when encoding == 1 => 2,
                0 => 1,
                _ => 0
            };
            if (rank > bestRank && sub > 0 && sub < span.Length)
            {
                bestRank = rank;
                bestOffset = sub;
            }
        }
        if (bestOffset < 0) return m;

        ushort format = U16(span, bestOffset);
        if (format == 4) ParseFormat4(span, bestOffset, m);
        else if (format == 12) ParseFormat12(span, bestOffset, m);
        else if (format == 0) ParseFormat0(span, bestOffset, m);
        else if (format == 6) ParseFormat6(span, bestOffset, m);
        else if (format == 2) ParseFormat2(span, bestOffset, m);
        return m;
    }

    private const int MaxCmapEntries = 262144;

    private static void ParseFormat4(ReadOnlySpan<byte> span, int at, Dictionary<int, int> map)
    {
        ushort segCountX2 = U16(span, at + 6);
        int segCount = segCountX2 / 2;
        int endCodes = at + 14;
        int startCodes = endCodes + segCountX2 + 2;
        int idDeltas = startCodes + segCountX2;
        int idRangeOffsets = idDeltas + segCountX2;
        int produced = 0;
        for (int i = 0; i < segCount; i++)
        {
            ushort end = U16(span, endCodes + i * 2);
            ushort start = U16(span, startCodes + i * 2);
            short delta = S16(span, idDeltas + i * 2);
            ushort range = U16(span, idRangeOffsets + i * 2);
            for (int code = start; code <= end && code != 0xFFFF; code++)
            {
                if (++produced > MaxCmapEntries) return;
                int gid;
                if (range == 0) gid = (code + delta) & 0xFFFF;
                else
                {
                    int glyphIndexAt = idRangeOffsets + i * 2 + range + (code - start) * 2;
                    if (glyphIndexAt + 2 > span.Length) continue;
                    ushort g = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(glyphIndexAt));
                    gid = g == 0 ? 0 : (g + delta) & 0xFFFF;
                }
                if (gid != 0) map[code] = gid;
            }
        }
    }

    // Format 2 (High-Byte-Zuordnung). Die subHeaderKeys teilen die 256 hohen Bytes auf Subheader auf.
    // Subheader 0 steht fuer Einbyte-Codes (Code = hohes Byte); sonst ergibt sich der Zweibyte-Code
    // aus hohem Byte * 256 + firstCode + Index.
    private static void ParseFormat2(ReadOnlySpan<byte> span, int at, Dictionary<int, int> map)
    {
        int subHeaderKeysAt = at + 6;
        int subHeadersAt = subHeaderKeysAt + 256 * 2;
        int produced = 0;
        for (int hi = 0; hi < 256; hi++)
        {
            int key = U16(span, subHeaderKeysAt + hi * 2) / 8;          // Byte-Offset -> Eintrag-Nummer
            int sh = subHeadersAt + key * 8;                            // Subheader ist 8 Byte breit
            ushort firstCode  = U16(span, sh + 0);
            ushort entryCount = U16(span, sh + 2);
            short  delta      = S16(span, sh + 4);
            ushort rangeOff   = U16(span, sh + 6);
            int glyphIndexArray = sh + 6 + rangeOff;
            if (key == 0)                                               // Einbyte-Code: Code-Punkt = hohes Byte
            {
                if (hi >= firstCode && hi < firstCode + entryCount)
                {
                    if (++produced > MaxCmapEntries) return;
                    ushort gid = U16(span, glyphIndexArray + (hi - firstCode) * 2);
                    if (gid != 0) map[hi] = (gid + delta) & 0xFFFF;
                }
            }
            else                                                        // Zwei-Byte-Zuordnung
            {
                for (int lo = 0; lo < entryCount; lo++)
                {
                    if (++produced > MaxCmapEntries) return;
                    ushort gid = U16(span, glyphIndexArray + lo * 2);
                    if (gid != 0)
                    {
                        int codepoint = (hi * 256) + firstCode + lo;
                        map[codepoint] = (gid + delta) & 0xFFFF;
                    }
                }
            }
        }
    }

    // Format 6 (verkuerzte Zeichenzuordnung): eine zusammenhaengende Code-Spanne
    // startCode..startCode+entryCount-1 direkt auf Glyph-IDs, ohne Delta.
    private static void ParseFormat6(ReadOnlySpan<byte> span, int at, Dictionary<int, int> map)
    {
        ushort startCode = U16(span, at + 6);
        ushort entryCount = U16(span, at + 8);
        int arrayAt = at + 10;
        int produced = 0;
        for (int i = 0; i < entryCount; i++)
        {
            if (++produced > MaxCmapEntries) return;
            ushort gid = U16(span, arrayAt + i * 2);
            if (gid != 0) map[startCode + i] = gid;
        }
    }

    // Format 0: 256 Einbyte-Codes, je ein Byte Glyph-ID.
    private static void ParseFormat0(ReadOnlySpan<byte> span, int at, Dictionary<int, int> map)
    {
        int start = at + 6;
        if (start < 0 || start + 256 > span.Length) throw new System.IO.InvalidDataException("sfnt: cmap Format 0 zu kurz.");
        var chunk = span.Slice(start, 256);
        for (int i = 0; i < 256; i++)
        {
            byte g = chunk[i];
            if (g != 0) map[i] = g;
        }
    }

    private static void ParseFormat12(ReadOnlySpan<byte> span, int at, Dictionary<int, int> map)
    {
        uint nGroups = U32(span, at + 12);
        int group = at + 16;
        int produced = 0;
        for (long g = 0; g < nGroups; g++)
        {
            if (group + 12 > span.Length) break;
            uint startCode = U32(span, group);
            uint endCode = U32(span, group + 4);
            uint startGlyph = U32(span, group + 8);
            if (endCode > 0x10FFFF) endCode = 0x10FFFF;
            for (long c = startCode; c <= endCode; c++)
            {
                if (++produced > MaxCmapEntries) return;
                map[(int)c] = (int)(startGlyph + (c - startCode));
            }
            group += 12;
        }
    }
}
