namespace Wellavik.UI.Text.Shaping;

/// <summary>
/// Verbindungstyp (Unicode-Eigenschaftsdatei <c>ArabicShaping.txt</c>).
/// </summary>
public enum JoiningType : byte
{
    /// <summary>Nicht verbindend.</summary>
    NonJoining,

    /// <summary>Rechtsverbindend.</summary>
    RightJoining,

    /// <summary>Linksverbindend.</summary>
    LeftJoining,

    /// <summary>Doppelverbindend.</summary>
    DualJoining,

    /// <summary>Verbindungsauslösend (z. B. Tatweel).</summary>
    JoinCausing,

    /// <summary>Transparent (bei der Verbindungsentscheidung übergangen).</summary>
    Transparent,
}
