namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Geometrischer Pfad-Empfänger für Glyph-Konturen.
/// </summary>
internal interface IGlyphOutlineSink
{
    /// <summary>Beginnt eine Kontur.</summary>
    /// <param name="x">X-Position.</param>
    /// <param name="y">Y-Position.</param>
    void MoveTo(double x, double y);

    /// <summary>Zieht eine gerade Linie.</summary>
    /// <param name="x">X-Position.</param>
    /// <param name="y">Y-Position.</param>
    void LineTo(double x, double y);

    /// <summary>Zieht eine kubische Bézier-Teilstrecke mit zwei Steuerpunkten.</summary>
    void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3);
}

/// <summary>
/// Pfad-Empfänger, der zusätzlich quadratische Bézier-Teilstrecken annimmt.
/// </summary>
internal interface IQuadraticGlyphOutlineSink : IGlyphOutlineSink
{
    /// <summary>Zieht eine quadratische Bézier-Teilstrecke.</summary>
    /// <param name="cx">Steuerpunkt-X.</param>
    /// <param name="cy">Steuerpunkt-Y.</param>
    /// <param name="x">Endpunkt-X.</param>
    /// <param name="y">Endpunkt-Y.</param>
    void QuadraticTo(double cx, double cy, double x, double y);
}
