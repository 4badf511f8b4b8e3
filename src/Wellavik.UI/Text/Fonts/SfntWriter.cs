using System.Buffers.Binary;
using System.Text;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Baut und zerlegt SFNT-Blöcke: der Kopf (12 Bytes: Version, Tabellenzahl,
/// Entscheidungshilfe für die Binärsuche), jeder Verzeichniseintrag (16 Bytes: Name,
/// Prüfsumme, Abstand, Länge) und die Prüfsumme selbst (Wortsumme modulo 2³², für die
/// <c>head</c>-Tabelle der OpenType-Norm folgend um <c>0xB1B0AFBA</c>
/// korrigiert).
/// </summary>
internal static class SfntWriter
{
    /// <summary>Die <c>OTTO</c>-Version der OpenType/CFF-Schrift.</summary>
    public const uint OpenTypeCff = 0x4F54544F;

    /// <summary>Die Version der TrueType-Schrift (1.0).</summary>
    public const uint TrueType = 0x00010000;

    /// <summary>
    /// Stellt einen vollständigen SFNT-Block aus den Tabellen zusammen. Die
    /// Tabellen werden nach Namen (Byte-Vergleich) aufsteigend sortiert, hinter dem
    /// Verzeichnis auf 4-Byte-Grenzen gelegt; die Prüfsummenkorrektur der
    /// <c>head</c>-Tabelle wird an Byte 8 der Tabelle geschrieben.
    /// </summary>
    /// <param name="sfntVersion">Das Versionswort des Tabellenkopfs.</param>
    /// <param name="tables">Die Tabellen (Name, Inhalt) in beliebiger Folge.</param>
    /// <returns>Der vollständige SFNT-Block.</returns>
    public static byte[] Write(uint sfntVersion, IReadOnlyList<(string Tag, byte[] Data)> tables)
    {
        List<(string Tag, byte[] Data)> sortiert = tables
            .OrderBy(t => t.Tag, StringComparer.Ordinal).ToList();
        int n = sortiert.Count;
        int searchRange = 1, entrySelector = 0;
        while (searchRange * 2 <= n)
        {
            searchRange *= 2;
            entrySelector++;
        }
        searchRange *= 16;
        int rangeShift = n * 16 - searchRange, pos = 12 + n * 16;
        int[] offsets = new int[n];
        for (int i = 0; i < n; i++)
        {
            offsets[i] = pos;
            pos += Align4(sortiert[i].Data.Length);
        }

        byte[] buffer = new byte[pos];
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(0), sfntVersion);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(4), (ushort)n);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(6), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(8), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(10), (ushort)rangeShift);

        int toc = 12;
        for (int i = 0; i < n; i++)
        {
            string name = (sortiert[i].Tag + "    ").Substring(0, 4);
            buffer[toc] = (byte)name[0];
            buffer[toc + 1] = (byte)name[1];
            buffer[toc + 2] = (byte)name[2];
            buffer[toc + 3] = (byte)name[3];
            sortiert[i].Data.CopyTo(buffer.AsSpan(offsets[i]));
            // Die Prüfsumme der head-Tabelle zählt ihr CheckSumAdjustment als 0.
            if (sortiert[i].Tag == "head" && sortiert[i].Data.Length >= 12)
                BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(offsets[i] + 8), 0);
            BinaryPrimitives.WriteUInt32BigEndian(
                buffer.AsSpan(toc + 4), Checksum(buffer, offsets[i], sortiert[i].Data.Length));
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(toc + 8), (uint)offsets[i]);
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(toc + 12), (uint)sortiert[i].Data.Length);
            toc += 16;
        }

        // Normkonform: CheckSumAdjustment der head-Tabelle = Magie − Gesamtprüfsumme.
        int kopf = sortiert.FindIndex(t => t.Tag == "head");
        if (kopf >= 0)
        {
            int offset = offsets[kopf];
            if (offset + 12 <= buffer.Length)
            {
                uint gesamt = Checksum(buffer, 0, buffer.Length);
                BinaryPrimitives.WriteUInt32BigEndian(
                    buffer.AsSpan(offset + 8), 0xB1B0AFBA - gesamt);
            }
        }

        return buffer;
    }

    /// <summary>
    /// Zerlegt einen SFNT-Block in Tabellen (die Umkehrung von
    /// <see cref="Write"/>): Name und Inhalt. Einträge, deren Bereich außerhalb
    /// des Blocks liegt, werden übergangen.
    /// </summary>
    /// <param name="sfnt">Der SFNT-Block (<c>glyf</c>-gestützt oder CFF).</param>
    /// <param name="sfntVersion">Das gelesene SFNT-Wort (<c>OTTO</c> oder
    /// <c>0x00010000</c>).</param>
    /// <returns>Die Tabellen in der Verzeichnisfolge.</returns>
    public static List<(string Tag, byte[] Data)> ReadTables(ReadOnlySpan<byte> sfnt, out uint sfntVersion)
    {
        List<(string Tag, byte[] Data)> tables = [];
        sfntVersion = 0;
        if (sfnt.Length < 12)
        {
            return tables;
        }

        sfntVersion = BinaryPrimitives.ReadUInt32BigEndian(sfnt);
        int tocZahl = BinaryPrimitives.ReadUInt16BigEndian(sfnt[4..]);
        int pos = 12;
        for (int i = 0; i < tocZahl; i++)
        {
            if (pos + 16 > sfnt.Length)
            {
                break;
            }

            string tag = Encoding.ASCII.GetString(sfnt.Slice(pos, 4));
            int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(sfnt[(pos + 8)..]);
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(sfnt[(pos + 12)..]);
            if (offset >= 0 && length >= 0 && (long)offset + length <= sfnt.Length)
            {
                tables.Add((tag, sfnt.Slice(offset, length).ToArray()));
            }

            pos += 16;
        }

        return tables;
    }

    private static int Align4(int n) => (n + 3) & ~3;

    private static uint Checksum(byte[] buf, int start, int length)
    {
        uint s = 0;
        int end = start + Align4(length);
        for (int i = start; i < end; i += 4)
        {
            uint v = 0;
            for (int j = 0; j < 4; j++)
            {
                v = (v << 8) | (uint)(i + j < start + length ? buf[i + j] : 0);
            }

            s += v;
        }

        return s;
    }
}
