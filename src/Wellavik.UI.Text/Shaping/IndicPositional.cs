namespace Wellavik.UI.Text.Shaping;

/// <summary>
/// Indische Positionsklasse (Unicode-Eigenschaft <c>Indic_Positional_Category</c>).
/// </summary>
public enum IndicPositional : byte
{
    /// <summary>Keine Positionsklasse.</summary>
    None = 0,
    /// <summary>Links.</summary>
    Left = 1,
    /// <summary>Rechts.</summary>
    Right = 2,
    /// <summary>Oben.</summary>
    Top = 3,
    /// <summary>Unten.</summary>
    Bottom = 4,
    /// <summary>Links und rechts.</summary>
    LeftAndRight = 5,
    /// <summary>Oben und unten.</summary>
    TopAndBottom = 6,
    /// <summary>Oben und rechts.</summary>
    TopAndRight = 7,
    /// <summary>Oben und links.</summary>
    TopAndLeft = 8,
    /// <summary>Oben, links und rechts.</summary>
    TopAndLeftAndRight = 9,
    /// <summary>Unten und rechts.</summary>
    BottomAndRight = 10,
    /// <summary>Unten und links.</summary>
    BottomAndLeft = 11,
    /// <summary>Oben, unten und rechts.</summary>
    TopAndBottomAndRight = 12,
    /// <summary>Überkreuzt.</summary>
    Overstruck = 13,
    /// <summary>Visuelle Reihenfolge links.</summary>
    VisualOrderLeft = 14,
    /// <summary>Oben, unten und links.</summary>
    TopAndBottomAndLeft = 15,
}
