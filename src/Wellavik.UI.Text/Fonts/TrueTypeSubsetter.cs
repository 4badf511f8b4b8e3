using System;
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Bildet die Teilschrift eines <c>glyf</c>-gestuetzten Fonts: Glyph 0, die benutzten Glyphen und rekursiv
/// die Bestandteile zusammengesetzter Glyphen, aufsteigend nach alter Nummer neu nummeriert. <c>glyf</c>,
/// <c>loca</c>, <c>hmtx</c>, <c>cmap</c>, <c>hhea</c>, <c>maxp</c>, <c>head</c> und <c>post</c> werden
/// umgeschrieben, die von Glyphnummern unabhaengigen Tabellen bleiben, alle uebrigen entfallen.
/// </summary>
internal static class TrueTypeSubsetter
{
    /// <summary>Layout-Tabellen, die eine Teilschrift nicht mitnimmt (ihre Glyphnummern stimmen nicht mehr).</summary>
    internal static readonly FrozenSet<string> DroppedLayoutTables =
        new[] { "GSUB", "GPOS", "GDEF", "BASE", "JSTF", "MATH" }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>Tabellen ohne Glyphnummern, die unveraendert uebernommen werden.</summary>
    private static readonly FrozenSet<string> Unveraendert =
        new[] { "name", "OS/2", "cvt ", "fpgm", "prep", "gasp" }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Die Teilschrift und die Zuordnung alte → neue Glyphnummer.
    /// </summary>
    /// <exception cref="InvalidDataException">Der Font hat keine <c>glyf</c>-Tabelle.</exception>
    public static (byte[] Bytes, IReadOnlyDictionary<int, int> GlyphMap) SubsetWithMap(
        TrueTypeFont font, IReadOnlyCollection<int> usedGids)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(usedGids);
        if (!font.TryGetTable("glyf", out _, out _))
            throw new InvalidDataException("TrueType-Teilschrift: der Font hat keine glyf-Tabelle.");

        var behalten = new SortedSet<int>();
        var offen = new Stack<int>(usedGids);
        offen.Push(0);
        while (offen.Count > 0)
        {
            int gid = offen.Pop();
            if (gid < 0 || gid >= font.GlyphCount || !behalten.Add(gid)) continue;
            foreach (int teil in font.CompositeComponents(gid)) offen.Push(teil);
        }

        var map = new Dictionary<int, int>(behalten.Count);
        foreach (int gid in behalten) map[gid] = map.Count;

        ReadOnlySpan<byte> span = font.Bytes.Span;
        using var glyf = new MemoryStream();
        var offsets = new int[map.Count + 1];
        var hmtx = new byte[map.Count * 4];
        foreach (int alt in behalten)
        {
            int neu = map[alt];
            offsets[neu] = (int)glyf.Length;
            BinaryPrimitives.WriteUInt16BigEndian(hmtx.AsSpan(neu * 4), (ushort)font.AdvanceWidth(alt));
            BinaryPrimitives.WriteInt16BigEndian(hmtx.AsSpan(neu * 4 + 2), font.LeftSideBearing(alt));
            if (!font.TryGlyphLocation(alt, out int off, out int length) || length == 0) continue;
            byte[] glyph = span.Slice(off, length).ToArray();
            if (length >= 10 && BinaryPrimitives.ReadInt16BigEndian(glyph) < 0) Umnummerieren(glyph, map);
            glyf.Write(glyph);
            if ((glyf.Length & 1) != 0) glyf.WriteByte(0);
        }
        offsets[map.Count] = (int)glyf.Length;

        short locaFormat = (short)(glyf.Length > 0x1FFFE ? 1 : 0);
        var loca = new byte[offsets.Length * (locaFormat == 0 ? 2 : 4)];
        for (int i = 0; i < offsets.Length; i++)
        {
            if (locaFormat == 0) BinaryPrimitives.WriteUInt16BigEndian(loca.AsSpan(i * 2), (ushort)(offsets[i] / 2));
            else BinaryPrimitives.WriteUInt32BigEndian(loca.AsSpan(i * 4), (uint)offsets[i]);
        }

