using System.IO;

namespace Wellavik.UI.Text.Fonts;

internal static partial class CffSubsetter
{
    /// <summary>
    /// Kodiert Objekte als CFF-INDEX: Anzahl (uint16), bei Anzahl 0 nichts weiter; sonst die kleinste
    /// Offsetgroesse (1–4), die den letzten Offset fasst, Anzahl + 1 Offsets ab 1, dann die Daten.
    /// </summary>
    internal static byte[] EncodeIndex(List<byte[]> items)
    {
        var writer = new OffsetWriter { offSize = 2, ms = new MemoryStream() };
        WriteOffset(items.Count, ref writer);
        if (items.Count == 0)
        {
            return writer.ms.ToArray();
        }

        int last = 1;
        foreach (byte[] item in items)
        {
            last += item.Length;
        }

        writer.offSize = last <= 0xFF ? 1 : last <= 0xFFFF ? 2 : last <= 0xFFFFFF ? 3 : 4;
        writer.ms.WriteByte((byte)writer.offSize);
        int offset = 1;
        WriteOffset(offset, ref writer);
        foreach (byte[] item in items)
        {
            offset += item.Length;
            WriteOffset(offset, ref writer);
        }

        foreach (byte[] item in items)
        {
            writer.ms.Write(item);
        }

        return writer.ms.ToArray();
    }
}
