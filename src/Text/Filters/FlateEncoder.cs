using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Wellavik.UI.Text.Objects;

namespace Wellavik.UI.Text.Filters;

/// <summary>
/// Erzeugt zlib-kompatible FlateDecode-Streams.
/// </summary>
public static class FlateEncoder
{
    /// <summary>
    /// Komprimiert den übergebenen Datenpuffer in einen zlib-kompatiblen Stream.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<byte> data)
    {
        // Ohne Daten schreibt ZLibStream gar nichts; ein zlib-Stream braucht Kopf, leeren Endblock und Adler-32.
        if (data.IsEmpty) return [0x78, 0x9C, 0x03, 0x00, 0x00, 0x00, 0x00, 0x01];
        using MemoryStream output = new();
        using (ZLibStream compression = new(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            compression.Write(data);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Komprimiert ungefilterte Streamdaten und ergänzt eine Kopie des Wörterbuchs um
    /// den Eintrag <c>/Filter /FlateDecode</c>. Ist bereits ein Filter gesetzt,
    /// bleiben die Daten unverändert.
    /// </summary>
    public static PdfStream CompressStream(PdfDictionary baseDictionary, ReadOnlyMemory<byte> raw)
    {
        ArgumentNullException.ThrowIfNull(baseDictionary);

        PdfDictionary dictionary = new();
        foreach (KeyValuePair<string, PdfObject> item in baseDictionary.Entries)
        {
            dictionary[item.Key] = item.Value;
        }

        if (baseDictionary.ContainsKey("Filter"))
        {
            return new PdfStream(dictionary, raw);
        }

        byte[] encoded = Encode(raw.Span);
        dictionary["Filter"] = new PdfName("FlateDecode");
        return new PdfStream(dictionary, encoded);
    }
}
