using System;

namespace Wellavik.UI.Text.Objects;

/// <summary>
/// Stellt einen PDF-String als Rohbytefolge mit Kennzeichnung literaler oder
/// hexadezimaler Codierung dar.
/// </summary>
public sealed class PdfString : PdfObject
{
    public PdfString(ReadOnlyMemory<byte> bytes, bool isHex)
    {
        Bytes = bytes;
        IsHex = isHex;
    }

    /// <summary>
    /// Enthält den dekodierten PDF-String-Inhalt.
    /// </summary>
    public ReadOnlyMemory<byte> Bytes { get; }
    /// <summary>
    /// Gibt an, ob der String in hexadezimaler Codierung vorlag.
    /// </summary>
    public bool IsHex { get; }
    public override string ToString() => $"PdfString[{Bytes.Length} bytes]";
}
