namespace Wellavik.UI.Text;

/// <summary>Umbruchklasse eines Absatzes bzw. einer Zeile.</summary>
public enum Umbruch : byte
{
    /// <summary>Kein Umbruch erlaubt.</summary>
    Keiner = 0,

    /// <summary>Zeilenumbruch erlaubt.</summary>
    Erlaubt = 1,

    /// <summary>Zwangsumbruch.</summary>
    Pflicht = 2,
}
