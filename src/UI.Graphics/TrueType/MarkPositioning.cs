using System.Buffers.Binary;
using System.Text;

namespace Wellavik.UI.Text.Fonts;
/// <summary>Mark-zu-Basis-Platzierung (GPOS-Lookup 4, Format 1), auch eingebettet in
/// Extension-Lookups (Typ 9). Mit einer gueltigen Anker-Wahl liefert
/// <see cref="TryOffset"/> den Versatz der Mark relativ zur Basis.
/// Die Datenbasis indiziert Mark und Basis nach GIDs.</summary>
internal sealed class MarkPositioning
{
    /// <summary>Mark-GID -> (Klasse, Anker-Dx, Anker-Dy).</summary>
    private readonly Dictionary<int, (int cls, int dx, int dy)> _marks;
    /// <summary>Basis-GID -> je Mark-Klasse (vorhanden, Anker-Dx, Anker-Dy).</summary>
    private readonly Dictionary<int, (bool has, int dx, int dy)[]> _bases;

    private MarkPositioning(Dictionary<int, (int, int, int)> marks,
        Dictionary<int, (bool, int, int)[]> bases)
    {
        _marks = marks; _bases = bases;
    }

    /// <summary>Ist dieser GID eine (potenzielle) Mark unter den eingelesenen Lookups?</summary>
    public bool IsMark(int gid) => _marks.ContainsKey(gid);
    /// <summary>Ist dieser GID eine (potenzielle) Basis unter den eingelesenen Lookups?</summary>
    public bool IsBase(int gid) => _bases.ContainsKey(gid);

    /// <summary>Versatz der Mark relativ zur Basis, in denselben Einheiten wie die uebergebenen
    /// Glyphenpositionen. Liefert false, wenn fuer dieses Paar an keiner der hinterlegten
    /// Tabellen ein Eintrag zustande kommt.</summary>
    public bool TryOffset(int baseGid, int markGid, out int dx, out int dy)
    {
        dx = 0; dy = 0;
        if (!_marks.TryGetValue(markGid, out var m)) return false;
        if (!_bases.TryGetValue(baseGid, out var b)) return false;
        if (m.cls < 0 || m.cls >= b.Length || !b[m.cls].has) return false;
        dx = b[m.cls].dx - m.dx;
        dy = b[m.cls].dy - m.dy;
        return true;
    }

    /// <summary>Baut die Lookup-Datenbasis aus der OpenType-Datei. <paramref name="featureTags"/>
    /// schraenkt die eingelesenen Features ein - ein Aufrufer, der etwa nur "mark" einlesen will,
    /// waehlt genau diese Tags. Ohne Angabe gilt "mark".</summary>
    public static MarkPositioning? Build(TrueTypeFont font, params string[] featureTags)
    {
        var tags = featureTags is { Length: > 0 } ? new HashSet<string>(featureTags)
            : ["mark"];
        var marks = new Dictionary<int, (int cls, int dx, int dy)>();
        var bases = new Dictionary<int, (bool has, int dx, int dy)[]>();
        try
        {
            var font0 = font.Bytes.Span;
            if (!font.TryGetTable("GPOS", out int gpos, out int _) || gpos < 0) return null;
            ReadGpos(font0, gpos, marks, bases, tags);
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException
            or InvalidOperationException)
        {
            // Eine fehlerhafte Tabelle bricht das Einlesen ab - der Shaper behandelt fehlende
            // Eintraege wie "kein Eintrag gefunden": kein Abbruch, nur ausbleibende Zusatzpositionierung.
        }
        if (marks.Count <= 0 || bases.Count <= 0) return null;
        return new MarkPositioning(marks, bases);
    }

