namespace Wellavik.UI.Text.Writer;

/// <summary>
/// Kapselt die Verschlüsselung von PDF-Zeichenketten und -Strömen je Indirektobjekt.
/// </summary>
public interface IPdfEncryptor
{
    /// <summary>Verschlüsselt die Bytes einer PDF-Zeichenkette mit Nummer/Generation des umschließenden Indirektobjekts.</summary>
    byte[] EncryptString(System.ReadOnlySpan<byte> data, int objectNumber, int generation);

    /// <summary>Verschlüsselt einen PDF-Strom-Inhalt mit Nummer/Generation des umschließenden Indirektobjekts.</summary>
    byte[] EncryptStream(System.ReadOnlySpan<byte> data, int objectNumber, int generation);
}
