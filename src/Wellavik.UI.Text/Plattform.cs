namespace Wellavik.UI.Text;

/// <summary>Betriebsplattform.</summary>
public enum Plattform
{
    /// <summary>Unbekannt.</summary>
    Unbekannt = 0,

    /// <summary>Windows.</summary>
    Windows = 1,

    /// <summary>Linux.</summary>
    Linux = 2,

    /// <summary>macOS.</summary>
    MacOS = 3,

    /// <summary>iOS.</summary>
    IOS = 4,

    /// <summary>Android.</summary>
    Android = 5,

    /// <summary>Browser.</summary>
    Browser = 6,
}

/// <summary>Herkunft einer Schrift.</summary>
public enum SchriftHerkunft
{
    /// <summary>Aus dem Projekt.</summary>
    Projekt,

    /// <summary>Aus den Systemschriften.</summary>
    System,
}

/// <summary>Ausrichtung einer Textzeile innerhalb der Textbreite.</summary>
public enum TextAusrichtung
{
    /// <summary>Links.</summary>
    Links,

    /// <summary>Mittig.</summary>
    Mitte,

    /// <summary>Rechts.</summary>
    Rechts,

    /// <summary>Am Anfang.</summary>
    Anfang,

    /// <summary>Am Ende.</summary>
    Ende,
}
