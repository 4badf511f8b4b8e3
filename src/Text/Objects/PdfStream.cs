using System;

namespace Wellavik.UI.Text.Objects;

/// <summary>
/// Stellt ein PDF-Stream-Objekt bestehend aus Stream-Wörterbuch und Rohdaten dar.
/// </summary>
public sealed class PdfStream : PdfObject
{
    public PdfStream(PdfDictionary dictionary, ReadOnlyMemory<byte> rawData)
    {
        Dictionary = dictionary;
        RawData = rawData;
    }

    /// <summary>
    /// Enthält die dem Stream zugeordneten Attribute.
    /// </summary>
    public PdfDictionary Dictionary { get; }
    /// <summary>
    /// Enthält den unveränderten Stream-Datenpuffer.
    /// </summary>
    public ReadOnlyMemory<byte> RawData { get; }
}
