namespace Wellavik.UI.Text.Objects;

/// <summary>
/// Kennzeichnet eine indizierte PDF-Datenstruktur über Objektnummer und Generation.
/// </summary>
public readonly record struct PdfObjectId(int Number, int Generation)
{
    public override string ToString() => $"{Number} {Generation} R";
}

/// <summary>
/// Stellt einen indirekten PDF-Objektverweis dar.
/// </summary>
public sealed class PdfReference : PdfObject
{
    public PdfReference(PdfObjectId id) => Id = id;

    public PdfReference(int number, int generation) : this(new PdfObjectId(number, generation))
    {
    }

    /// <summary>
    /// Enthält den referenzierten indirekten Objektbezeichner.
    /// </summary>
    public PdfObjectId Id { get; }

    public override string ToString() => Id.ToString();
}
