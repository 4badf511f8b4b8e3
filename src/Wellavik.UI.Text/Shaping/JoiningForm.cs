namespace Wellavik.UI.Text.Shaping;

/// <summary>Arabische Verbindungsform (OpenType-<c>isol</c>/<c>init</c>/<c>medi</c>/<c>fina</c>-Form).</summary>
public enum JoiningForm : byte
{
    /// <summary>Keine Verbindungsform.</summary>
    None = 0,

    /// <summary>Isoliert.</summary>
    Isolated,

    /// <summary>Anfangsform.</summary>
    Initial,

    /// <summary>Mittelform.</summary>
    Medial,

    /// <summary>Endform.</summary>
    Final,
}
