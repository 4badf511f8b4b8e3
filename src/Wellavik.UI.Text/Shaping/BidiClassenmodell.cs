namespace Wellavik.UI.Text.Shaping;

/// <summary>
/// Bidirektionale Klasse (UAX #9).
/// </summary>
public enum BidiClass : byte
{
    /// <summary>Starkes Links-nach-rechts.</summary>
    L,

    /// <summary>Starkes Rechts-nach-links.</summary>
    R,

    /// <summary>Starkes arabisches Rechts-nach-links.</summary>
    AL,

    /// <summary>Europäische Ziffer.</summary>
    EN,

    /// <summary>Europäisches Trennzeichen.</summary>
    ES,

    /// <summary>Europäisches Abschlusszeichen.</summary>
    ET,

    /// <summary>Arabische Ziffer.</summary>
    AN,

    /// <summary>Gemeinsames Trennzeichen.</summary>
    CS,

    /// <summary>Nicht-raumgreifendes Zeichen.</summary>
    NSM,

    /// <summary>Begrenzungsneutral.</summary>
    BN,

    /// <summary>Absatztrenner.</summary>
    B,

    /// <summary>Segmenttrenner.</summary>
    S,

    /// <summary>Leerraum.</summary>
    WS,

    /// <summary>Sonstiges neutrales Zeichen.</summary>
    ON,

    /// <summary>Einbettung nach links (explizit).</summary>
    LRE,

    /// <summary>Überschreibung nach links (explizit).</summary>
    LRO,

    /// <summary>Einbettung nach rechts (explizit).</summary>
    RLE,

    /// <summary>Überschreibung nach rechts (explizit).</summary>
    RLO,

    /// <summary>Einbettungen beenden (explizit).</summary>
    PDF,

    /// <summary>Isolat nach links (explizit).</summary>
    LRI,

    /// <summary>Isolat nach rechts (explizit).</summary>
    RLI,

    /// <summary>Erstes starkes Isolat (explizit).</summary>
    FSI,

    /// <summary>Isolat beenden (explizit).</summary>
    PDI,
}
