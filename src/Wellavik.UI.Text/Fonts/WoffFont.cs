/*
 * Converts a WOFF 1.0 font into an sfnt byte array. Unpack checks the 44-byte header and reads
 * each 20-byte table entry into an array. It sums their 4-byte-aligned original lengths to size
 * the output and writes the 12-byte sfnt header with SearchParams. It then copies or inflates each
 * table into place and writes that table's 16-byte directory entry. IsWoff checks only the leading
 * signature, so Unpack repeats that check and does its own bounds checks.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace Wellavik.UI.Text.Fonts;

internal static class WoffFont
{
    private const uint WoffSignature = 0x774F4646;
    /// <summary>
    /// Caps numTables read from the header; a count of zero is rejected as well.
    /// </summary>
    private const int MaxTables = 4096;
    /// <summary>
    /// Upper bound of 128 MiB on the rebuilt sfnt size, checked before the array is allocated.
    /// </summary>
    private const long MaxSfntBytes = 128 * 1024 * 1024;

    public static bool IsWoff(ReadOnlySpan<byte> data) =>
        data.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian(data) == WoffSignature;

    /// <summary>Entpackt eine WOFF-1.0-Datei zu ihrer sfnt-Darstellung.</summary>
    public static byte[] Unpack(ReadOnlySpan<byte> woff)
    {
        if (woff.Length < 44 || BinaryPrimitives.ReadUInt32BigEndian(woff) != WoffSignature)
            throw new InvalidDataException("Keine WOFF-1.0-Datei (Signatur fehlt).");
        uint flavor = U32(woff, 4);
        int numTables = U16(woff, 12);
        if (numTables <= 0 || numTables > MaxTables)
            throw new InvalidDataException($"WOFF: ungueltige Tabellenzahl {numTables}.");
        int directory = 44;
        // Long arithmetic keeps numTables * 20 from overflowing before the comparison with the
        // input length.
        if (directory + (long)numTables * 20 > woff.Length)
            throw new InvalidDataException("WOFF: Tabellenverzeichnis abgeschnitten.");

        var entries = new (uint Tag, int Offset, int CompLength, int OrigLength, uint Checksum)[numTables];
        long total = 0;
        for (int i = 0; i < numTables; i++)
        {
            int e = directory + i * 20;
            uint tag = U32(woff, e);
            int offset = (int)U32(woff, e + 4), compLength = (int)U32(woff, e + 8);
            int origLength = (int)U32(woff, e + 12);
            uint checksum = U32(woff, e + 16);
            // A field above int.MaxValue turns negative after the cast and is rejected here;
            // compLength equal to origLength marks a table stored uncompressed.
            if (offset < 0 || compLength < 0 || origLength < 0
                || (long)offset + compLength > woff.Length || compLength > origLength)
                throw new InvalidDataException("WOFF: ungueltiger Tabelleneintrag.");
            total += Align4(origLength);
            entries[i] = (tag, offset, compLength, origLength, checksum);
        }
        // Table data begins after the 12-byte header and one 16-byte directory entry per table,
        // kept in the order of the WOFF entries.
        int tableDataStart = 12 + numTables * 16;
        long outLength = tableDataStart + total;
        if (outLength > MaxSfntBytes) throw new InvalidDataException("WOFF: entpackte sfnt-Datei zu gross.");
        var sfnt = new byte[outLength];
        // The sfnt header holds the flavor, the table count, then the three binary-search fields.
        BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(0), flavor);
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(4), (ushort)numTables);
        (ushort searchRange, ushort entrySelector, ushort rangeShift) = SearchParams(numTables);
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(6), searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(8), entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(10), rangeShift);

        int dataOffset = tableDataStart;
        for (int i = 0; i < numTables; i++)
        {
            var entry = entries[i];
            var target = sfnt.AsSpan(dataOffset, entry.OrigLength);
            var source = woff.Slice(entry.Offset, entry.CompLength);
            // Equal lengths mean a raw copy; any shorter compLength is treated as zlib data.
            if (entry.CompLength == entry.OrigLength) source.CopyTo(target);
            else Inflate(source, target);
            int dir = 12 + i * 16;
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(dir), entry.Tag);
            // The checksum is copied unchanged from the WOFF entry.
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(dir + 4), entry.Checksum);
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(dir + 8), (uint)dataOffset);
            BinaryPrimitives.WriteUInt32BigEndian(sfnt.AsSpan(dir + 12), (uint)entry.OrigLength);
            // Padding bytes between tables stay zero from the array allocation.
            dataOffset += Align4(entry.OrigLength);
        }
        return sfnt;
    }

    private static void Inflate(ReadOnlySpan<byte> compressed, Span<byte> target)
    {
        try
        {
            using var source = new MemoryStream(compressed.ToArray());
            using var zlib = new ZLibStream(source, CompressionMode.Decompress);
            int read = 0;
            // Decompressed bytes fill a managed copy of the target and reach the target only after
            // the length check passes.
            var buffer = target.ToArray();
            while (read < buffer.Length)
            {
                int n = zlib.Read(buffer, read, buffer.Length - read);
                if (n <= 0) break;
                read += n;
            }
            // The loop stops once the buffer is full; a stream ending early leaves read short and
            // is rejected.
            if (read != target.Length)
                throw new InvalidDataException("WOFF: dekomprimierte Tabelle hat die falsche Laenge.");
            buffer.AsSpan(0, target.Length).CopyTo(target);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            // Zlib format errors surface as InvalidDataException or IOException and are rethrown
            // as one InvalidDataException without the inner exception.
            throw new InvalidDataException("WOFF: Tabelle liess sich nicht dekomprimieren.");
        }
    }

    /// <summary>
    /// Example: 10 tables give power 8, entrySelector 3, searchRange 128 and rangeShift 160 - 128 =
    /// 32.
    /// </summary>
    private static (ushort, ushort, ushort) SearchParams(int numTables)
    {
        int entrySelector = 0, power = 1;
        while (power * 2 <= numTables) { power *= 2; entrySelector++; }
        int searchRange = power * 16;
        return ((ushort)searchRange, (ushort)entrySelector, (ushort)(numTables * 16 - searchRange));
    }

    /// <summary>
    /// Addition binds before &amp;, so 13 becomes 16 and 16 stays 16.
    /// </summary>
    private static int Align4(int value) => value + 3 & ~3;
    /// <summary>
    /// Both readers are big-endian and throw when fewer bytes remain after at.
    /// </summary>
    private static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s[at..]);
    private static uint U32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt32BigEndian(s[at..]);
}
