/*
 * Rebuilds a TrueType glyf table and its matching loca table from a WOFF2 transformed glyf table.
 * Rebuild reads the 36-byte header and splits the body into consecutive substreams. Each substream
 * gets its own Reader cursor. Glyphs are then decoded strictly in index order, because every glyph
 * advances those shared cursors and a skipped or reordered glyph would misalign all later ones.
 * Simple glyphs are expanded from point counts, flag bytes and packed coordinate triplets, while
 * composite glyphs copy their component records. The recorded, even-padded glyph offsets are
 * finally packed by BuildLoca.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace Wellavik.UI.Text.Fonts;

internal static class Woff2GlyfTransform
{
    public static (byte[] Glyf, byte[] Loca, int IndexFormat) Rebuild(byte[] transformed)
    {
        // The header ends at byte 36: flags at 2, glyph count at 4, index format at 6, and seven
        // 32-bit stream sizes from 8 to 32.
        if (transformed.Length < 36) throw new InvalidDataException("WOFF2: transformierte glyf-Tabelle zu kurz.");
        var t = transformed.AsSpan();
        int numGlyphs = U16(t, 4), indexFormatIn = U16(t, 6);
        // Sizes above int.MaxValue turn negative in the cast, and the check below rejects them.
        int nContourStreamSize = (int)U32(t, 8), nPointsStreamSize = (int)U32(t, 12), flagStreamSize = (int)U32(t, 16);
        int glyphStreamSize = (int)U32(t, 20), compositeStreamSize = (int)U32(t, 24), bboxStreamSize = (int)U32(t, 28);
        int instructionStreamSize = (int)U32(t, 32);
        ushort flags = U16(t, 2);
        // One bit per glyph, rounded up to whole bytes for the overlap bitmap and to 4-byte words
        // for the bbox bitmap; 10 glyphs give 2 and 4 bytes, 33 glyphs give 5 and 8.
        int bitmapLength = (numGlyphs + 7) / 8;
        int bboxBitmapLength = 4 * ((numGlyphs + 31) / 32);
        if (nContourStreamSize < 0 || nPointsStreamSize < 0 || flagStreamSize < 0 || glyphStreamSize < 0
            || compositeStreamSize < 0 || bboxStreamSize < bboxBitmapLength || instructionStreamSize < 0)
            throw new InvalidDataException("WOFF2: ungueltige Teilstromgroesse.");
        // Summed as long so seven large int sizes cannot overflow before the comparison; the
        // overlap bitmap counts only when flag bit 0 is set.
        long streamsEnd = 36L + nContourStreamSize + nPointsStreamSize + flagStreamSize + glyphStreamSize
            + compositeStreamSize + bboxStreamSize + instructionStreamSize + ((flags & 0x0001) != 0 ? bitmapLength : 0);
        if (streamsEnd > transformed.Length)
            throw new InvalidDataException("WOFF2: Teilstroeme ueberschreiten die Tabelle.");
        int offset = 36;
        var nContourReader = new Reader(transformed, offset, nContourStreamSize); offset += nContourStreamSize;
        var nPointsReader = new Reader(transformed, offset, nPointsStreamSize); offset += nPointsStreamSize;
        var flagReader = new Reader(transformed, offset, flagStreamSize); offset += flagStreamSize;
        var glyphReader = new Reader(transformed, offset, glyphStreamSize); offset += glyphStreamSize;
        var compositeReader = new Reader(transformed, offset, compositeStreamSize); offset += compositeStreamSize;
        // The bbox stream starts with its bitmap, so the Reader covers only the box values after
        // it.
        int bboxBitmapStart = offset;
        var bboxReader = new Reader(transformed, offset + bboxBitmapLength, bboxStreamSize - bboxBitmapLength);
        var bboxBitmap = transformed.AsSpan(bboxBitmapStart, bboxBitmapLength);
        offset += bboxStreamSize;
        var instructionReader = new Reader(transformed, offset, instructionStreamSize); offset += instructionStreamSize;
        ReadOnlySpan<byte> overlap = [];
        if ((flags & 0x0001) != 0) overlap = transformed.AsSpan(offset, bitmapLength);

        using var glyf = new MemoryStream();
        var offsets = new int[numGlyphs + 1];
        for (int glyph = 0; glyph < numGlyphs; glyph++)
        {
            // The offset is taken before writing, so an empty glyph shares the next glyph's offset
            // and gets zero length in loca.
            offsets[glyph] = (int)glyf.Length;
            // Read as signed: 0 is empty, positive is a simple glyph, and any negative value is
            // handled as composite.
            short count = (short)nContourReader.U16();
            // The most significant bit comes first: glyph 9 tests byte 1 with mask 0x40.
            bool hasBbox = (bboxBitmap[glyph >> 3] & (0x80 >> (glyph & 7))) != 0;
            if (count == 0) continue;
            if (count > 0)
                EmitSimpleGlyph(glyf, count, nPointsReader, flagReader, glyphReader, instructionReader,
                    hasBbox, bboxReader, !overlap.IsEmpty && (overlap[glyph >> 3] & (0x80 >> (glyph & 7))) != 0);
            else
                EmitCompositeGlyph(glyf, compositeReader, glyphReader, instructionReader, bboxReader);
            // Even padding keeps every offset divisible by 2, so the halved short-format loca
            // entries stay exact.
            if ((glyf.Length & 1) != 0) glyf.WriteByte(0x00);
        }
        offsets[numGlyphs] = (int)glyf.Length;
        int indexFormat = indexFormatIn;
        // The short format stores offset/2 in 16 bits, up to 131070. A larger table switches to
        // long offsets, and callers must use the returned format, not the input one.
        if (indexFormat == 0 && offsets[numGlyphs] > 131071) indexFormat = 1;
        var loca = BuildLoca(offsets, indexFormat);
        return (glyf.ToArray(), loca, indexFormat);
    }

    private static void EmitSimpleGlyph(MemoryStream glyf, short nContours, Reader nPoints, Reader flags,
        Reader glyph, Reader instructions, bool hasBbox, Reader bbox, bool overlap)
    {
        var endPts = new int[nContours];
        int total = 0;
        // End points are running totals minus one; contours of 3 and 4 points give 2 and 6.
        for (int c = 0; c < nContours; c++) { total += nPoints.Read255(); endPts[c] = total - 1; }
        // Each point consumes exactly one flag byte, so this check bounds the array sizes before
        // they are allocated.
        if (total > flags.Remaining) throw new InvalidDataException("WOFF2: Teilstrom zu kurz.");
        var xs = new int[total]; var ys = new int[total]; var onCurve = new bool[total];
        int x = 0, y = 0;
        for (int p = 0; p < total; p++)
        {
            byte flag = flags.Byte();
            // In the transformed stream a set high bit means off-curve, the inverse of glyf flag
            // bit 0.
            onCurve[p] = (flag & 0x80) == 0;
            DecodeTriplet(flag & 0x7F, glyph, out int dx, out int dy);
            // Deltas are accumulated into absolute coordinates so a missing bounding box can be
            // computed; they are turned back into deltas on output.
            x += dx; y += dy; xs[p] = x; ys[p] = y;
        }
        // The instruction length comes from the glyph stream, but the bytes come from the
        // instruction stream.
        int instructionSize = glyph.Read255();
        var instructionBytes = instructions.Bytes(instructionSize);
        short xMin, yMin, xMax, yMax;
        // An explicit box is used when the bitmap bit is set; otherwise it is computed from the
        // points, and a glyph without points gets an all-zero box.
        if (hasBbox) { xMin = (short)bbox.U16(); yMin = (short)bbox.U16(); xMax = (short)bbox.U16(); yMax = (short)bbox.U16(); }
        else if (total > 0) { xMin = (short)Min(xs); yMin = (short)Min(ys); xMax = (short)Max(xs); yMax = (short)Max(ys); }
        else { xMin = xMax = yMin = yMax = 0; }

        WriteI16(glyf, nContours); WriteI16(glyf, xMin); WriteI16(glyf, yMin); WriteI16(glyf, xMax); WriteI16(glyf, yMax);
        for (int c = 0; c < nContours; c++) WriteU16(glyf, (ushort)endPts[c]);
        WriteU16(glyf, (ushort)instructionSize);
        glyf.Write(instructionBytes);
        for (int p = 0; p < total; p++)
        {
            // One flag per point with no repeat runs, and every coordinate is written as a 16-bit
            // delta. Bit 0x40 on the first flag marks overlapping contours.
            byte flag = (byte)(onCurve[p] ? 0x01 : 0x00);
            if (p == 0 && overlap) flag |= 0x40;
            glyf.WriteByte(flag);
        }
        int prev = 0;
        for (int p = 0; p < total; p++) { WriteI16(glyf, (short)(xs[p] - prev)); prev = xs[p]; }
        prev = 0;
        for (int p = 0; p < total; p++) { WriteI16(glyf, (short)(ys[p] - prev)); prev = ys[p]; }
    }

    private static void EmitCompositeGlyph(MemoryStream glyf, Reader composite, Reader glyph, Reader instructions, Reader bbox)
    {
        // A composite glyph reads four box values from the bbox stream whatever its bitmap bit
        // says.
        short xMin = (short)bbox.U16(), yMin = (short)bbox.U16(), xMax = (short)bbox.U16(), yMax = (short)bbox.U16();
        WriteI16(glyf, -1); WriteI16(glyf, xMin); WriteI16(glyf, yMin); WriteI16(glyf, xMax); WriteI16(glyf, yMax);
        bool haveInstructions = false;
        bool more;
        do
        {
            int flags = composite.U16();
            int glyphIndex = composite.U16();
            WriteU16(glyf, (ushort)flags); WriteU16(glyf, (ushort)glyphIndex);
            // Bit 0 selects 16-bit arguments (4 bytes) over 8-bit ones (2 bytes). The transform is
            // one scale (bit 3, 2 bytes), separate x/y scales (bit 6, 4 bytes) or a 2x2 matrix
            // (bit 7, 8 bytes).
            int argSize = (flags & 0x0001) != 0 ? 4 : 2;
            glyf.Write(composite.Bytes(argSize));
            if ((flags & 0x0008) != 0) glyf.Write(composite.Bytes(2));
            else if ((flags & 0x0040) != 0) glyf.Write(composite.Bytes(4));
            else if ((flags & 0x0080) != 0) glyf.Write(composite.Bytes(8));
            // Instructions follow the last component if any component sets bit 8; bit 5 means
            // another component follows.
            haveInstructions |= (flags & 0x0100) != 0;
            more = (flags & 0x0020) != 0;
        }
        while (more);
        if (haveInstructions)
        {
            int size = glyph.Read255();
            var code = instructions.Bytes(size);
            WriteU16(glyf, (ushort)size);
            glyf.Write(code);
        }
    }

    private static byte[] BuildLoca(int[] offsets, int indexFormat)
    {
        if (indexFormat == 0)
        {
            var data = new byte[offsets.Length * 2];
            // The short format stores half of each byte offset.
            for (int i = 0; i < offsets.Length; i++) BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(i * 2), (ushort)(offsets[i] / 2));
            return data;
        }
        {
            var data = new byte[offsets.Length * 4];
            for (int i = 0; i < offsets.Length; i++) BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(i * 4), (uint)offsets[i]);
            return data;
        }
    }

    private static void DecodeTriplet(int flag, Reader glyph, out int dx, out int dy)
    {
        // The low bit picks the sign: even is negative, odd is positive. dx uses the flag and dy
        // uses the flag shifted right by one.
        int Sign(int v) => (v & 1) == 0 ? -1 : 1;
        if (flag < 10)
        {
            byte b = glyph.Byte();
            // Flags 0–9 move only in y; flag 3 with byte 5 gives +(256+5) = 261.
            dx = 0; dy = Sign(flag) * (((flag & 14) << 7) + b); return;
        }
        if (flag < 20)
        {
            byte b = glyph.Byte();
            // Flags 10–19 mirror the previous case for x only.
            dx = Sign(flag) * (((flag - 10 & 14) << 7) + b); dy = 0; return;
        }
        if (flag < 84)
        {
            byte b = glyph.Byte(); int f = flag - 20;
            // Flags 20–83 pack both deltas into one byte's nibbles; flag 20 with byte 0x35 gives
            // dx = -(1+3) = -4 and dy = -(1+5) = -6.
            dx = Sign(flag) * (1 + (f & 0x30) + (b >> 4));
            dy = Sign(flag >> 1) * (1 + ((f & 0x0C) << 2) + (b & 0x0F)); return;
        }
        if (flag < 120)
        {
            byte b1 = glyph.Byte(), b2 = glyph.Byte(); int f = flag - 84;
            // Flags 84–119 add a high part of 0 to 2 times 256 taken from f, plus one full byte
            // per axis.
            dx = Sign(flag) * (1 + (f / 12 << 8) + b1);
            dy = Sign(flag >> 1) * (1 + (f % 12 >> 2 << 8) + b2); return;
        }
        if (flag < 124)
        {
            byte b1 = glyph.Byte(), b2 = glyph.Byte(), b3 = glyph.Byte();
            // Flags 120–123 carry 12 bits per axis in three bytes, and flags 124 and above carry
            // 16 bits per axis in four bytes.
            dx = Sign(flag) * ((b1 << 4) + (b2 >> 4));
            dy = Sign(flag >> 1) * (((b2 & 0x0F) << 8) + b3); return;
        }
        {
            byte b1 = glyph.Byte(), b2 = glyph.Byte(), b3 = glyph.Byte(), b4 = glyph.Byte();
            dx = Sign(flag) * ((b1 << 8) + b2);
            dy = Sign(flag >> 1) * ((b3 << 8) + b4);
        }
    }

    /// <summary>
    /// Both assume a non-empty array; EmitSimpleGlyph calls them only when total is positive.
    /// </summary>
    private static int Min(int[] a) { int m = a[0]; foreach (int v in a) if (v < m) m = v; return m; }
    private static int Max(int[] a) { int m = a[0]; foreach (int v in a) if (v > m) m = v; return m; }
    private static void WriteI16(MemoryStream s, short v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    private static void WriteU16(MemoryStream s, ushort v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    private static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16BigEndian(s[at..]);
    private static uint U32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt32BigEndian(s[at..]);

    /// <summary>
    /// A bounded cursor over one slice of the shared table. Every read checks the slice end and
    /// throws InvalidDataException, so a short substream cannot run into its neighbour.
    /// </summary>
    private sealed class Reader
    {
        private readonly byte[] _data;
        private int _pos;
        private readonly int _end;
        public Reader(byte[] data, int start, int length) { _data = data; _pos = start; _end = start + length; }
        public int Remaining => _end - _pos;
        public byte Byte() { if (_pos >= _end) throw new InvalidDataException("WOFF2: Teilstrom zu kurz."); return _data[_pos++]; }
        /// <summary>
        /// C# evaluates operands left to right, so the first byte read is the high byte.
        /// </summary>
        public int U16() => Byte() << 8 | Byte();
        public byte[] Bytes(int count)
        {
            if (count < 0 || _pos + count > _end) throw new InvalidDataException("WOFF2: Teilstrom zu kurz.");
            byte[] result = _data[_pos..(_pos + count)];
            _pos += count;
            return result;
        }
        /// <summary>
        /// Values 0–252 are literal, 255 adds 253 to the next byte, 254 adds 506, and 253 is
        /// followed by a big-endian 16-bit value; the bytes 255 and 10 give 263.
        /// </summary>
        public int Read255()
        {
            byte code = Byte();
            if (code < 253) return code;
            if (code == 255) return Byte() + 253;
            if (code == 254) return Byte() + 506;
            return U16();
        }
    }
}
