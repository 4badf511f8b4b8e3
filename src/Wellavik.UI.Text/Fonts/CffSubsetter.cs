/*
 * Subsets and inspects the CFF outline table of an OpenType font held by a TrueTypeFont. Subset
 * slices out the "CFF " table and SubsetCff walks its header and its Name, Top DICT, String and
 * Global Subr INDEXes. A name-keyed font is rebuilt there, and a CID-keyed font (one whose Top
 * DICT has the ROS operator) is handed to SubsetCidCff. Both paths replace unused charstrings with
 * endchar so that GIDs stay put, and rewrite offsets as fixed 5-byte integers so that placeholder
 * and final DICT sizes match; Reassemble then writes a new sfnt with a fresh directory and
 * checksums. The read-only helpers share ReadIndex and ParseDict, and a small Type 2 charstring
 * walker rejects kept glyphs that use the seac form of endchar.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Wellavik.UI.Text.Fonts;
internal static partial class CffSubsetter
{
    /// <summary>
    /// Copies the CFF table into its own array, because all CFF-internal offsets count from the
    /// table start and then index the copy directly. font.GlyphCount is passed as the expected
    /// CharStrings count. Any InvalidDataException from subsetting, including the seac rejection,
    /// propagates to the caller.
    /// </summary>
    public static byte[] Subset(TrueTypeFont font, IEnumerable<int> usedGlyphIds)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(usedGlyphIds);

        // The table must exist, be non-empty and lie fully inside the font bytes.
        if (!font.TryGetTable("CFF ", out var recordOffset, out var recordLength)
            || recordOffset < 0 || recordLength <= 0 || recordOffset + recordLength > font.Bytes.Length)
        {
            throw new InvalidDataException("CFF: Tabelle fehlt oder ist ungueltig platziert.");
        }

        var original = font.Bytes.Slice(recordOffset, recordLength).ToArray();
        var subset = SubsetCff(original, usedGlyphIds, font.GlyphCount);
        return Reassemble(font, subset);
    }

    /// <summary>Entkapselt die CharStrings des CFF-Fonts.</summary>
    /// <remarks>
    /// Rueckgabe: ein Eintrag pro Glyph-Index. Index 0 ist laut Spezifikation der
    /// .notdef-Glyph.
    /// </remarks>
    internal static IReadOnlyList<byte[]> ExtractCharStrings(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);

        if (!font.TryGetTable("CFF ", out var recordOffset, out var recordLength)
            || recordOffset < 0 || recordLength <= 0 || recordOffset + recordLength > font.Bytes.Length)
        {
            throw new InvalidDataException("CFF: Tabelle fehlt.");
        }

        var span = font.Bytes.Slice(recordOffset, recordLength).Span;
        // Byte 2 of the CFF header is hdrSize, so the Name INDEX starts there, and its end is
        // where the Top DICT INDEX begins.
        var nameIndexEnd = ReadIndex(span, span[2]).nextOffset;
        var topDictItems = ReadIndex(span, nameIndexEnd).items;
        // Only the first Top DICT is read, with no check on how many fonts the INDEX holds.
        var topDict = ParseDict(span.Slice(topDictItems[0].offset, topDictItems[0].length));
        // Operator 17 is CharStrings; -1 marks it as absent. Its operand counts from the table
        // start, which matches the sliced span.
        int charStringsOffset = SingleOperand(topDict, 17, -1);
        if (charStringsOffset < 0)
        {
            throw new InvalidDataException("CFF: kein CharStrings-Operator.");
        }

        var items = ReadIndex(span, charStringsOffset).items;
        var result = new List<byte[]>(items.Count);
        // Each charstring is copied into its own array, so the result does not alias the font
        // bytes; the list position equals the GID.
        foreach (var (offset, length) in items)
        {
            result.Add(span.Slice(offset, length).ToArray());
        }

        return result;
    }

    /// <summary>GID->CID-Mapping des CFF-Fonts (Charset-Format 0/1/2) — oder null.</summary>
    internal static int[]? TryReadGidToCid(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        try
        {
            // Every rejection returns null instead of throwing, and the catch below turns the
            // listed parse exceptions into null as well.
            if (!font.TryGetTable("CFF ", out var recordOffset, out var recordLength)
                || recordOffset < 0 || recordLength <= 0 || recordOffset + recordLength > font.Bytes.Length)
            {
                return null;
            }

            var span = font.Bytes.Slice(recordOffset, recordLength).Span;
            if (span.Length < 4)
            {
                return null;
            }

            var nameIndexEnd = ReadIndex(span, span[2]).nextOffset;
            var topDictItems = ReadIndex(span, nameIndexEnd).items;
            // A CFF with zero or several fonts in the Top DICT INDEX is not handled.
            if (topDictItems.Count != 1)
            {
                return null;
            }

            var topDict = ParseDict(span.Slice(topDictItems[0].offset, topDictItems[0].length));
            // ParseDict numbers escaped operators as 1200 plus the second byte, so 1230 is the ROS
            // operator (12 30) that marks a CID-keyed font.
            if (!HasOperator(topDict, 1230))
            {
                return null;
            }

            int glyphCount = font.GlyphCount;
            if (glyphCount <= 0)
            {
                return null;
            }

            // mapping[0] is never written, so GID 0 always maps to CID 0.
            var mapping = new int[glyphCount];
            // Charset operands 0 to 2 are predefined ids, not offsets: 0 yields the identity
            // mapping, while 1 and 2 yield null.
            int charset = SingleOperand(topDict, 15, defaultValue: 0);
            if (charset <= 2)
            {
                return charset == 0 ? IdentityCids(glyphCount) : null;
            }

            if (charset >= span.Length)
            {
                return null;
            }

            byte format = span[charset];
            int at = charset + 1;
            // filled starts at 1 because charset data carries no entry for GID 0.
            int filled = 1;
            switch (format)
            {
                // Format 0 holds one big-endian uint16 CID per GID, starting at GID 1.
                case 0:
                    while (filled < glyphCount)
                    {
                        if (at + 2 > span.Length)
                        {
                            return null;
                        }

                        mapping[filled++] = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(at));
                        at += 2;
                    }

                    break;
                // Format 1 is a list of ranges, each a uint16 first CID plus a one-byte nLeft
                // covering nLeft+1 CIDs. For example, first=100 and nLeft=2 assign CIDs 100, 101
                // and 102 to the next three GIDs.
                case 1:
                    while (filled < glyphCount)
                    {
                        if (at + 3 > span.Length)
                        {
                            return null;
                        }

                        int first = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(at));
                        int nLeft = span[at + 2];
                        at += 3;
                        // A range that runs past glyphCount is cut off, so the array never grows
                        // beyond the font's glyph count.
                        for (int i = 0; i <= nLeft && filled < glyphCount; i++)
                        {
                            mapping[filled++] = first + i;
                        }
                    }

                    break;
                // Format 2 is the same as format 1, but nLeft is a uint16 and each range takes 4
                // bytes.
                case 2:
                    while (filled < glyphCount)
                    {
                        if (at + 4 > span.Length)
                        {
                            return null;
                        }

                        int first = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(at));
                        int nLeft = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(at + 2));
                        at += 4;
                        for (int i = 0; i <= nLeft && filled < glyphCount; i++)
                        {
                            mapping[filled++] = first + i;
                        }
                    }

                    break;
                default:
                    return null;
            }

            return mapping;
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Registry/Ordering/Supplement (ROS) einer CID-keyed-CFF. Null bei jedem Zweifel.
    /// </summary>
    internal static (string Registry, string Ordering, int Supplement)? TryReadCidSystemInfo(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        try
        {
            if (!font.TryGetTable("CFF ", out var recordOffset, out var recordLength)
                || recordOffset < 0 || recordLength <= 0 || recordOffset + recordLength > font.Bytes.Length)
            {
                return null;
            }

            var span = font.Bytes.Slice(recordOffset, recordLength).Span;
            if (span.Length < 4)
            {
                return null;
            }

            var nameIndexEnd = ReadIndex(span, span[2]).nextOffset;
            // topDictEnd is where the String INDEX starts; it is needed to turn the ROS SIDs into
            // text.
            var (topDictItems, topDictEnd) = ReadIndex(span, nameIndexEnd);
            if (topDictItems.Count != 1)
            {
                return null;
            }

            var strings = ReadIndex(span, topDictEnd).items;
            var topDict = ParseDict(span.Slice(topDictItems[0].offset, topDictItems[0].length));
            // The ROS operands are registry SID, ordering SID and supplement. IntValues holds null
            // for real operands, so those fail the patterns below and give null.
            var ros = topDict.Find(static entry => entry.Operator == 1230);
            if (ros is null || ros.IntValues.Count < 3
                || ros.IntValues[0] is not { } registrySid
                || ros.IntValues[1] is not { } orderingSid
                || ros.IntValues[2] is not { } supplement)
            {
                return null;
            }

            // A failed lookup of either SID makes the whole result null.
            var registry = ResolveSid((int)registrySid, strings, span);
            var ordering = ResolveSid((int)orderingSid, strings, span);
            return registry is not null && ordering is not null
                ? (registry, ordering, (int)supplement)
                : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// SIDs below 391 name CFF standard strings, which are not stored in the String INDEX, so they
    /// give null here. Higher SIDs index the String INDEX at sid-391; for example, SID 393 reads
    /// String INDEX item 2, decoded as ASCII.
    /// </summary>
    private static string? ResolveSid(int sid, List<(int offset, int length)> stringItems, ReadOnlySpan<byte> span)
    {
        if (sid < 391)
        {
            return null;
        }

        int index = sid - 391;
        if (index < 0 || index >= stringItems.Count)
        {
            return null;
        }

        var (offset, length) = stringItems[index];
        if (offset < 0 || length < 0 || offset + length > span.Length)
        {
            return null;
        }

        return Encoding.ASCII.GetString(span.Slice(offset, length));
    }

    /// <summary>
    /// Used when the charset operand is 0 and no charset table exists: GID i maps to CID i.
    /// </summary>
    private static int[] IdentityCids(int glyphCount)
    {
        var mapping = new int[glyphCount];
        for (int i = 0; i < glyphCount; i++)
        {
            mapping[i] = i;
        }

        return mapping;
    }

    private static byte[] SubsetCff(byte[] cff, IEnumerable<int> usedGlyphIds, int glyphCount)
    {
        var span = (ReadOnlySpan<byte>)cff;
        if (span.Length < 4)
        {
            throw new InvalidDataException("CFF: zu kurz.");
        }

        // hdrSize is read from header byte 2 and must cover at least the 4 fixed header bytes
        // while staying inside the table.
        byte hdrSize = span[2];
        if (hdrSize < 4 || hdrSize > span.Length)
        {
            throw new InvalidDataException("CFF: ungueltige hdrSize.");
        }

        int offset = hdrSize;
        int hdrStart = 0;
        // The Name INDEX starts right after the header, and nameEnd is where the Top DICT INDEX
        // starts.
        var (_, nameEnd) = ReadIndex(span, offset);
        int nameStart = offset;
        (var topDictIndex, int top) = ReadIndex(span, offset = nameEnd);
        // Only single-font CFFs are subset; the rebuilt Top DICT INDEX always holds exactly one
        // entry.
        if (topDictIndex.Count != 1)
        {
            throw new InvalidDataException("CFF: Top DICT INDEX muss genau einen Font enthalten.");
        }

        offset = top;
        // The String INDEX follows the Top DICT INDEX, and its end (strEnd) is where the Global
        // Subr INDEX starts.
        int stringStart = offset;
        (_, int strEnd) = ReadIndex(span, offset);
        int gsubrStart = strEnd;
        (var gsubrItems, int end) = ReadIndex(span, strEnd);

        var topDict = ParseDict(span.Slice(topDictIndex[0].offset, topDictIndex[0].length));

        // CID-keyed-CFF (ROS-Operator 12 30) wird mit FDArray/FDSelect getrennt behandelt.
        if (HasOperator(topDict, 1230))
        {
            // The CID path receives the header, Name, String and Global Subr sections as copies
            // and writes them out unchanged.
            return SubsetCidCff(span, glyphCount, usedGlyphIds, topDict,
                header: span.Slice(hdrStart, hdrSize).ToArray(),
                nameIndex: span.Slice(nameStart, nameEnd - nameStart).ToArray(),
                stringIndex: span.Slice(stringStart, gsubrStart - stringStart).ToArray(),
                gsubrStart: gsubrStart,
                gsubrIndex: span.Slice(gsubrStart, end - gsubrStart).ToArray(),
                gsubrItems: gsubrItems);
        }

        int charset = SingleOperand(topDict, 15, defaultValue: 0);
        int charStringsOffset = SingleOperand(topDict, 17, -1);
        if (charStringsOffset < 0)
        {
            throw new InvalidDataException("CFF: Top DICT ohne CharStrings-Operator.");
        }

        // The Private operator's last two operands are the Private DICT size and its offset from
        // the table start.
        if (!TryTwoOperands(topDict, 18, out int privSize, out int privOffset)
            || privSize < 0 || privOffset < 0)
        {
            throw new InvalidDataException("CFF: Top DICT ohne gueltigen Private-Operator.");
        }

        var charStringItems = ReadIndex(span, charStringsOffset).items;
        // The counts must match because the output keeps one charstring per original GID.
        if (charStringItems.Count != glyphCount)
        {
            throw new InvalidDataException("CFF: CharStrings-Anzahl weicht von maxp ab.");
        }

        if (privOffset + privSize > span.Length)
        {
            throw new InvalidDataException("CFF: Private DICT jenseits der Tabelle.");
        }

        var privBytes = span.Slice(privOffset, privSize).ToArray();
        var privDict = ParseDict(privBytes);
        var lsubrItems = new List<(int offset, int length)>();
        byte[] lsubrTable = Array.Empty<byte>();
        // Operator 19 (Subrs) gives the local Subr INDEX offset relative to the start of the
        // Private DICT, not the table.
        int lsubrRel = SingleOperand(privDict, 19, -1);
        if (lsubrRel >= 0)
        {
            int lsubrOffset = privOffset + lsubrRel;
            (lsubrItems, int lsubrEnd) = ReadIndex(span, lsubrOffset);
            // The output writes the Subrs directly after the Private DICT bytes, which are copied
            // unchanged. That keeps the relative Subrs operand valid only if the source already
            // had this layout.
            if (lsubrOffset != privOffset + privSize)
            {
                throw new InvalidDataException("CFF: lokale Subrs nicht direkt hinter dem Private DICT.");
            }

            lsubrTable = span.Slice(lsubrOffset, lsubrEnd - lsubrOffset).ToArray();
        }

        byte[] charsetTable = Array.Empty<byte>();
        // Charset values 0 to 2 stay as raw operands in the Top DICT. Larger values are offsets,
        // so that charset table is copied and moved to a new position.
        bool revCharset = charset > 2;
        if (revCharset)
        {
            int charsetLength = CharsetLength(span, charset, glyphCount);
            charsetTable = span.Slice(charset, charsetLength).ToArray();
        }

        // GID 0 (.notdef) is always kept. Ids outside 0..glyphCount-1 are ignored, and duplicates
        // collapse in the set.
        var keep = new HashSet<int> { 0 };
        foreach (int id in usedGlyphIds)
        {
            if (id >= 0 && id < glyphCount)
            {
                keep.Add(id);
            }
        }

        int gBias = Bias(gsubrItems.Count);
        int lBias = Bias(lsubrItems.Count);
        // Only kept glyphs are scanned, with the Subr biases derived from each INDEX's count. A
        // single seac use aborts the whole subset with an exception.
        foreach (int gi in keep)
        {
            var (coff, clen) = charStringItems[gi];
            if (UsesSeac(cff, coff, clen, gsubrItems, gBias, lsubrItems, lBias))
            {
                throw new InvalidDataException("CFF: seac-Glyphe — Ganzdatei-Fallback.");
            }
        }

        var newCharStrings = new List<byte[]>(charStringItems.Count);
        // One entry is written per original GID, so glyph numbering, the copied charset and
        // hmtx-style per-GID data all stay aligned. A dropped glyph shrinks to the single byte 14.
        for (int i = 0; i < charStringItems.Count; i++)
        {
            if (keep.Contains(i))
            {
                (int coff, int clen) = charStringItems[i];
                newCharStrings.Add(span.Slice(coff, clen).ToArray());
            }
            else
            {
                // Ungenutzte Glyphen werden zu "endchar".
                newCharStrings.Add(new byte[] { 14 });
            }
        }

        byte[] charStringsIndex = EncodeIndex(newCharStrings);
        // The global Subrs and strings are copied byte for byte, so callgsubr indices and SIDs in
        // kept data remain valid.
        byte[] gsubrTable = span.Slice(gsubrStart, end - gsubrStart).ToArray();
        byte[] stringTable = span.Slice(stringStart, gsubrStart - stringStart).ToArray();
        byte[] nameTable = span.Slice(nameStart, nameEnd - nameStart).ToArray();
        byte[] headerTable = span.Slice(hdrStart, hdrSize).ToArray();

        // Das Top DICT hat feste Groesse; Platzhalter-Build und finaler Build muessen
        // denselben Umfang haben, sonst verschieben sich die Offsets.
        byte[] topDictPlaceholder = BuildTopDict(topDict, revCharset, 0, 0, privBytes.Length, 0);
        // For example, a 4-byte header, a 10-byte Name INDEX, a 60-byte Top DICT INDEX, 200 bytes
        // of strings and a 3-byte empty Global Subr INDEX give predictedStart 277.
        int predictedStart = headerTable.Length + nameTable.Length
            + EncodeIndex(new List<byte[]> { topDictPlaceholder }).Length
            + stringTable.Length + gsubrTable.Length;

        // charsetOffset stays 0 when the charset is predefined; BuildTopDict then keeps the
        // original operand instead.
        int charsetOffset = 0;
        int offsetCursor = predictedStart;
        if (revCharset)
        {
            charsetOffset = offsetCursor;
            offsetCursor += charsetTable.Length;
        }

        // These cursor steps must follow the same order as the writes below: charset, CharStrings,
        // Private DICT. A mismatch would point the Top DICT at the wrong bytes.
        int charStringsOffsetNew = offsetCursor;
        offsetCursor += charStringsIndex.Length;
        int privOffsetNew = offsetCursor;
        offsetCursor += privBytes.Length;

        byte[] topDictBytes = BuildTopDict(topDict, revCharset, charsetOffset,
            charStringsOffsetNew, privBytes.Length, privOffsetNew);
        // This guards the assumption that the placeholder and final Top DICT have equal lengths;
        // otherwise every computed offset would be shifted.
        if (topDictBytes.Length != topDictPlaceholder.Length)
        {
            throw new InvalidDataException("CFF: Top-DICT-Groesse instabil.");
        }

        byte[] newTopDictIndex = EncodeIndex(new List<byte[]> { topDictBytes });

        // The write order is header, Name, Top DICT, String, Global Subrs, optional charset,
        // CharStrings, Private DICT, local Subrs. It mirrors the offset computation above.
        using var result = new MemoryStream();
        result.Write(headerTable);
        result.Write(nameTable);
        result.Write(newTopDictIndex);
        result.Write(stringTable);
        result.Write(gsubrTable);
        if (revCharset)
        {
            result.Write(charsetTable);
        }

        result.Write(charStringsIndex);
        result.Write(privBytes);
        // lsubrTable is empty when the Private DICT has no Subrs operator.
        result.Write(lsubrTable);
        return result.ToArray();
    }

    /// <summary>CID-keyed-CFF subsetten (ROS-Operator 12 30).</summary>
    private static byte[] SubsetCidCff(
        ReadOnlySpan<byte> span,
        int glyphCount,
        IEnumerable<int> usedGlyphIds,
        List<DictEntry> topDict,
        byte[] header,
        byte[] nameIndex,
        byte[] stringIndex,
        int gsubrStart,
        byte[] gsubrIndex,
        List<(int offset, int length)> gsubrItems)
    {
        // 1236 and 1237 are FDArray and FDSelect. A CID font here needs a real charset table
        // (operand above 2), CharStrings, FDArray and FDSelect, or it is rejected.
        int charset = SingleOperand(topDict, 15, defaultValue: 0);
        int charStringsOffset = SingleOperand(topDict, 17, -1);
        int fdArrayOffset = SingleOperand(topDict, 1236, -1);
        int fdSelectOffset = SingleOperand(topDict, 1237, -1);
        if (charset <= 2 || charStringsOffset < 0 || fdArrayOffset < 0 || fdSelectOffset < 0)
        {
            throw new InvalidDataException("CFF: CID-keyed ohne Charset/FDArray/FDSelect.");
        }

        var charStringItems = ReadIndex(span, charStringsOffset).items;
        if (charStringItems.Count != glyphCount)
        {
            throw new InvalidDataException("CFF: CharStrings-Anzahl weicht von maxp ab.");
        }

        // The charset and FDSelect tables are copied byte-exact; GIDs do not change, so both stay
        // valid as they are.
        int charsetLength = CharsetLength(span, charset, glyphCount);
        byte[] charsetTable = span.Slice(charset, charsetLength).ToArray();
        byte[] fdSelectTable = span.Slice(fdSelectOffset, FdSelectLength(span, fdSelectOffset, glyphCount)).ToArray();
        // The parsed FDSelect is used only to pick each kept glyph's local Subrs for the seac
        // scan.
        var fdSelect = ParseFdSelect(span, fdSelectOffset, glyphCount);

        // Each FDArray entry is a Font DICT with its own Private DICT and optional local Subrs,
        // all carried along even if no kept glyph uses that FD.
        var fdItems = ReadIndex(span, fdArrayOffset).items;
        if (fdItems.Count == 0)
        {
            throw new InvalidDataException("CFF: leeres FDArray.");
        }

        var fds = new List<CidFontDict>(fdItems.Count);
        foreach (var (fdOff, fdLen) in fdItems)
        {
            var fontDict = ParseDict(span.Slice(fdOff, fdLen));
            // The Private operator gives the size and table-relative offset, which must fit inside
            // the table.
            if (!TryTwoOperands(fontDict, 18, out int privSize, out int privOffset)
                || privSize < 0 || privOffset < 0 || privOffset + privSize > span.Length)
            {
                throw new InvalidDataException("CFF: Font-DICT ohne gueltigen Private-Operator.");
            }

            var privBytes = span.Slice(privOffset, privSize).ToArray();
            var privDict = ParseDict(privBytes);
            var localSubrItems = new List<(int offset, int length)>();
            byte[] localSubrTable = Array.Empty<byte>();
            int lsubrRel = SingleOperand(privDict, 19, -1);
            // As in a name-keyed Private DICT, the Subrs offset is relative to this Private DICT's
            // start.
            if (lsubrRel >= 0)
            {
                int lsubrOffset = privOffset + lsubrRel;
                if (lsubrOffset != privOffset + privSize)
                {
                    // Die Subrs kommen direkt hinter das Private DICT; ihr Offset als 5-Byte-Zahl haelt die Groesse fest.
                    byte[] ohneSubrs = BuildFdFontDict(privDict.FindAll(e => e.Operator != 19), 0, 0);
                    // For example, a 40-byte dict without Subrs gets Subrs operand 46: 40 bytes,
                    // plus 5 operand bytes, plus 1 operator byte. That is exactly the new Private
                    // DICT length, so the Subrs written right after it are found.
                    privBytes = [.. ohneSubrs, .. EncodeInt5(ohneSubrs.Length + 6), .. OperatorBytes(19)];
                }

                // The Subr INDEX is read at its original position; its bytes are copied so they
                // can be written after privBytes, and its item positions are used for the seac
                // scan.
                var (items, end) = ReadIndex(span, lsubrOffset);
                localSubrItems = items;
                localSubrTable = span.Slice(lsubrOffset, end - lsubrOffset).ToArray();
            }

            fds.Add(new CidFontDict(fontDict, privBytes, localSubrTable, localSubrItems));
        }

        var keep = new HashSet<int> { 0 };
        foreach (int id in usedGlyphIds)
        {
            if (id >= 0 && id < glyphCount)
            {
                keep.Add(id);
            }
        }

        int gBias = Bias(gsubrItems.Count);
        // UsesSeac takes a byte array, so the whole table is copied; INDEX item offsets are table
        // positions and still index it directly.
        var cffBytes = span.ToArray();
        foreach (int gi in keep)
        {
            int fd = gi < fdSelect.Length ? fdSelect[gi] : 0;
            if (fd < 0 || fd >= fds.Count)
            {
                throw new InvalidDataException("CFF: FDSelect verweist auf eine unbekannte FD.");
            }

            var (coff, clen) = charStringItems[gi];
            // Each FD has its own local Subr count and therefore its own bias.
            int lBias = Bias(fds[fd].LocalSubrItems.Count);
            if (UsesSeac(cffBytes, coff, clen, gsubrItems, gBias, fds[fd].LocalSubrItems, lBias))
            {
                throw new InvalidDataException("CFF: seac-Glyphe — Ganzdatei-Fallback.");
            }
        }

        var newCharStrings = new List<byte[]>(charStringItems.Count);
        for (int i = 0; i < charStringItems.Count; i++)
        {
            // Ungenutzte Glyphen werden zu "endchar".
            newCharStrings.Add(keep.Contains(i)
                ? span.Slice(charStringItems[i].offset, charStringItems[i].length).ToArray()
                : new byte[] { 14 });
        }

        byte[] charStringsIndex = EncodeIndex(newCharStrings);
        // In the placeholder the Private operand gets the final size and a zero offset, both as
        // 5-byte integers, so only the offset value changes later and the length stays fixed.
        byte[] fdArrayPlaceholder = EncodeIndex(fds.ConvertAll(fd => BuildFdFontDict(fd.Dict, fd.PrivBytes.Length, 0)));
        // All four offset operators get 5-byte zero placeholders; the final build must match this
        // length.
        byte[] topDictPlaceholder = BuildCidTopDict(topDict, 0, 0, 0, 0);

        // The four fixed sections keep their source lengths, and the new sections start after the
        // placeholder Top DICT INDEX.
        int placeholderStart = header.Length + nameIndex.Length
            + EncodeIndex(new List<byte[]> { topDictPlaceholder }).Length
            + stringIndex.Length + gsubrIndex.Length;
        int cursor = placeholderStart;
        int charsetOffset = cursor;
        cursor += charsetTable.Length;
        int fdSelectNew = cursor;
        cursor += fdSelectTable.Length;
        int charStringsOffset2 = cursor;
        cursor += charStringsIndex.Length;
        int fdArrayOffset2 = cursor;
        cursor += fdArrayPlaceholder.Length;
        // lsubrOffsets[i] holds where FD i's Private DICT starts in the output. Its Subrs follow
        // directly, so each FD takes PrivBytes plus LsubrBytes bytes.
        var lsubrOffsets = new int[fds.Count];
        for (int i = 0; i < fds.Count; i++)
        {
            lsubrOffsets[i] = cursor;
            cursor += fds[i].PrivBytes.Length + fds[i].LsubrBytes.Length;
        }

        var fdDictsFinal = new List<byte[]>(fds.Count);
        for (int i = 0; i < fds.Count; i++)
        {
            // Each Font DICT gets its Private DICT size and output offset; the local Subrs are
            // located from inside privBytes.
            fdDictsFinal.Add(BuildFdFontDict(fds[i].Dict, fds[i].PrivBytes.Length, lsubrOffsets[i]));
        }

        byte[] fdArray = EncodeIndex(fdDictsFinal);
        // Both rewritten indexes must match their placeholders in length, or the offsets computed
        // above would be off.
        if (fdArray.Length != fdArrayPlaceholder.Length)
        {
            throw new InvalidDataException("CFF: FDArray-Groesse instabil.");
        }

        byte[] topDictBytes = BuildCidTopDict(topDict, charsetOffset, charStringsOffset2, fdArrayOffset2, fdSelectNew);
        if (topDictBytes.Length != topDictPlaceholder.Length)
        {
            throw new InvalidDataException("CFF: Top-DICT-Groesse instabil.");
        }

        byte[] newTopDictIndex = EncodeIndex(new List<byte[]> { topDictBytes });

        // The write order (charset, FDSelect, CharStrings, FDArray, then each FD's Private DICT
        // and Subrs) mirrors the cursor steps above.
        using var result = new MemoryStream();
        result.Write(header);
        result.Write(nameIndex);
        result.Write(newTopDictIndex);
        result.Write(stringIndex);
        result.Write(gsubrIndex);
        result.Write(charsetTable);
        result.Write(fdSelectTable);
        result.Write(charStringsIndex);
        result.Write(fdArray);
        foreach (var fd in fds)
        {
            result.Write(fd.PrivBytes);
            result.Write(fd.LsubrBytes);
        }

        return result.ToArray();
    }

    /// <summary>FDSelect byte-genau mitfuehren (Format 0 und 3).</summary>
    private static int FdSelectLength(ReadOnlySpan<byte> b, int start, int glyphCount)
    {
        if (start < 0 || start >= b.Length)
        {
            throw new InvalidDataException("CFF: FDSelect-Offset ungueltig.");
        }

        // The length is computed byte-exact so the table can be copied verbatim without being
        // re-encoded.
        byte format = b[start];
        switch (format)
        {
            // Format 0 is one format byte plus one FD byte per glyph.
            case 0:
                if (start + 1 + glyphCount > b.Length)
                {
                    throw new InvalidDataException("CFF: FDSelect Format 0 abgeschnitten.");
                }

                return 1 + glyphCount;
            // Format 3 has 1 format byte, 2 bytes nRanges, 3 bytes per range and a 2-byte
            // sentinel. Two ranges, for example, give 3+6+2 = 11 bytes.
            case 3:
            {
                if (start + 3 > b.Length)
                {
                    throw new InvalidDataException("CFF: FDSelect Format 3 abgeschnitten.");
                }

                int nRanges = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(start + 1));
                int length = 3 + (nRanges * 3) + 2;
                if (start + length > b.Length)
                {
                    throw new InvalidDataException("CFF: FDSelect Format 3 jenseits der Tabelle.");
                }

                return length;
            }

            default:
                throw new InvalidDataException("CFF: unbekanntes FDSelect-Format.");
        }
    }

    /// <summary>FDSelect in eine Array-Form fuer schnellen Zugriff uebertragen.</summary>
    private static int[] ParseFdSelect(ReadOnlySpan<byte> b, int start, int glyphCount)
    {
        // This relies on FdSelectLength having checked the format and the bounds first. Any format
        // other than 0 is read as format 3.
        var fds = new int[glyphCount];
        if (b[start] == 0)
        {
            for (int i = 0; i < glyphCount; i++)
            {
                fds[i] = b[start + 1 + i];
            }

            return fds;
        }

        int nRanges = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(start + 1));
        int at = start + 3;
        ushort first = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(at));
        byte fd = b[at + 2];
        at += 3;
        // Each range covers GIDs from its first GID up to the next range's first GID. For example,
        // ranges (0, FD 0) and (5, FD 1) with sentinel 9 give GIDs 0–4 FD 0 and GIDs 5–8 FD 1.
        for (int i = 1; i < nRanges; i++)
        {
            ushort nextFirst = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(at));
            byte nextFd = b[at + 2];
            for (ushort gi = first; gi < nextFirst && gi < glyphCount; gi++)
            {
                fds[gi] = fd;
            }

            first = nextFirst;
            fd = nextFd;
            at += 3;
        }

        // The sentinel closes the last range. GIDs not covered by any range keep the array
        // default, FD 0.
        ushort sentinel = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(at));
        for (ushort gi = first; gi < sentinel && gi < glyphCount; gi++)
        {
            fds[gi] = fd;
        }

        return fds;
    }

    /// <summary>
    /// Entry order and all other operands are kept raw. Only charset, CharStrings, FDArray and
    /// FDSelect get new 5-byte values, so the length does not depend on the offsets.
    /// </summary>
    private static byte[] BuildCidTopDict(List<DictEntry> topDict, int charsetOffset, int charStringsOffset,
        int fdArrayOffset, int fdSelectOffset)
    {
        using var stream = new MemoryStream();
        foreach (var entry in topDict)
        {
            switch (entry.Operator)
            {
                case 15:
                    stream.Write(EncodeInt5(charsetOffset));
                    break;
                case 17:
                    stream.Write(EncodeInt5(charStringsOffset));
                    break;
                case 1236:
                    stream.Write(EncodeInt5(fdArrayOffset));
                    break;
                case 1237:
                    stream.Write(EncodeInt5(fdSelectOffset));
                    break;
                default:
                    foreach (var raw in entry.RawOperands)
                    {
                        stream.Write(raw);
                    }

                    break;
            }

            stream.Write(OperatorBytes(entry.Operator));
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Only operator 18 (Private) is rewritten, to size and offset. The same routine re-emits a
    /// Private DICT without its Subrs entry, where the entries are copied raw.
    /// </summary>
    private static byte[] BuildFdFontDict(List<DictEntry> fontDict, int privSize, int privOffset)
    {
        using var stream = new MemoryStream();
        foreach (var entry in fontDict)
        {
            if (entry.Operator == 18)
            {
                stream.Write(EncodeInt5(privSize));
                stream.Write(EncodeInt5(privOffset));
            }
            else
            {
                foreach (var raw in entry.RawOperands)
                {
                    stream.Write(raw);
                }
            }

            stream.Write(OperatorBytes(entry.Operator));
        }

        return stream.ToArray();
    }

    /// <summary>CID-keyed-Font-DICT einer FD-Auswahl.</summary>
    private sealed record CidFontDict(List<DictEntry> Dict, byte[] PrivBytes, byte[] LsubrBytes, List<(int offset, int length)> LocalSubrItems);

    /// <summary>INDEX lesen → (Eintraege als offset/laenge, Offset hinter dem INDEX).</summary>
    private static (List<(int offset, int length)> items, int nextOffset) ReadIndex(ReadOnlySpan<byte> b, int p)
    {
        if (p < 0 || p + 2 > b.Length)
        {
            throw new InvalidDataException("CFF: INDEX-Header jenseits der Tabelle.");
        }

        int count = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(p));
        if (count == 0)
        {
            // An empty INDEX is just its 2-byte count, with no offSize or offset array.
            return (new List<(int offset, int length)>(), p + 2);
        }

        if (p + 3 > b.Length)
        {
            throw new InvalidDataException("CFF: INDEX ohne offSize.");
        }

        int offSize = b[p + 2];
        if (offSize < 1 || offSize > 4)
        {
            throw new InvalidDataException("CFF: ungueltige offSize.");
        }

        int arrayStart = p + 3;
        if (arrayStart + ((count + 1) * offSize) > b.Length)
        {
            throw new InvalidDataException("CFF: INDEX-Offset-Array abgeschnitten.");
        }

        // The offsets are 1-based, so data offset 1 points to the first byte after the offset
        // array; dataStart is the byte before it.
        int dataStart = arrayStart + ((count + 1) * offSize) - 1;
        var items = new List<(int offset, int length)>(count);
        int previous = ReadOffset(b, arrayStart, 0, offSize);
        // A first offset below 1 would point into the offset array itself.
        if (previous < 1)
        {
            throw new InvalidDataException("CFF: erster INDEX-Offset < 1.");
        }

        for (int i = 0; i < count; i++)
        {
            int next = ReadOffset(b, arrayStart, i + 1, offSize);
            if (next < previous)
            {
                throw new InvalidDataException("CFF: INDEX-Offsets nicht monoton.");
            }

            int offset = dataStart + previous;
            int length = next - previous;
            if (offset < 0 || offset + length > b.Length)
            {
                throw new InvalidDataException("CFF: INDEX-Objekt jenseits der Tabelle.");
            }

            items.Add((offset, length));
            previous = next;
        }

        // The last offset marks the end of the data, which is where the next structure begins.
        int nextOffset = dataStart + ReadOffset(b, arrayStart, count, offSize);
        if (nextOffset < 0 || nextOffset > b.Length)
        {
            throw new InvalidDataException("CFF: INDEX-Ende jenseits der Tabelle.");
        }

        return (items, nextOffset);
    }

    /// <summary>
    /// Reads element i of the offset array as a big-endian number of offSize bytes. With offSize 2,
    /// the bytes 01 2C give 300.
    /// </summary>
    private static int ReadOffset(ReadOnlySpan<byte> b, int baseP, int i, int offSize)
    {
        int value = 0;
        for (int k = 0; k < offSize; k++)
        {
            value = (value << 8) | b[baseP + (i * offSize) + k];
        }

        return value;
    }

    /// <summary>
    /// DICT zerlegen; Operanden bleiben roh (Bytes bleiben identisch), gepruefte
    /// Ganzzahlen liegen parallel.
    /// </summary>
    private static List<DictEntry> ParseDict(ReadOnlySpan<byte> b)
    {
        var entries = new List<DictEntry>();
        var raw = new List<byte[]>();
        var ints = new List<long?>();
        int i = 0;
        while (i < b.Length)
        {
            byte x = b[i];
            // Bytes 0 to 21 are operators, and 12 escapes to a second byte numbered 1200 plus that
            // byte, so 12 30 becomes 1230. All operands collected since the previous operator
            // belong to this entry.
            if (x <= 21)
            {
                int op;
                if (x == 12)
                {
                    if (i + 1 >= b.Length)
                    {
                        throw new InvalidDataException("CFF: DICT-Escape abgeschnitten.");
                    }

                    op = 1200 + b[i + 1];
                    i += 2;
                }
                else
                {
                    op = x;
                    i++;
                }

                var entry = new DictEntry { Operator = op };
                entry.RawOperands.AddRange(raw);
                entry.IntValues.AddRange(ints);
                entries.Add(entry);
                // Fresh lists are started because the entry just added keeps the previous ones.
                raw = new List<byte[]>();
                ints = new List<long?>();
            }
            else if (x == 28)
            {
                // 28 introduces a signed big-endian 16-bit integer.
                Require(b, i, 3);
                raw.Add(b.Slice(i, 3).ToArray());
                ints.Add(BinaryPrimitives.ReadInt16BigEndian(b.Slice(i + 1)));
                i += 3;
            }
            else if (x == 29)
            {
                // 29 introduces a signed 32-bit integer, the same form EncodeInt5 writes.
                Require(b, i, 5);
                raw.Add(b.Slice(i, 5).ToArray());
                ints.Add(BinaryPrimitives.ReadInt32BigEndian(b.Slice(i + 1)));
                i += 5;
            }
            else if (x == 30)
            {
                // A real is read nibble-wise until either nibble of a byte is 0xF, and that byte
                // is included. Its raw bytes are kept, but its integer value is null.
                int j = i + 1;
                while (j < b.Length)
                {
                    byte nibbles = b[j];
                    j++;
                    if ((nibbles & 0x0F) == 0x0F || (nibbles >> 4) == 0x0F)
                    {
                        break;
                    }
                }

                raw.Add(b.Slice(i, j - i).ToArray());
                ints.Add(null);
                i = j;
            }
            else if (x >= 32 && x <= 246)
            {
                // A single byte encodes x-139, so 139 gives 0 and 246 gives 107.
                raw.Add(b.Slice(i, 1).ToArray());
                ints.Add(x - 139);
                i++;
            }
            else if (x >= 247 && x <= 250)
            {
                Require(b, i, 2);
                raw.Add(b.Slice(i, 2).ToArray());
                // Two bytes give positive values: 247 followed by 0 gives 108, and 250 followed by
                // 255 gives 3*256+255+108 = 1131.
                ints.Add(((x - 247) * 256) + b[i + 1] + 108);
                i += 2;
            }
            else if (x >= 251 && x <= 254)
            {
                Require(b, i, 2);
                raw.Add(b.Slice(i, 2).ToArray());
                // The mirrored negative form: 251 followed by 0 gives -108.
                ints.Add(-((x - 251) * 256) - b[i + 1] - 108);
                i += 2;
            }
            else
            {
                // Bytes 22–27, 31 and 255 are not valid in a DICT.
                throw new InvalidDataException("CFF: ungueltiges DICT-Byte.");
            }
        }

        return entries;
    }

    private static void Require(ReadOnlySpan<byte> b, int at, int count)
    {
        if (at + count > b.Length)
        {
            throw new InvalidDataException("CFF: DICT-Operand abgeschnitten.");
        }
    }

    private static bool HasOperator(List<DictEntry> dict, int op)
    {
        return dict.Exists(e => e.Operator == op);
    }

    /// <summary>
    /// Returns the last operand of the first entry with this operator whose last operand is an
    /// integer. The checked cast throws OverflowException if the value does not fit in an int.
    /// </summary>
    private static int SingleOperand(List<DictEntry> dict, int op, int defaultValue)
    {
        foreach (var entry in dict)
        {
            if (entry.Operator == op && entry.IntValues.Count >= 1
                && entry.IntValues[entry.IntValues.Count - 1] is { } value)
            {
                return checked((int)value);
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// For the Private operator the two operands are size then offset, taken as the last two values
    /// of the first matching entry.
    /// </summary>
    private static bool TryTwoOperands(List<DictEntry> dict, int op, out int a, out int b)
    {
        foreach (var entry in dict)
        {
            if (entry.Operator == op && entry.IntValues.Count >= 2
                && entry.IntValues[entry.IntValues.Count - 2] is { } va
                && entry.IntValues[entry.IntValues.Count - 1] is { } vb)
            {
                a = checked((int)va);
                b = checked((int)vb);
                return true;
            }
        }

        a = 0;
        b = 0;
        return false;
    }

    /// <summary>Immer 5-Byte-Form: Offsets bleiben byte-genau bilanzierbar.</summary>
    private static byte[] EncodeInt5(int value)
    {
        // The fixed 5-byte form makes a DICT's length independent of the offset values. For
        // example, 300 encodes as 1D 00 00 01 2C.
        var bytes = new byte[] { 29, 0, 0, 0, 0 };
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(1), value);
        return bytes;
    }

    private static byte[] OperatorBytes(int op)
    {
        // Escaped operators go back to two bytes: 1230 becomes 0C 1E.
        return op >= 1200 ? new byte[] { 12, (byte)(op - 1200) } : new byte[] { (byte)op };
    }

    private static byte[] BuildTopDict(
        List<DictEntry> topDict,
        bool hasCharset,
        int charsetOffset,
        int charStringsOffset,
        int privSize,
        int privOffset)
    {
        using var stream = new MemoryStream();
        foreach (var entry in topDict)
        {
            switch (entry.Operator)
            {
                case 15:
                    // A predefined charset id (0–2) keeps its original raw operand, since no
                    // charset table is moved.
                    if (hasCharset)
                    {
                        stream.Write(EncodeInt5(charsetOffset));
                    }
                    else
                    {
                        foreach (var raw in entry.RawOperands)
                        {
                            stream.Write(raw);
                        }
                    }

                    break;
                case 17:
                    stream.Write(EncodeInt5(charStringsOffset));
                    break;
                // Private always gets size then offset, each as a 5-byte integer.
                case 18:
                    stream.Write(EncodeInt5(privSize));
                    stream.Write(EncodeInt5(privOffset));
                    break;
                default:
                    foreach (var raw in entry.RawOperands)
                    {
                        stream.Write(raw);
                    }

                    break;
            }

            stream.Write(OperatorBytes(entry.Operator));
        }

        return stream.ToArray();
    }

    /// <summary>Charset-Laenge byte-genau (Format 0/1/2), fuer stabile Offsets.</summary>
    private static int CharsetLength(ReadOnlySpan<byte> b, int start, int glyphCount)
    {
        if (start < 0 || start >= b.Length)
        {
            throw new InvalidDataException("CFF: charset-Offset ungueltig.");
        }

        byte format = b[start];
        // GID 0 has no charset entry, so only glyphCount-1 glyphs are covered.
        int glyphsNeeded = glyphCount - 1;
        int at = start + 1;
        switch (format)
        {
            case 0:
                at += glyphsNeeded * 2;
                break;
            case 1:
                // This loops until the ranges cover all remaining glyphs. For example, with
                // glyphCount 11 and format 1 ranges with nLeft 3 and 5, it covers 4+6=10 glyphs,
                // giving a length of 1+6 = 7.
                while (glyphsNeeded > 0)
                {
                    if (at + 3 > b.Length)
                    {
                        throw new InvalidDataException("CFF: charset Format 1 abgeschnitten.");
                    }

                    byte nLeft = b[at + 2];
                    at += 3;
                    glyphsNeeded -= nLeft + 1;
                }

                break;
            case 2:
                while (glyphsNeeded > 0)
                {
                    if (at + 4 > b.Length)
                    {
                        throw new InvalidDataException("CFF: charset Format 2 abgeschnitten.");
                    }

                    ushort nLeft = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(at + 2));
                    at += 4;
                    glyphsNeeded -= nLeft + 1;
                }

                break;
            default:
                throw new InvalidDataException("CFF: unbekanntes charset-Format.");
        }

        // Format 0 is only bounds-checked here, after the fixed-size jump.
        if (at > b.Length)
        {
            throw new InvalidDataException("CFF: charset jenseits der Tabelle.");
        }

        return at - start;
    }

    /// <summary>Subr-Bias nach CFF-Spezifikation.</summary>
    private static int Bias(int count)
    {
        // For example, 500 subrs give bias 107, so a callsubr operand of -107 selects subr 0; 2000
        // subrs give 1131.
        if (count < 1240)
        {
            return 107;
        }

        return count < 33900 ? 1131 : 32768;
    }

    /// <summary>
    /// Prueft (rekursiv ueber callsubr/callgsubr), ob ein Charstring seac aufruft.
    /// seac argumentiert in StandardEncoding-Codepoints und muesste nach einem
    /// Charset-Umbau auf GIDs gemappt werden — deshalb Erkennung und Ganzdatei-Fallback.
    /// </summary>
    private static bool UsesSeac(
        byte[] cff,
        int charStringStart,
        int charStringLength,
        List<(int offset, int length)> gsubr,
        int gsubrBias,
        List<(int offset, int length)> lsubr,
        int lsubrBias)
    {
        // A fresh state per charstring means stem counts and the stack never carry over between
        // glyphs.
        var interpreter = new SeacState(cff, gsubr, gsubrBias, lsubr, lsubrBias);
        interpreter.Run(charStringStart, charStringLength, 0);
        return interpreter.Result;
    }

    /// <summary>
    /// Walks a Type 2 charstring only as far as needed to find endchar. It tracks the argument
    /// stack depth and the stem count, because hintmask bytes have to be skipped, and it follows
    /// local and global subr calls.
    /// </summary>
    private sealed class SeacState
    {
        private readonly byte[] _cff;
        private readonly List<(int offset, int length)> _gsubr;
        private readonly int _gsubrBias;
        private readonly List<(int offset, int length)> _lsubr;
        private readonly int _lsubrBias;
        /// <summary>
        /// An operand pushed beyond 48 entries throws instead of growing the stack.
        /// </summary>
        private readonly double[] _stack = new double[48];
        private int _sp;
        /// <summary>
        /// The stem count decides how many mask bytes follow each hintmask or cntrmask.
        /// </summary>
        private int _numStems;
        /// <summary>
        /// Set at endchar, so the enclosing subr frames and the outer charstring stop scanning too.
        /// </summary>
        private bool _finished;

        public SeacState(byte[] cff, List<(int offset, int length)> gsubr, int gsubrBias,
            List<(int offset, int length)> lsubr, int lsubrBias)
        {
            _cff = cff;
            _gsubr = gsubr;
            _gsubrBias = gsubrBias;
            _lsubr = lsubr;
            _lsubrBias = lsubrBias;
        }

        public bool Result { get; private set; }

        public void Run(int start, int length, int depth)
        {
            if (_finished)
            {
                return;
            }

            // Limits subr nesting, so self-referencing subrs end in an exception rather than a
            // stack overflow.
            if (depth > 60)
            {
                throw new InvalidDataException("CFF: Subr-Rekursion zu tief.");
            }

            int end = start + length;
            if (start < 0 || end > _cff.Length)
            {
                throw new InvalidDataException("CFF: Charstring jenseits der Tabelle.");
            }

            var b = (ReadOnlySpan<byte>)_cff;
            int i = start;
            while (i < end && !_finished)
            {
                byte v = _cff[i];
                // Byte 28 and bytes 32–255 are operands; the rest are operators.
                if (v >= 32 || v == 28)
                {
                    double operand;
                    if (v == 28)
                    {
                        RequireCs(i, end, 3);
                        operand = BinaryPrimitives.ReadInt16BigEndian(b.Slice(i + 1));
                        i += 3;
                    }
                    else if (v < 247)
                    {
                        operand = v - 139;
                        i++;
                    }
                    else if (v < 251)
                    {
                        RequireCs(i, end, 2);
                        operand = ((v - 247) * 256) + _cff[i + 1] + 108;
                        i += 2;
                    }
                    else if (v < 255)
                    {
                        RequireCs(i, end, 2);
                        operand = -((v - 251) * 256) - _cff[i + 1] - 108;
                        i += 2;
                    }
                    else
                    {
                        // 255 introduces a 16.16 fixed-point number, so 0x00018000 reads as 1.5.
                        RequireCs(i, end, 5);
                        operand = BinaryPrimitives.ReadInt32BigEndian(b.Slice(i + 1)) / 65536.0;
                        i += 5;
                    }

                    if (_sp >= _stack.Length)
                    {
                        throw new InvalidDataException("CFF: Charstring-Stapel ueberlaeuft.");
                    }

                    _stack[_sp++] = operand;
                    continue;
                }

                switch (v)
                {
                    // hstem, vstem, hstemhm and vstemhm: each pair of pending arguments is one
                    // stem.
                    case 1:
                    case 3:
                    case 18:
                    case 23:
                        _numStems += _sp / 2;
                        _sp = 0;
                        i++;
                        break;
                    // hintmask and cntrmask first count pending arguments as implicit stems, then
                    // skip one mask bit per stem, rounded up to bytes. For example, 10 stems skip
                    // 2 bytes.
                    case 19:
                    case 20:
                        _numStems += _sp / 2;
                        _sp = 0;
                        i++;
                        i += (_numStems + 7) / 8;
                        if (i > end)
                        {
                            throw new InvalidDataException("CFF: hintmask-Bytes jenseits des Charstrings.");
                        }

                        break;
                    case 10:
                    {
                        if (_sp < 1)
                        {
                            throw new InvalidDataException("CFF: callsubr ohne Index.");
                        }

                        // The stored operand is biased, so the bias is added to get the list
                        // index.
                        int index = (int)_stack[--_sp] + _lsubrBias;
                        if (index < 0 || index >= _lsubr.Count)
                        {
                            throw new InvalidDataException("CFF: lokaler Subr-Index ausserhalb.");
                        }

                        var sub = _lsubr[index];
                        Run(sub.offset, sub.length, depth + 1);
                        i++;
                        break;
                    }

                    case 29:
                    {
                        if (_sp < 1)
                        {
                            throw new InvalidDataException("CFF: callgsubr ohne Index.");
                        }

                        int index = (int)_stack[--_sp] + _gsubrBias;
                        if (index < 0 || index >= _gsubr.Count)
                        {
                            throw new InvalidDataException("CFF: globaler Subr-Index ausserhalb.");
                        }

                        var sub = _gsubr[index];
                        Run(sub.offset, sub.length, depth + 1);
                        i++;
                        break;
                    }

                    // return ends only the current subr; the caller resumes after its callsubr.
                    case 11:
                        return;
                    case 14:
                        // seac: [adx, ady, bchar, achar, endchar]
                        Result = _sp >= 4;
                        // Four or more stack values at endchar mean the seac arguments are
                        // present, with or without a leading width.
                        _finished = true;
                        return;
                    case 12:
                        // Two-byte escape operators consume their arguments, so the stack is
                        // cleared.
                        RequireCs(i, end, 2);
                        _sp = 0;
                        i += 2;
                        break;
                    default:
                        // The arguments of other operators do not matter for seac detection, so
                        // they are just cleared.
                        _sp = 0;
                        i++;
                        break;
                }
            }
        }

        private static void RequireCs(int at, int end, int count)
        {
            if (at + count > end)
            {
                throw new InvalidDataException("CFF: Charstring-Operand abgeschnitten.");
            }
        }
    }

    private static byte[] Reassemble(TrueTypeFont font, byte[] newCff)
    {
        var span = font.Bytes.Span;
        // Ordinal sorting puts the directory tags in ascending byte order, and the table data is
        // laid out in that same order.
        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (string tag in font.TableTags)
        {
            // Tables in TrueTypeSubsetter.DroppedLayoutTables are left out of the output.
            if (TrueTypeSubsetter.DroppedLayoutTables.Contains(tag))
            {
                continue;
            }

            if (tag == "CFF ")
            {
                tables[tag] = newCff;
                continue;
            }

            // A table whose record lies outside the font bytes is left out without an error.
            if (font.TryGetTable(tag, out int offset, out int length) && offset >= 0 && offset + length <= span.Length)
            {
                tables[tag] = span.Slice(offset, length).ToArray();
                if (tag == "head" && length >= 12)
                {
                    // Die Pruefsumme der head-Tabelle zaehlt ihr checkSumAdjustment als 0.
                    BinaryPrimitives.WriteUInt32BigEndian(tables[tag].AsSpan(8), 0);
                }
            }
        }

        int tableCount = tables.Count;
        // The sfnt header is 12 bytes, plus 16 bytes per table record.
        int headerSize = 12 + (tableCount * 16);
        var directory = new Dictionary<string, int>(StringComparer.Ordinal);
        int cursor = headerSize;
        foreach ((string tag, byte[] data) in tables)
        {
            directory[tag] = cursor;
            // Each table starts on a 4-byte boundary; for example, a 13-byte table takes 16 bytes.
            cursor += Align4(data.Length);
        }

        // A new array is zero-filled, so the padding between tables is zero.
        var output = new byte[cursor];
        // The sfnt version tag is taken from the source font.
        span.Slice(0, 4).CopyTo(output);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(4), (ushort)tableCount);
        // For example, 10 tables give entrySelector 3, searchRange 128 and rangeShift 160-128 =
        // 32.
        int entrySelector = (int)Math.Floor(Math.Log2(Math.Max(1, tableCount)));
        int searchRange = (1 << entrySelector) * 16;
        int rangeShift = (tableCount * 16) - searchRange;
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(6), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(8), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(10), (ushort)rangeShift);
        int recordOffset = 12;
        foreach ((string tag, byte[] data) in tables)
        {
            data.CopyTo(output, directory[tag]);
            byte[] tagBytes = Encoding.ASCII.GetBytes(tag);
            tagBytes.CopyTo(output, recordOffset);
            // The checksum covers the unpadded table data. For head it is taken with
            // checkSumAdjustment zeroed, as set above.
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(recordOffset + 4), Checksum(data));
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(recordOffset + 8), (uint)directory[tag]);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(recordOffset + 12), (uint)data.Length);
            recordOffset += 16;
        }

        // The whole-file checksum is taken while head's adjustment field is still 0. The result is
        // written only into the output, not into the stored table copy.
        if (directory.TryGetValue("head", out int headOffset) && headOffset + 12 <= output.Length)
        {
            uint adjustment = 0xB1B0AFBAu - Checksum(output);
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(headOffset + 8), adjustment);
        }

        return output;
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 13 gives 16, and 16 stays 16.
    /// </summary>
    private static int Align4(int n) => (n + 3) & ~3;

    /// <summary>
    /// Sums the data as big-endian uint32 words; 1 to 3 trailing bytes are copied to the start of a
    /// 4-byte buffer and added as one more word.
    /// </summary>
    private static uint Checksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        int i = 0;
        for (; i + 4 <= data.Length; i += 4)
        {
            sum += BinaryPrimitives.ReadUInt32BigEndian(data.Slice(i));
        }

        if (i < data.Length)
        {
            Span<byte> tmp = stackalloc byte[4];
            data.Slice(i).CopyTo(tmp);
            sum += BinaryPrimitives.ReadUInt32BigEndian(tmp);
        }

        return sum;
    }

    /// <summary>
    /// Writes the low offSize bytes of value, most significant first; value 0x0102 with offSize 3
    /// writes 00 01 02.
    /// </summary>
    private static void WriteOffset(int value, ref OffsetWriter writer)
    {
        for (int k = writer.offSize - 1; k >= 0; k--)
        {
            writer.ms.WriteByte((byte)((value >> (k * 8)) & 0xFF));
        }
    }

    /// <summary>
    /// A parsed DICT entry: RawOperands keeps each operand's original bytes so that untouched
    /// entries are re-emitted identically, and IntValues runs parallel, with null for reals.
    /// </summary>
    private sealed class DictEntry
    {
        public int Operator { get; init; }

        public List<byte[]> RawOperands { get; } = new List<byte[]>();

        public List<long?> IntValues { get; } = new List<long?>();
    }

    /// <summary>
    /// Groups the offset width with the stream that WriteOffset writes to.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct OffsetWriter
    {
        public int offSize;

        public MemoryStream ms;
    }
}
