// Stand-in for Wellavik.UI.Media, the rendering layer of the larger program that Wellavik.UI.Text draws into.
// It is not rebuilt here: only the members the library uses, plain enough to let its code run and be checked.
namespace Wellavik.UI.Media;

/// <summary>A point in device-independent pixels.</summary>
public readonly record struct Point(double X, double Y);

/// <summary>An axis-aligned rectangle.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
}

/// <summary>A paint; the stand-in carries nothing but its identity.</summary>
public class Brush
{
}

/// <summary>A run of positioned glyphs of one typeface and size.</summary>
public sealed class GlyphRun(IGlyphTypeface typeface, double size, Point origin, IReadOnlyList<int> glyphs, IReadOnlyList<Point> positions)
{
    public IGlyphTypeface Typeface { get; } = typeface;
    public double Size { get; } = size;
    public Point Origin { get; } = origin;
    public IReadOnlyList<int> Glyphs { get; } = glyphs;
    public IReadOnlyList<Point> Positions { get; } = positions;
}

/// <summary>Records what it is asked to draw, so a caller can see what was drawn.</summary>
public class DrawingContext
{
    public List<(Brush Brush, GlyphRun Run)> Drawn { get; } = [];

    public void DrawGlyphRun(Brush brush, GlyphRun run) => Drawn.Add((brush, run));
}

/// <summary>A typeface as the renderer sees it.</summary>
public interface IGlyphTypeface
{
    int UnitsPerEm { get; }
    double Ascent { get; }
    double Descent { get; }
    double LineGap { get; }
    int GlyphAnzahl { get; }
    int GlyphFuer(int codepoint);
    bool HatZeichen(int codepoint);
    int Vorschub(int glyphId);

    /// <summary>The outline of a glyph in font units, y up.</summary>
    PathGeometry Umriss(int glyphId);
}

/// <summary>How the inside of a path is determined.</summary>
public enum FillRule
{
    EvenOdd,
    NonZero,
}

/// <summary>The kind of a path segment.</summary>
public enum PathSegmentKind
{
    Line,
    Quadratic,
    Cubic,
}

/// <summary>One segment of a figure: its control points and end point.</summary>
public sealed record PathSegment(PathSegmentKind Kind, IReadOnlyList<Point> Points);

/// <summary>A figure: a start point and the segments that follow it.</summary>
public sealed class PathFigure(Point start)
{
    public Point Start { get; } = start;
    public List<PathSegment> Segments { get; } = [];
    public bool IsClosed { get; internal set; }
}

/// <summary>A geometry built by <see cref="PathBuilder"/>; keeps its figures.</summary>
public sealed class PathGeometry(IReadOnlyList<PathFigure> figures, FillRule fillRule)
{
    public IReadOnlyList<PathFigure> Figures { get; } = figures;
    public FillRule FillRule { get; } = fillRule;
}

/// <summary>Builds a <see cref="PathGeometry"/> figure by figure.</summary>
public sealed class PathBuilder
{
    private readonly List<PathFigure> _figures = [];

    public PathBuilder MoveTo(double x, double y)
    {
        _figures.Add(new PathFigure(new Point(x, y)));
        return this;
    }

    public PathBuilder LineTo(double x, double y) => Add(PathSegmentKind.Line, new Point(x, y));

    public PathBuilder QuadraticTo(double cx, double cy, double x, double y)
        => Add(PathSegmentKind.Quadratic, new Point(cx, cy), new Point(x, y));

    public PathBuilder CubicTo(double x1, double y1, double x2, double y2, double x3, double y3)
        => Add(PathSegmentKind.Cubic, new Point(x1, y1), new Point(x2, y2), new Point(x3, y3));

    public PathBuilder Close()
    {
        if (_figures.Count > 0)
        {
            _figures[^1].IsClosed = true;
        }

        return this;
    }

    public PathGeometry Build(FillRule fillRule) => new([.. _figures], fillRule);

    private PathBuilder Add(PathSegmentKind kind, params Point[] points)
    {
        if (_figures.Count == 0)
        {
            MoveTo(0, 0);
        }

        _figures[^1].Segments.Add(new PathSegment(kind, points));
        return this;
    }
}