    private static void ReadGpos(ReadOnlySpan<byte> d, int gpos,
        Dictionary<int, (int cls, int dx, int dy)> marks,
        Dictionary<int, (bool has, int dx, int dy)[]> bases,
        HashSet<string> featureTags)
    {
        int featureListOff = gpos + U16(d, gpos + 6);
        // Vorgang: Lookup-Indizes je Feature sammeln, dann die Lookup-Liste durchlaufen.
        var lookup = new HashSet<int>();
        int seq = featureListOff;
        ushort featureCount = U16(d, seq); seq += 2;
        for (int i = 0; i < featureCount; i++)
        {
            // Ein FeatureRecord belegt sechs Bytes: vier ASCII-Bytes Tag, dann der Offset.
            string tag = Encoding.ASCII.GetString(d.Slice(seq, 4));
            if (featureTags.Contains(tag))
            {
                int off = featureListOff + U16(d, seq + 4);
                ushort count = U16(d, off + 2);
                for (int c = 0; c < count; c++) lookup.Add(U16(d, off + 4 + c * 2));
            }
            seq += 6;
        }
        int lookupListOff = gpos + U16(d, gpos + 8);
        ushort lookupCount = U16(d, lookupListOff);
        int klassen = 0; // Klassennummern gelten je Subtabelle; spaetere werden hinter die frueheren gezaehlt.
        foreach (int li in lookup)
        {
            if (li >= lookupCount) continue;
            int l = lookupListOff + U16(d, lookupListOff + 2 + li * 2);
            ushort type = U16(d, l);
            ushort subCount = U16(d, l + 4);
            for (int s = 0; s < subCount; s++)
            {
                int sub = l + U16(d, l + 6 + s * 2);
                if (type == 9)
                {
                    if (U16(d, sub + 2) == 4)
                        klassen += ReadMarkToBase(d, sub + (int)U32(d, sub + 4), klassen, marks, bases);
                }
                else if (type == 4)
                    klassen += ReadMarkToBase(d, sub, klassen, marks, bases);
            }
        }
    }

    private static int ReadMarkToBase(ReadOnlySpan<byte> d, int sub, int klassen,
        Dictionary<int, (int, int, int)> marks,
        Dictionary<int, (bool, int, int)[]> bases)
    {
        if (U16(d, sub) != 1) return 0; // nur Format 1 existiert
        int markCovOff = sub + U16(d, sub + 2);
        int baseCovOff = sub + U16(d, sub + 4);
        int markClassCount = U16(d, sub + 6);
        int markArrOff = sub + U16(d, sub + 8);
        int baseArrOff = sub + U16(d, sub + 10);

        var markGids = ReadCoverageList(d, markCovOff);
        ushort markCount = U16(d, markArrOff);
        int markEntriesStart = markArrOff + 2;
        for (int i = 0; i < markCount; i++)
        {
            if (i >= markGids.Count) break;
            int entry = markEntriesStart + i * 4;
            int cls = U16(d, entry);
            int anchorOff = U16(d, entry + 2);
            if (anchorOff == 0) continue;
            var pt = ReadAnchor(d, markArrOff + anchorOff);
            marks[markGids[i]] = (klassen + cls, pt.x, pt.y);
        }

        var baseGids = ReadCoverageList(d, baseCovOff);
        ushort baseCount = U16(d, baseArrOff);
        int baseEntriesStart = baseArrOff + 2;
        for (int i = 0; i < baseCount; i++)
        {
            if (i >= baseGids.Count) break;
            var row = bases.GetValueOrDefault(baseGids[i], []);
            Array.Resize(ref row, klassen + markClassCount);
            int rowOff = baseEntriesStart + i * markClassCount * 2;
            for (int k = 0; k < markClassCount; k++)
            {
                int anchorOff = U16(d, rowOff + k * 2);
                if (anchorOff == 0) continue;
                var pt = ReadAnchor(d, baseArrOff + anchorOff);
                row[klassen + k] = (true, pt.x, pt.y);
            }
            bases[baseGids[i]] = row;
        }
        return markClassCount;
    }

    private static (int x, int y) ReadAnchor(ReadOnlySpan<byte> d, int at)
    {
        // Achtung: X und Y tragen ein Vorzeichen - als ushort gelesen wuerde aus einem
        // negativen Wert ein grosser positiver.
        return (unchecked((short)U16(d, at + 2)), unchecked((short)U16(d, at + 4)));
    }

    private static List<int> ReadCoverageList(ReadOnlySpan<byte> d, int at)
    {
        var list = new List<int>();
        ushort fmt = U16(d, at);
        if (fmt == 1)
        {
            ushort count = U16(d, at + 2);
            for (int k = 0; k < count; k++) list.Add(U16(d, at + 4 + k * 2));
        }
        else if (fmt == 2)
        {
            ushort rangeCount = U16(d, at + 2);
            for (int k = 0; k < rangeCount; k++)
            {
                int r = at + 4 + k * 6;
                int start = U16(d, r), end = U16(d, r + 2);
                for (int gidValue = start; gidValue <= end; gidValue++) list.Add(gidValue);
            }
        }
        return list;
    }

    private static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s[at..]);
    private static uint U32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt32BigEndian(s[at..]);
}