        var tabellen = new List<(string Tag, byte[] Data)>
        {
            ("glyf", glyf.ToArray()), ("loca", loca), ("hmtx", hmtx), ("cmap", Cmap(font, map)),
            ("head", Kopie(font, "head", 50, (ushort)locaFormat)),
            ("hhea", Kopie(font, "hhea", 34, (ushort)map.Count)),
            ("maxp", Kopie(font, "maxp", 4, (ushort)map.Count)),
        };
        if (font.TryGetTable("post", out int post, out int postLength) && postLength >= 32)
        {
            // Format 3: ohne Glyphnamen, die an den alten Nummern haengen.
            byte[] daten = span.Slice(post, 32).ToArray();
            BinaryPrimitives.WriteUInt32BigEndian(daten, 0x00030000);
            tabellen.Add(("post", daten));
        }
        foreach (string tag in font.TableTags)
        {
            if (Unveraendert.Contains(tag) && font.TryGetTable(tag, out int at, out int laenge))
                tabellen.Add((tag, span.Slice(at, laenge).ToArray()));
        }

        return (SfntWriter.Write(BinaryPrimitives.ReadUInt32BigEndian(span), tabellen), map);
    }

    /// <summary>Setzt in einem zusammengesetzten Glyphen die Nummern der Bestandteile auf die neuen.</summary>
    private static void Umnummerieren(byte[] glyph, Dictionary<int, int> map)
    {
        int p = 10;
        while (p + 4 <= glyph.Length)
        {
            ushort flags = BinaryPrimitives.ReadUInt16BigEndian(glyph.AsSpan(p));
            int teil = BinaryPrimitives.ReadUInt16BigEndian(glyph.AsSpan(p + 2));
            BinaryPrimitives.WriteUInt16BigEndian(glyph.AsSpan(p + 2), (ushort)map.GetValueOrDefault(teil));
            p += 4 + ((flags & 0x0001) != 0 ? 4 : 2)
                + ((flags & 0x0008) != 0 ? 2 : (flags & 0x0040) != 0 ? 4 : (flags & 0x0080) != 0 ? 8 : 0);
            if ((flags & 0x0020) == 0) break;
        }
    }

    /// <summary>Eine Kopie der Tabelle mit einem ersetzten 16-Bit-Feld.</summary>
    private static byte[] Kopie(TrueTypeFont font, string tag, int feld, ushort wert)
    {
        if (!font.TryGetTable(tag, out int at, out int laenge) || laenge < feld + 2)
            throw new InvalidDataException($"TrueType-Teilschrift: Tabelle '{tag}' fehlt oder ist zu kurz.");
        byte[] daten = font.Bytes.Span.Slice(at, laenge).ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(daten.AsSpan(feld), wert);
        return daten;
    }

    /// <summary>Eine <c>cmap</c> (Windows-UCS-4, Format 12) mit den Codepunkten der behaltenen Glyphen.</summary>
    private static byte[] Cmap(TrueTypeFont font, Dictionary<int, int> map)
    {
        var gruppen = new List<(int Start, int Ende, int Glyph)>();
        foreach (var (cp, alt) in font.CmapEntries.OrderBy(e => e.Key))
        {
            if (!map.TryGetValue(alt, out int neu) || alt == 0) continue;
            if (gruppen.Count > 0 && gruppen[^1].Ende == cp - 1 && gruppen[^1].Glyph + cp - gruppen[^1].Start == neu)
                gruppen[^1] = gruppen[^1] with { Ende = cp };
            else
                gruppen.Add((cp, cp, neu));
        }

        var cmap = new byte[12 + 16 + gruppen.Count * 12];
        var s = cmap.AsSpan();
        BinaryPrimitives.WriteUInt16BigEndian(s[2..], 1);             // eine Untertabelle
        BinaryPrimitives.WriteUInt16BigEndian(s[4..], 3);             // Windows
        BinaryPrimitives.WriteUInt16BigEndian(s[6..], 10);            // UCS-4
        BinaryPrimitives.WriteUInt32BigEndian(s[8..], 12);
        BinaryPrimitives.WriteUInt16BigEndian(s[12..], 12);           // Format 12
        BinaryPrimitives.WriteUInt32BigEndian(s[16..], (uint)(cmap.Length - 12));
        BinaryPrimitives.WriteUInt32BigEndian(s[24..], (uint)gruppen.Count);
        for (int i = 0; i < gruppen.Count; i++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(s[(28 + i * 12)..], (uint)gruppen[i].Start);
            BinaryPrimitives.WriteUInt32BigEndian(s[(32 + i * 12)..], (uint)gruppen[i].Ende);
            BinaryPrimitives.WriteUInt32BigEndian(s[(36 + i * 12)..], (uint)gruppen[i].Glyph);
        }
        return cmap;
    }
}
