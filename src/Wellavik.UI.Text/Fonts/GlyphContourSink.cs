using System.Collections.Generic;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// A flattening <see cref="IGlyphOutlineSink" />: every curve becomes a fixed number of
/// straight segments (no adaptive subdivision - error isn't bounded by tolerance,
/// only segment count). Collects the flattened
/// outline as a list of polylines - one per contour, in font units, no transform
/// applied yet - ready for a scanline rasterizer's edge table.
/// </summary>
internal sealed class GlyphContourSink : IGlyphOutlineSink
{
    /// <summary>Straight segments a single flattened curve is approximated with.</summary>
    private const int CurveSegments = 24;

    /// <summary>The current in-progress contour; MoveTo starts a new one, every
    /// LineTo/CurveTo appends to it.</summary>
    private List<(double X, double Y)>? _current;

    private double _x, _y;

    /// <summary>All contours collected so far, in the order they were drawn - font-unit
    /// coordinates, Y-up (TrueType's own orientation), no scaling/rounding applied yet.</summary>
    public IReadOnlyList<IReadOnlyList<(double X, double Y)>> Contours => _contours;

    private readonly List<List<(double X, double Y)>> _contours = new();

    /// <inheritdoc />
    public void MoveTo(double x, double y)
    {
        _current = [(x, y)];
        _contours.Add(_current);
        _x = x;
        _y = y;
    }

    /// <inheritdoc />
    public void LineTo(double x, double y)
    {
        _current?.Add((x, y));
        _x = x;
        _y = y;
    }

    /// <inheritdoc />
    public void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        if (_current is null)
        {
            return;
        }

        double x0 = _x, y0 = _y;

        // Cubic Bezier from (_x, _y) to (x3, y3), sampled at CurveSegments evenly
        // spaced T values starting after T=0 (the current point, already pushed).
        for (int i = 1; i <= CurveSegments; i++)
        {
            double t = (double)i / CurveSegments;
            double mt = 1.0 - t;
            double px = (mt * mt * mt * x0) + (3.0 * mt * mt * t * x1) + (3.0 * mt * t * t * x2) + (t * t * t * x3);
            double py = (mt * mt * mt * y0) + (3.0 * mt * mt * t * y1) + (3.0 * mt * t * t * y2) + (t * t * t * y3);
            _current.Add((px, py));
        }

        _x = x3;
        _y = y3;
    }
}
