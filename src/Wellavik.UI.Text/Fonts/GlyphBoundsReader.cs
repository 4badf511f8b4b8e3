/*
 * Computes glyph bounding boxes for a TrueTypeFont and can also feed glyph outlines to a sink.
 * When the reader is created, it chooses between TrueType glyf data and CFF Type 2 charstrings.
 * For glyf fonts, bounds come straight from each glyph header. Outlines are decoded from the point
 * data, with composite glyphs walked recursively and their component matrices chained. For CFF
 * fonts, Create parses the header, the INDEX structures and the DICTs once into offset tables,
 * adding per-FD local subroutines and an FDSelect map for CID-keyed fonts. Each query then runs a
 * small charstring interpreter that tracks exact extents, curve extrema included, and can forward
 * the path to a sink at the same time. Per-query state lives in a fresh CharStringState and
 * BoundsAccumulator, and the only mutable field is the concurrent points cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Liest die exakten Glyph-Ausmasse direkt aus den Glyph-Programmen.
/// </summary>
public sealed class GlyphBoundsReader
{
    /// <summary>
    /// Maximale Rekursionstiefe bei zusammengesetzten Glyphen.
    /// </summary>
    private const int MaxDepth = 10;
    /// <summary>
    /// Obergrenze fuer die Operationen eines einzelnen Programms.
    /// </summary>
    private const int MaxOperations = 100_000;

    /// <summary>
    /// Source of glyph count, raw bytes, glyf locations and tables; every glyf read goes through
    /// its Bytes span.
    /// </summary>
    private readonly TrueTypeFont _font;
    /// <summary>
    /// Chosen once in the constructors: false routes TryGetBounds, TryGetExactBounds and
    /// TryGetOutline to the glyf readers, true routes them to the charstring interpreter.
    /// </summary>
    private readonly bool _isCff;

    /// <summary>
    /// Bereits ermittelte Glyph-Punkte je Glyph und Rekursionstiefe.
    /// </summary>
    private readonly ConcurrentDictionary<(int GlyphId, int Depth), List<(double X, double Y)>?> _glyphPoints = new();

    // ----- CFF -------------------------------------------------------------

    /// <summary>
    /// Globaler oder lokaler Subroutinen-Index.
    /// </summary>
    private readonly (int Offset, int Length)[] _globalSubrs = Array.Empty<(int, int)>();

    /// <summary>
    /// Local subroutines of a plain CFF font, taken from the Top DICT's Private DICT; empty for
    /// glyf readers and for CID-keyed fonts, where NeuerZustand picks per-FD lists instead.
    /// </summary>
    private readonly (int Offset, int Length)[] _localSubrs = Array.Empty<(int, int)>();
    /// <summary>
    /// Index bias added to the callgsubr operand, derived from the global subroutine count by Bias.
    /// </summary>
    private readonly int _globalBias;
    private readonly int _localBias;

    /// <summary>
    /// One (offset, length) entry per glyph into _cff, so the glyph id is used directly as the
    /// index; glyph ids at or past its length yield false in the CFF paths.
    /// </summary>
    private readonly (int Offset, int Length)[] _charStrings = Array.Empty<(int, int)>();

    /// <summary>
    /// Die gesamte CFF-Tabelle.
    /// </summary>
    private readonly byte[] _cff = Array.Empty<byte>();

    /// <summary>
    /// Lokale Unterprogramme je FD-Gruppe bei CID-keyed Schriftarten.
    /// </summary>
    /// <remarks>
    /// <c>null</c> bei normalen CFF-Schriften; bei CID-keyed Schriftarten bleibt
    /// <c>_localSubrs</c> leer.
    /// </remarks>
    private readonly (int Offset, int Length)[][]? _fdLocalSubrs;

    /// <summary>
    /// Bias je FD-Gruppe.
    /// </summary>
    private readonly int[]? _fdBias;

    /// <summary>
    /// FD-Gruppe je Glyph.
    /// </summary>
    private readonly byte[]? _fdSelect;

    /// <summary>
    /// glyf reader: _isCff stays false and all CFF tables stay empty.
    /// </summary>
    private GlyphBoundsReader( TrueTypeFont font )
    {
        _font = font;
    }

    /// <summary>
    /// Plain CFF reader; both biases are computed here from the subroutine counts so that each call
    /// only adds them.
    /// </summary>
    private GlyphBoundsReader(
        TrueTypeFont font, byte[] cff, ( int Offset, int Length )[] charStrings,
        ( int Offset, int Length )[] globalSubrs, ( int Offset, int Length )[] localSubrs )
    {
        _font = font;
        _isCff = true;
        _cff = cff;
        _charStrings = charStrings;
        _globalSubrs = globalSubrs;
        _localSubrs = localSubrs;
        _globalBias = Bias( globalSubrs.Length );
        _localBias = Bias( localSubrs.Length );
    }

    /// <summary>
    /// CID-keyed Schriftart mit <c>FDSelect</c>.
    /// </summary>
    private GlyphBoundsReader(
        TrueTypeFont font, byte[] cff, ( int Offset, int Length )[] charStrings,
        ( int Offset, int Length )[] globalSubrs,
        ( int Offset, int Length )[][] fdLocalSubrs, byte[] fdSelect )
        : this( font, cff, charStrings, globalSubrs, Array.Empty<( int, int )>() )
    {
        _fdLocalSubrs = fdLocalSubrs;
        // One bias per FD group, computed from the size of that group's local subroutine list, so
        // a glyph in group 2 uses Bias(fdLocalSubrs[2].Length).
        _fdBias = new int[ fdLocalSubrs.Length ];

        for ( var i = 0; i < fdLocalSubrs.Length; i++ )
            _fdBias[ i ] = Bias( fdLocalSubrs[ i ].Length );

        _fdSelect = fdSelect;
    }

    /// <summary>
    /// Erzeugt den Anfangszustand fuer das CharString-Programm eines Glyphs.
    /// </summary>
    /// <remarks>
    /// Bei CID-keyed Schriftarten kommen die lokalen Unterprogramme aus der FD-Gruppe des Glyphs.
    /// </remarks>
    private CharStringState NeuerZustand( int glyphId )
    {
        // Starts from the plain-CFF local subroutines; for CID-keyed fonts these are empty and are
        // replaced below when the glyph's FD group exists.
        var state = new CharStringState { LocalSubrs = _localSubrs, LocalBias = _localBias };

        if ( _fdLocalSubrs is { } fdLocalSubrs && _fdSelect is { } fdSelect && _fdBias is { } fdBias )
        {
            // Glyphs beyond the FDSelect table fall back to group 0, the same default that
            // CreateCid fills in for unlisted glyphs.
            var fd = glyphId >= fdSelect.Length ? 0 : fdSelect[ glyphId ];

            // An FD number at or past the FDArray size keeps the empty local list, so any callsubr
            // in that glyph then throws and the query returns false.
            if ( fd < fdLocalSubrs.Length )
            {
                state.LocalSubrs = fdLocalSubrs[ fd ];
                state.LocalBias = fdBias[ fd ];
            }
        }

        return state;
    }

    /// <summary>
    /// Erzeugt einen neuen Reader.
    /// </summary>
    /// <param name="font">Die auszuwertende Schriftart.</param>
    /// <returns>Der erzeugte Reader.</returns>
    public static GlyphBoundsReader Create( TrueTypeFont font )
    {
        ArgumentNullException.ThrowIfNull( font );

        // Fonts without CFF outlines get the glyf reader and never touch CFF parsing.
        if ( !font.HasCffOutlines )
            return new( font );

        try
        {
            // Any InvalidDataException from the header, INDEX, DICT or FDSelect parsing reaches
            // the catch below.
            return CreateCff( font );
        }
        catch ( InvalidDataException )
        {
            // Nicht lesbare CFF-Daten gelten wie fehlende CFF-Umrisse.
            return new( font );
        }
    }

    /// <summary>
    /// Liefert die Boundingbox.
    /// </summary>
    /// <param name="glyphId">Der zugehörige Glyph-Bezeichner.</param>
    /// <param name="bounds">Die Begrenzung des Glyphs in Schriftbildkoordinaten.</param>
    /// <returns>
    /// <c>true</c>, wenn ein Wert ermittelt werden konnte; andernfalls <c>false</c>.
    /// </returns>
    public bool TryGetBounds( int glyphId, out GlyphBounds bounds )
    {
        bounds = default;

        // Rejects ids outside the font before either backend reads location or charstring tables.
        if ( glyphId < 0 || glyphId >= _font.GlyphCount )
            return false;

        // glyf bounds come from the glyph header, so they are whatever the font stored there; CFF
        // bounds are computed from the charstring and then rounded to even.
        if ( !_isCff )
            return TryGetGlyfBounds( glyphId, out bounds );

        return TryGetCffBounds( glyphId, out bounds );
    }

    /// <summary>
    /// Speist die Glyph-Kontur in den gegebenen Pfad ein.
    /// </summary>
    /// <param name="glyphId">Der zugehörige Glyph-Bezeichner.</param>
    /// <param name="sink">Die Zeichenfläche, die die Umrisse aufnimmt.</param>
    /// <returns><c>true</c>, wenn ein Wert ermittelt werden konnte; andernfalls <c>false</c>.</returns>
    internal bool TryGetOutline( int glyphId, IGlyphOutlineSink sink )
    {
        if ( glyphId < 0 || glyphId >= _font.GlyphCount )
            return false;

        if ( !_isCff )
        {
            try
            {
                // Starts with the identity matrix (a=1, b=0, c=0, d=1) and no offset at depth 0;
                // composite components multiply their own matrices onto this.
                return FeedGlyf( glyphId, sink, 1, 0, 0, 1, 0, 0, 0 );
            }
            catch ( InvalidDataException )
            {
                return false;
            }
        }

        // CFF fonts can declare fewer charstrings than the font's glyph count, so those ids have
        // no outline.
        if ( glyphId >= _charStrings.Length )
            return false;

        try
        {
            // Setting Path makes the accumulator forward every move, line and curve to the sink
            // while it still tracks extents; the result is true only if at least one point was
            // emitted.
            var acc = new BoundsAccumulator { Path = sink };
            var state = NeuerZustand( glyphId );
            var code = _charStrings[ glyphId ];
            // A fresh state per call means the position, width flag, stem count and operation
            // counter never leak between glyphs.
            Interpret( code.Offset, code.Length, acc, state, 0 );

            return acc.HasInk;
        }
        catch ( Exception ex ) when ( ex is InvalidDataException or ArgumentOutOfRangeException )
        {
            return false;
        }
    }

    /// <summary>
    /// Speist die Kontur eines <c>glyf</c>-Glyphs in den gegebenen Pfad ein.
    /// </summary>
    /// <remarks>
    /// Zusammengesetzte TrueType-Glyphs bestehen aus mehreren einfachen Konturen, die in einem
    /// gemeinsamen Pfad enden muessen. Sie laufen deshalb in <see cref="FeedComposite"/>.
    /// </remarks>
    /// <param name="glyphId">Der zugehörige Glyph-Bezeichner.</param>
    /// <param name="sink">Die Zeichenfläche, die die Umrisse aufnimmt.</param>
    /// <param name="a">Skalierungs-Anteil der transformierten Punkte.</param>
    /// <param name="b">Der zugehörige Wert b.</param>
    /// <param name="c">Der zugehörige Wert c.</param>
    /// <param name="d">Der zugehörige Wert d.</param>
    /// <param name="dx">Verschiebung in X-Richtung.</param>
    /// <param name="dy">Verschiebung in Y-Richtung.</param>
    /// <param name="depth">Die aktuelle Rekursionstiefe.</param>
    /// <returns><c>true</c>, wenn die Aktion gelingt; andernfalls <c>false</c>.</returns>
    private bool FeedGlyf(
        int glyphId, IGlyphOutlineSink sink,
        double a, double b, double c, double d, double dx, double dy, int depth )
    {
        // The depth limit stops composite cycles, for example a glyph that lists itself as a
        // component, after MaxDepth nested calls.
        if ( depth > MaxDepth || glyphId < 0 || glyphId >= _font.GlyphCount )
            return false;

        // Ten bytes is the glyf header: contour count plus xMin, yMin, xMax, yMax, each 16 bits
        // big-endian.
        if ( !_font.TryGlyphLocation( glyphId, out var off, out var len ) || len < 10 )
            return false;

        var span = _font.Bytes.Span;

        if ( off < 0 || off + 10 > span.Length )
            return false;

        // Reads a signed big-endian 16-bit value; a negative count such as 0xFFFF becomes -1 and
        // marks a composite glyph.
        var numberOfContours = (short) ( ( span[ off ] << 8 ) | span[ off + 1 ] );

        return numberOfContours >= 0
            ? FeedSimpleGlyf( off, len, numberOfContours, sink, a, b, c, d, dx, dy )
            : FeedComposite( off, len, sink, a, b, c, d, dx, dy, depth );
    }

    /// <summary>
    /// Speist die Konturen eines einfachen <c>glyf</c>-Glyphs in den Pfad ein.
    /// </summary>
    private bool FeedSimpleGlyf(
        int off, int len, int numberOfContours, IGlyphOutlineSink sink,
        double a, double b, double c, double d, double dx, double dy )
    {
        // Decoding fails as a whole if any array would run past the glyph's length, so a truncated
        // glyph feeds nothing.
        if ( !TryDecodeSimple( off, len, numberOfContours, out var endPts, out var flags, out var xs, out var ys ) )
            return false;

        var count = xs.Length;

        var fed = false;
        var start = 0;

        // endPts gives the last point index of each contour; contour k covers start..endPts[k],
        // and start moves one past it for the next contour.
        for ( var k = 0; k < numberOfContours; k++ )
        {
            var end = endPts[ k ];

            // Stops at the first contour whose end lies before its start or past the decoded point
            // count, keeping the contours already fed.
            if ( end < start || end >= count )
                break;

            // Each point maps as x' = a*x + c*y + dx, y' = b*x + d*y + dy; with the identity
            // matrix a point (100, 200) stays (100, 200).
            EmitContour(
                sink, xs, ys, flags, start, end,
                ( px, py ) => ( a * px + c * py + dx, b * px + d * py + dy ) );

            fed = true;
            start = end + 1;
        }

        return fed;
    }

    /// <summary>
    /// Dekodiert den <c>glyf</c>-Kopf und die einfachen Kontur-Punkte eines Glyphs.
    /// </summary>
    /// <returns>
    /// <c>true</c>, wenn ein Wert ermittelt werden konnte; andernfalls <c>false</c>.
    /// </returns>
    private bool TryDecodeSimple(
        int off, int len, int numberOfContours,
        out int[] endPts, out byte[] flags, out int[] xs, out int[] ys )
    {
        endPts = Array.Empty<int>();
        flags = Array.Empty<byte>();
        xs = Array.Empty<int>();
        ys = Array.Empty<int>();

        var span = _font.Bytes.Span;
        var end = off + len;
        var p = off + 10;

        // Contour end indices are unsigned 16-bit values following the 10-byte header; each read
        // is checked against the glyph end first.
        endPts = new int[ numberOfContours ];

        for ( var k = 0; k < numberOfContours; k++ )
        {
            if ( p + 2 > end )
                return false;

            endPts[ k ] = ( span[ p ] << 8 ) | span[ p + 1 ];
            p += 2;
        }

        // The point count is the last end index plus one, so endPts {3, 7} gives 8 points; zero
        // contours yields 0, and the check below rejects that.
        var count = numberOfContours == 0 ? 0 : endPts[ ^ 1 ] + 1;

        // The 20,000 cap bounds the three arrays allocated below for damaged or hostile point
        // counts.
        if ( count <= 0 || count > 20_000 )
            return false;

        if ( p + 2 > end )
            return false;

        // Hinting instructions are not needed for geometry, so their length is read only to skip
        // over them.
        var instructionLength = ( span[ p ] << 8 ) | span[ p + 1 ];
        p += 2 + instructionLength;

        if ( p > end )
            return false;

        flags = new byte[ count ];

        // Flags are run-length coded; i advances inside the body, once for the flag itself and
        // once per repeat.
        for ( var i = 0; i < count; )
        {
            if ( p >= end )
                return false;

            var f = span[ p++ ];
            flags[ i++ ] = f;

            // Wiederholungsflag
            if ( ( f & 0x08 ) != 0 )
            {
                if ( p >= end )
                    return false;

                // The repeat byte copies the flag that many extra times, capped at the point
                // count; flag 0x09 followed by 3 therefore fills four entries.
                var repeat = span[ p++ ];

                for ( var r = 0; r < repeat && i < count; r++ )
                    flags[ i++ ] = f;
            }
        }

        xs = new int[ count ];
        var cx = 0;

        for ( var i = 0; i < count; i++ )
        {
            var f = flags[ i ];

            // Flag 0x02 means a one-byte delta whose sign is chosen by 0x10 (set = positive), so
            // byte 5 with 0x12 adds +5 and with 0x02 alone adds -5.
            if ( ( f & 0x02 ) != 0 )
            {
                if ( p >= end )
                    return false;

                var value = span[ p++ ];
                cx += ( f & 0x10 ) != 0 ? value : -value;
            }
            else if ( ( f & 0x10 ) == 0 )
            {
                if ( p + 2 > end )
                    return false;

                // Otherwise a signed 16-bit delta follows; coordinates are absolute after
                // accumulation, starting from 0 at the first point.
                cx += (short) ( ( span[ p ] << 8 ) | span[ p + 1 ] );
                p += 2;
            }

            xs[ i ] = cx;
        }

        ys = new int[ count ];
        var cy = 0;

        for ( var i = 0; i < count; i++ )
        {
            var f = flags[ i ];

            // Same scheme as for x, using 0x04 for a one-byte delta and 0x20 for positive or
            // same-as-previous; the y deltas start right after the last x byte.
            if ( ( f & 0x04 ) != 0 )
            {
                if ( p >= end )
                    return false;

                var value = span[ p++ ];
                cy += ( f & 0x20 ) != 0 ? value : -value;
            }
            else if ( ( f & 0x20 ) == 0 )
            {
                if ( p + 2 > end )
                    return false;

                cy += (short) ( ( span[ p ] << 8 ) | span[ p + 1 ] );
                p += 2;
            }

            ys[ i ] = cy;
        }

        return true;
    }

    /// <summary>
    /// Gibt eine Kontur als Linien und quadratische Kurven an den Pfad weiter.
    /// </summary>
    private static void EmitContour(
        IGlyphOutlineSink sink, int[] xs, int[] ys, byte[] flags, int start, int end,
        Func<double, double, (double, double)> transform )
    {
        // n is the number of points in this contour; all lookups below use index modulo n, so the
        // walk wraps back to the contour's first point.
        var n = end - start + 1;

        if ( n <= 0 )
            return;

        // The outline starts at the first on-curve point if there is one, so the pen never starts
        // on a control point.
        var firstOn = -1;

        for ( var i = 0; i < n; i++ )
        {
            if ( IstOn( i ) )
            {
                firstOn = i;
                break;
            }
        }

        (double, double) startPoint;
        int first;

        if ( firstOn >= 0 )
        {
            startPoint = Punkt( firstOn );
            first = firstOn;
        }
        else
        {
            // A contour made only of off-curve points has an implied on-curve point between each
            // pair; the midpoint of the last and first points serves as the start.
            var (ax, ay) = Punkt( 0 );
            var (bx, by) = Punkt( n - 1 );

            startPoint = ( ( ax + bx ) / 2, ( ay + by ) / 2 );
            first = 0;
        }

        sink.MoveTo( startPoint.Item1, startPoint.Item2 );

        var current = startPoint;
        // shift skips the start point itself; the loop still visits n points, so its last index
        // wraps to firstOn and closes the contour onto the start point.
        var shift = firstOn >= 0 ? 1 : 0;

        for ( var i = 0; i < n; i++ )
        {
            // Example with points A(on), B(off), C(on): first=0, shift=1, so the loop visits
            // indices 1, 2 and 3, and index 3 wraps to A.
            var index = first + shift + i;
            var (pointX, pointY) = Punkt( index );

            if ( IstOn( index ) )
            {
                sink.LineTo( pointX, pointY );
                current = ( pointX, pointY );
                continue;
            }

            // An off-curve point is a quadratic control; the segment ends at the next point if
            // that one is on-curve, otherwise at the implied midpoint between the two controls.
            var (nextX, nextY) = Punkt( index + 1 );
            var nextOn = IstOn( index + 1 );

            // For controls (0,0) and (10,20) back to back, the curve ends at (5,10), and the next
            // control then starts from there.
            var segmentEnd = nextOn
                ? ( nextX, nextY )
                : ( ( pointX + nextX ) / 2, ( pointY + nextY ) / 2 );

            QuadTo( sink, current, ( pointX, pointY ), segmentEnd );
            current = segmentEnd;

            // When the segment ended on the next on-curve point, that point is consumed here so it
            // is not drawn again as a LineTo.
            if ( nextOn )
                i++;
        }

        // Reads bit 0x01, the on-curve flag, of the point at the wrapped index.
        bool IstOn( int index )
            => ( flags[ start + ( index % n ) ] & 0x01 ) != 0;

        (double, double) Punkt( int index )
        {
            // Wrapping lets index n-1 look ahead to index n, which is point 0 of the contour.
            var i = start + ( index % n );
            return transform( xs[ i ], ys[ i ] );
        }
    }

    /// <summary>
    /// Uebergibt das Kurvenstueck.
    /// </summary>
    private static void QuadTo(
        IGlyphOutlineSink sink, (double X, double Y) p0, (double X, double Y) ctrl, (double X, double Y) p1 )
    {
        // Sinks that accept quadratic segments get the control and end point unchanged; the
        // current point is implied by the sink's own path state.
        if ( sink is IQuadraticGlyphOutlineSink quadratic )
        {
            quadratic.QuadraticTo( ctrl.X, ctrl.Y, p1.X, p1.Y );
            return;
        }

        // Anhebung der quadratischen Kurve.
        var c1x = p0.X + 2.0 / 3.0 * ( ctrl.X - p0.X );
        // Exact degree elevation: each cubic control lies two thirds of the way from an end to the
        // quadratic control, so p0=(0,0), ctrl=(3,3), p1=(6,0) give (2,2) and (4,2).
        var c1y = p0.Y + 2.0 / 3.0 * ( ctrl.Y - p0.Y );
        var c2x = p1.X + 2.0 / 3.0 * ( ctrl.X - p1.X );
        var c2y = p1.Y + 2.0 / 3.0 * ( ctrl.Y - p1.Y );

        sink.CurveTo( c1x, c1y, c2x, c2y, p1.X, p1.Y );
    }

    /// <summary>
    /// Speist die zusammengesetzten Glyphen in den gegebenen Pfad ein.
    /// </summary>
    private bool FeedComposite(
        int off, int len, IGlyphOutlineSink sink,
        double a, double b, double c, double d, double dx, double dy, int depth )
    {
        var fed = false;

        // Each component record carries its glyph id, 2x2 matrix and offset; point-matched offsets
        // are already resolved to coordinates by ResolveComponents.
        foreach (var (glyphId, sa, sb, sc, sd, ox, oy) in ResolveComponents( off, len, depth ))
        {
            // Komponenten-Transformation mit der aeusseren Transformation verketten.
            var ea = a * sa + c * sb;
            // Composes outer times component, so with outer scale 2 (a=d=2) and component offset
            // (10,0), the component is scaled by 2 and shifted by (20,0) plus the outer offset.
            var eb = b * sa + d * sb;
            var ec = a * sc + c * sd;
            var ed = b * sc + d * sd;
            var edx = a * ox + c * oy + dx;
            var edy = b * ox + d * oy + dy;

            // A component that fails, for example past the depth limit, is skipped; the composite
            // still counts as fed if any component produced a contour.
            if ( FeedGlyf( glyphId, sink, ea, eb, ec, ed, edx, edy, depth + 1 ) )
                fed = true;
        }

        return fed;
    }

    /// <summary>
    /// Die einfachen Glyphs eines zusammengesetzten <c>glyf</c>-Eintrags und ihre Komponenten-
    /// Transformation in Schriftbildkoordinaten, rekursiv aufgeloest.
    /// </summary>
    internal IReadOnlyList<(int GlyphId, double A, double B, double C, double D, double Ox, double Oy)> ResolveComposite( int glyphId )
    {
        // Only composite glyphs produce entries; invalid ids, short entries and simple glyphs all
        // give an empty list.
        if ( glyphId < 0 || glyphId >= _font.GlyphCount ||
             !_font.TryGlyphLocation( glyphId, out var off, out var len ) ||
             len < 10 )
        {
            return Array.Empty<( int, double, double, double, double, double, double )>();
        }

        var span = _font.Bytes.Span;

        if ( off < 0 || off + 10 > span.Length )
            return new List<( int, double, double, double, double, double, double )>();

        var numberOfContours = (short) ( ( span[ off ] << 8 ) | span[ off + 1 ] );

        if ( numberOfContours >= 0 )
            return new List<( int, double, double, double, double, double, double )>();

        // Each entry is one component record of this glyph in file order, with its matrix and its
        // offset in the composite's coordinate space.
        return ResolveComponents( off, len, 0 );
    }

    /// <summary>
    /// Loest die Komponenten eines zusammengesetzten <c>glyf</c>-Eintrags rekursiv auf.
    /// </summary>
    private List<( int GlyphId, double A, double B, double C, double D, double Ox, double Oy )> ResolveComponents(
        int off, int len, int depth )
    {
        // Parsing stops at the first truncated record, returning the components read so far rather
        // than throwing.
        var parts = new List<( int GlyphId, double A, double B, double C, double D, double Ox, double Oy )>();

        var span = _font.Bytes.Span;
        // end is clamped to the font buffer, so a location that claims more bytes than exist
        // cannot be read past.
        var end = Math.Min( off + len, span.Length );
        var p = off + 10;

        // Punkte der bereits ermittelten Komponenten fuer die Ausrichtung ueber Punktpaare.
        List<(double X, double Y)>? bereit = null;
        int flags;

        do
        {
            if ( p + 4 > end )
                break;

            // Every record starts with a 16-bit flags word and a 16-bit component glyph index.
            flags = ( span[ p ] << 8 ) | span[ p + 1 ];
            var glyphIndex = ( span[ p + 2 ] << 8 ) | span[ p + 3 ];
            p += 4;

            double ox, oy;
            int arg1, arg2;

            // Argumente als 16-Bit-Werte
            if ( ( flags & 0x0001 ) != 0 )
            {
                if ( p + 4 > end )
                    break;

                // The same two argument bytes are read twice: signed as x/y offsets, and unsigned
                // as point numbers for point matching; flag 0x0002 decides which reading is used.
                ox = (short) ( ( span[ p ] << 8 ) | span[ p + 1 ] );
                oy = (short) ( ( span[ p + 2 ] << 8 ) | span[ p + 3 ] );
                arg1 = ( span[ p ] << 8 ) | span[ p + 1 ];
                arg2 = ( span[ p + 2 ] << 8 ) | span[ p + 3 ];
                p += 4;
            }
            else
            {
                if ( p + 2 > end )
                    break;

                ox = (sbyte) span[ p ];
                oy = (sbyte) span[ p + 1 ];
                arg1 = span[ p ];
                arg2 = span[ p + 1 ];
                p += 2;
            }

            // Without a transform flag the component is placed unscaled; the three flags below are
            // tried in order 0x0008, 0x0040, 0x0080 and at most one applies.
            var a = 1.0; var b = 0.0; var c = 0.0; var d = 1.0;

            if ( ( flags & 0x0008 ) != 0 )
            {
                if ( p + 2 > end )
                    break;

                // A single F2Dot14 scale sets both diagonal entries, so 0x2000 scales the
                // component to 0.5 in both directions.
                a = d = F2Dot14( span, p );
                p += 2;
            }
            else if ( ( flags & 0x0040 ) != 0 )
            {
                if ( p + 4 > end )
                    break;

                a = F2Dot14( span, p );
                d = F2Dot14( span, p + 2 );
                p += 4;
            }
            else if ( ( flags & 0x0080 ) != 0 )
            {
                if ( p + 8 > end )
                    break;

                a = F2Dot14( span, p );
                b = F2Dot14( span, p + 2 );
                c = F2Dot14( span, p + 4 );
                d = F2Dot14( span, p + 6 );
                p += 8;
            }

            // Verschiebung als Koordinaten oder ueber ein Paar von Ausrichtungspunkten.
            double sox, soy;

            // With 0x0002 the arguments are the offset itself; otherwise they name a point already
            // placed (arg1) and a point of this component (arg2) that must coincide.
            if ( ( flags & 0x0002 ) != 0 )
            {
                sox = ox;
                soy = oy;
            }
            else
            {
                // The list of points placed so far is built only once, on the first point-matched
                // component, and is then extended after each later component.
                bereit ??= PunkteDerTeile( parts, depth );
                var sub = GlyphPoints( glyphIndex, depth + 1 );

                if ( sub != null && arg1 < bereit.Count && arg2 < sub.Count )
                {
                    var (pointX, pointY) = sub[ arg2 ];
                    // Offset = parent point minus the transformed child point; if parent point 3
                    // is at (100,50) and child point 0 maps to (20,10), the component moves by
                    // (80,40).
                    sox = bereit[ arg1 ].X - ( a * pointX + c * pointY );
                    soy = bereit[ arg1 ].Y - ( b * pointX + d * pointY );
                }
                else
                {
                    // Out-of-range point numbers or unreadable component points leave the
                    // component unshifted.
                    sox = 0;
                    soy = 0;
                }
            }

            parts.Add( ( glyphIndex, a, b, c, d, sox, soy ) );

            // Appending this component's placed points keeps point numbers continuous, so a later
            // component can refer to points of earlier ones in order.
            if ( bereit != null )
                bereit.AddRange(
                    Gesetzt( GlyphPoints( glyphIndex, depth + 1 ), a, b, c, d, sox, soy ) );
        } while ( ( flags & 0x0020 ) != 0 );

        return parts;
    }

    /// <summary>
    /// Alle Ausrichtungspunkte der einzelnen Glyphs zusammengesetzter Glyphs im Schriftbild, bezogen
    /// auf den Nullpunkt ihres zusammengesetzten Glyphs.
    /// </summary>
    private List<(double X, double Y)> PunkteDerTeile(
        List<(int GlyphId, double A, double B, double C, double D, double Ox, double Oy)> teile, int depth )
    {
        // Point numbers of a composite follow its components in order; concatenating their
        // transformed points reproduces that numbering.
        var punkte = new List<(double X, double Y)>();

        foreach (var (glyphId, a, b, c, d, ox, oy) in teile)
            punkte.AddRange( Gesetzt( GlyphPoints( glyphId, depth + 1 ), a, b, c, d, ox, oy ) );

        return punkte;
    }

    /// <summary>
    /// Wendet die Komponenten-Transformation auf die Punkte eines Glyphs an.
    /// </summary>
    private static IEnumerable<(double X, double Y)> Gesetzt(
        List<(double X, double Y)>? punkte,
        double a, double b, double c, double d, double ox, double oy )
    {
        if ( punkte == null )
            return Array.Empty<( double, double )>();

        // Applies the same x' = a*x + c*y + ox, y' = b*x + d*y + oy mapping used for outlines; a
        // null point list contributes no points.
        return punkte.Select( p => ( a * p.X + c * p.Y + ox, b * p.X + d * p.Y + oy ) );
    }

    /// <summary>
    /// Liefert die Punkte eines Glyphs in Schriftbildkoordinaten; zusammengesetzte Glyphs werden
    /// rekursiv aufgeloest.
    /// </summary>
    private List<(double X, double Y)>? GlyphPoints( int glyphId, int depth )
    {
        // The cache key includes the depth, because the same glyph can yield null beyond MaxDepth
        // but a full list at shallower depths; null results are cached as well.
        if ( _glyphPoints.TryGetValue( ( glyphId, depth ), out var bekannt ) )
            return bekannt;

        var punkte = LiesGlyphPoints( glyphId, depth );
        // If another thread stored a value first, TryAdd keeps that one and this call returns its
        // own equal result.
        _glyphPoints.TryAdd( ( glyphId, depth ), punkte );

        return punkte;
    }

    /// <summary>
    /// Ermittelt die Punkte eines Glyphs in Schriftbildkoordinaten.
    /// </summary>
    private List<(double X, double Y)>? LiesGlyphPoints( int glyphId, int depth )
    {
        if ( depth > MaxDepth ||
             glyphId < 0 || glyphId >= _font.GlyphCount ||
             !_font.TryGlyphLocation( glyphId, out var off, out var len ) ||
             len < 10 )
        {
            // Past the depth limit the result is null, which callers treat as unknown; a missing
            // or empty glyph yields an empty list instead.
            return depth > MaxDepth ? null : new List<( double, double )>();
        }

        var span = _font.Bytes.Span;

        if ( off < 0 || off + 10 > span.Length )
            return null;

        var numberOfContours = (short) ( ( span[ off ] << 8 ) | span[ off + 1 ] );

        // Simple glyphs contribute their points in file order, off-curve points included, since
        // point numbering counts every point.
        if ( numberOfContours >= 0 )
        {
            if ( !TryDecodeSimple( off, len, numberOfContours, out _, out _, out var xs, out var ys ) )
                return null;

            var punkte = new List<(double X, double Y)>( xs.Length );

            for ( var i = 0; i < xs.Length; i++ )
                punkte.Add( ( xs[ i ], ys[ i ] ) );

            return punkte;
        }

        // Composite points are the placed points of all its components, resolved one level deeper.
        return PunkteDerTeile( ResolveComponents( off, len, depth ), depth );
    }

    /// <summary>
    /// Liest F2Dot14.
    /// </summary>
    /// <param name="span">Die Schriftdaten.</param>
    /// <param name="at">Die Position des Werts.</param>
    /// <returns>Der gelesene Wert.</returns>
    private static double F2Dot14( ReadOnlySpan<byte> span, int at )
    {
        // F2Dot14 divides the signed 16-bit value by 2^14, so 0x4000 gives 1.0, 0xC000 gives -1.0
        // and 0x6000 gives 1.5.
        return (short) ( ( span[ at ] << 8 ) | span[ at + 1 ] ) / 16384.0;
    }

    /// <summary>
    /// Liest die Begrenzung aus dem Kopf eines <c>glyf</c>-Eintrags.
    /// </summary>
    /// <param name="bounds">Die Begrenzung des Glyphs in Schriftbildkoordinaten.</param>
    /// <returns>
    /// <c>true</c>, wenn ein Wert ermittelt werden konnte; andernfalls <c>false</c>.
    /// </returns>
    private bool TryGetGlyfBounds( int glyphId, out GlyphBounds bounds )
    {
        bounds = default;

        if ( !_font.TryGlyphLocation( glyphId, out var off, out var len ) || len < 10 )
            return false;

        var span = _font.Bytes.Span;

        if ( off < 0 || off + 10 > span.Length )
            return false;

        // Bounds are the signed 16-bit values at header bytes 2 to 9, in the order xMin, yMin,
        // xMax, yMax.
        var xMin = (short) ( ( span[ off + 2 ] << 8 ) | span[ off + 3 ] );
        var yMin = (short) ( ( span[ off + 4 ] << 8 ) | span[ off + 5 ] );
        var xMax = (short) ( ( span[ off + 6 ] << 8 ) | span[ off + 7 ] );
        var yMax = (short) ( ( span[ off + 8 ] << 8 ) | span[ off + 9 ] );

        bounds = new( xMin, yMin, xMax, yMax );

        return true;
    }

    /// <summary>
    /// Liest die gerundete Begrenzung eines Glyphs aus seinem CharString.
    /// </summary>
    /// <param name="bounds">Die Begrenzung des Glyphs in Schriftbildkoordinaten.</param>
    /// <returns>
    /// <c>true</c>, wenn ein Wert ermittelt werden konnte; andernfalls <c>false</c>.
    /// </returns>
    private bool TryGetCffBounds( int glyphId, out GlyphBounds bounds )
    {
        bounds = default;

        if ( !TryGetCffExactBounds( glyphId, out var x0, out var y0, out var x1, out var y1 ) )
            return false;

        // Rounding to even is applied to each edge separately, so an exact minimum of 2.5 becomes
        // 2 and a maximum of 3.5 becomes 4.
        bounds = new( Round( x0 ), Round( y0 ), Round( x1 ), Round( y1 ) );

        return true;
    }

    private static int Round( double v )
    {
        return (int) Math.Round( v, MidpointRounding.ToEven );
    }

    /// <summary>
    /// Fractional exact bounds, ohne Rundung.
    /// </summary>
    internal bool TryGetExactBounds( int glyphId, out double minX, out double minY, out double maxX, out double maxY )
    {
        minX = minY = maxX = maxY = 0;

        if ( glyphId < 0 || glyphId >= _font.GlyphCount )
            return false;

        // glyf fonts have no fractional data here, so the header integers are returned as doubles.
        if ( !_isCff )
        {
            if ( !TryGetGlyfBounds( glyphId, out var b ) ) return false;

            minX = b.XMin; minY = b.YMin; maxX = b.XMax; maxY = b.YMax;

            return true;
        }

        return TryGetCffExactBounds( glyphId, out minX, out minY, out maxX, out maxY );
    }

    private bool TryGetCffExactBounds( int glyphId, out double minX, out double minY, out double maxX, out double maxY )
    {
        minX = minY = maxX = maxY = 0;

        // Ids beyond the CharStrings INDEX count give false even when they are below the font's
        // glyph count.
        if ( glyphId >= _charStrings.Length )
            return false;

        try
        {
            // Without a Path the accumulator only collects extents, so this pass does no drawing.
            var acc = new BoundsAccumulator();
            var state = NeuerZustand( glyphId );
            var code = _charStrings[ glyphId ];
            Interpret( code.Offset, code.Length, acc, state, 0 );

            // A charstring that emits no point, such as a space glyph with only endchar, has no
            // bounds and yields false.
            if ( !acc.HasInk )
                return false;

            minX = acc.MinX; minY = acc.MinY; maxX = acc.MaxX; maxY = acc.MaxY;

            return true;
        }
        catch ( Exception ex ) when ( ex is InvalidDataException or ArgumentOutOfRangeException )
        {
            return false;
        }
    }

    /// <summary>
    /// Interpretiert ein Type-2-CharString-Programm.
    /// </summary>
    private void Interpret( int start, int length, BoundsAccumulator acc, CharStringState st, int depth )
    {
        // Nesting deeper than MaxDepth subroutine calls aborts the glyph; the top-level program
        // runs at depth 0.
        if ( depth > MaxDepth )
            throw new InvalidDataException( "CFF: CharString-Rekursion zu tief." );

        var span = (ReadOnlySpan<byte>) _cff;
        var i = start;
        var end = start + length;

        if ( start < 0 || end > span.Length )
            throw new InvalidDataException( "CFF: CharString ausserhalb der Tabelle." );

        // The operand stack belongs to the state, so operands pushed before a callsubr stay
        // visible inside the subroutine and after its return.
        var operands = st.Stack;

        while ( i < end && !st.Stop )
        {
            // The counter is on the shared state, so it limits the glyph program and all its
            // subroutine calls together.
            if ( ++st.Operations > MaxOperations )
                throw new InvalidDataException( "CFF: zu viele CharString-Operationen." );

            var b0 = span[ i ];

            // Bytes 32 to 255 are operands, and 28 is a short integer; every other byte is an
            // operator.
            if ( b0 >= 32 )
            {
                // Operand. Die Zahlenformate sind im CFF-Standard gleichlautend festgelegt.
                if ( b0 <= 246 )
                {
                    // One-byte form: 139 encodes 0, 32 encodes -107 and 246 encodes 107.
                    operands.Add( b0 - 139 );
                    i += 1;
                    continue;
                }

                if ( b0 <= 250 )
                {
                    Require( span, i, 2 );
                    // Positive two-byte form: 247 followed by 0 gives 108, and 250 followed by 255
                    // gives 1131.
                    operands.Add( ( b0 - 247 ) * 256 + span[ i + 1 ] + 108 );
                    i += 2;
                    continue;
                }

                if ( b0 <= 254 )
                {
                    Require( span, i, 2 );
                    // Negative two-byte form mirrors the positive one: 251 followed by 0 gives
                    // -108.
                    operands.Add( -( b0 - 251 ) * 256 - span[ i + 1 ] - 108 );
                    i += 2;
                    continue;
                }

                // Byte 255 introduces a signed 16.16 fixed-point value; bytes 00 01 80 00 give
                // 98304 / 65536 = 1.5.
                Require( span, i, 5 );
                var value = ( span[ i + 1 ] << 24 ) | ( span[ i + 2 ] << 16 ) | ( span[ i + 3 ] << 8 ) | span[ i + 4 ];
                operands.Add( value / 65536.0 );
                i += 5;
                continue;
            }

            if ( b0 == 28 )
            {
                Require( span, i, 3 );
                // 28 is followed by a signed big-endian 16-bit integer, so FF 9C gives -100.
                operands.Add( (short) ( ( span[ i + 1 ] << 8 ) | span[ i + 2 ] ) );
                i += 3;
                continue;
            }

            // The operator byte is consumed here, so i already points past it when a case reads
            // following data such as hintmask bytes or the escape byte.
            i += 1;

            switch ( b0 )
            {
                // Horizontal- und Vertikalstaemme: die Anzahl der Werte im Stapel ist ungerade,
                // wenn zuerst eine Glyphbreite kommt, und gerade ohne sie.
                case 1:
                case 3:
                case 18:
                case 23:
                    // Stem operators draw nothing; they only count stem hints, which hintmask
                    // needs to know its mask length.
                    CountStems( st );
                    operands.Clear();
                    break;

                case 19:   // hintmask
                case 20:   // cntrmask
                {
                    // Pending operands before a hintmask are implicit vertical stems and are
                    // counted as well.
                    CountStems( st );
                    operands.Clear();
                    // Die Bitfolge liegt nach dem Operator im CharString.
                    i += ( st.StemHints + 7 ) / 8;

                    if ( i > end )
                        throw new InvalidDataException( "CFF: hintmask jenseits des CharStrings." );

                    break;
                }

                case 21:   // rmoveto
                    // Moveto can carry a leading width operand; TakeWidth drops it on the first
                    // stack-clearing operator so that the last two values are always the move.
                    TakeWidth( st, 2 );
                    st.X += operands[ operands.Count - 2 ];
                    st.Y += operands[ operands.Count - 1 ];
                    acc.EmitMove( st.X, st.Y );
                    operands.Clear();
                    break;

                case 22:   // hmoveto
                    TakeWidth( st, 1 );
                    st.X += operands[ operands.Count - 1 ];
                    acc.EmitMove( st.X, st.Y );
                    operands.Clear();
                    break;

                case 4:    // vmoveto
                    TakeWidth( st, 1 );
                    st.Y += operands[ operands.Count - 1 ];
                    acc.EmitMove( st.X, st.Y );
                    operands.Clear();
                    break;

                case 5:    // rlineto
                    RLineto( acc, st );
                    operands.Clear();
                    break;

                case 6:    // hlineto
                    AlternatingLineto( acc, st, startHorizontal: true );
                    operands.Clear();
                    break;

                case 7:    // vlineto
                    AlternatingLineto( acc, st, startHorizontal: false );
                    operands.Clear();
                    break;

                case 8:    // rrcurveto
                    RrCurveto( acc, st, 0, operands.Count );
                    operands.Clear();
                    break;

                case 24:   // rcurveline
                {
                    // rcurveline takes all curves except the final two operands, which form the
                    // closing line.
                    var count = operands.Count;
                    RrCurveto( acc, st, 0, count - 2 );
                    st.X += operands[ count - 2 ];
                    st.Y += operands[ count - 1 ];
                    acc.EmitLine( st.X, st.Y );
                    operands.Clear();
                    break;
                }

                case 25:   // rlinecurve
                {
                    var j = 0;

                    // rlinecurve emits lines in pairs while more than six operands remain; the
                    // last six form one curve.
                    while ( operands.Count - j > 6 )
                    {
                        st.X += operands[ j ];
                        st.Y += operands[ j + 1 ];
                        acc.EmitLine( st.X, st.Y );
                        j += 2;
                    }

                    RrCurveto( acc, st, j, operands.Count );
                    operands.Clear();
                    break;
                }

                case 26:   // vvcurveto
                    VvCurveto( acc, st );
                    operands.Clear();
                    break;

                case 27:   // hhcurveto
                    HhCurveto( acc, st );
                    operands.Clear();
                    break;

                case 30:   // vhcurveto
                    AlternatingCurveto( acc, st, startHorizontal: false );
                    operands.Clear();
                    break;

                case 31:   // hvcurveto
                    AlternatingCurveto( acc, st, startHorizontal: true );
                    operands.Clear();
                    break;

                case 10:   // callsubr
                    // Local calls use the bias and list selected for this glyph in NeuerZustand,
                    // so CID glyphs call into their own FD group.
                    CallSubr( acc, st, depth, st.LocalSubrs, st.LocalBias );
                    break;

                case 29:   // callgsubr
                    CallSubr( acc, st, depth, _globalSubrs, _globalBias );
                    break;

                // Ends only the current subroutine; the calling Interpret resumes right after its
                // callsubr with the shared stack and position.
                case 11:   // return
                    return;

                case 14:   // endchar
                    // The width is only recorded here; endchar's leftover operand counts of 1 and
                    // 5 are the forms that carry it.
                    if ( !st.HaveWidth )
                    {
                        if ( operands.Count == 1 || operands.Count == 5 )
                            st.HaveWidth = true;
                    }

                    // Stop also ends every outer Interpret loop, because they all check the same
                    // flag.
                    st.Stop = true;
                    return;

                case 12:   // Escape-Operatoren
                {
                    // The escape operator needs one more byte; i - 1 is the position of the 12
                    // itself.
                    Require( span, i - 1, 2 );
                    var op2 = span[ i ];
                    i += 1;

                    HandleEscape( op2, acc, st );
                    operands.Clear();
                    break;
                }

                default:
                    operands.Clear();
                    break;
            }
        }
    }

    /// <summary>
    /// Ruft ein lokales oder globales Unterprogramm auf.
    /// </summary>
    private void CallSubr(
        BoundsAccumulator acc, CharStringState st, int depth, ( int Offset, int Length )[] subrs, int bias )
    {
        if ( st.Stack.Count == 0 )
            throw new InvalidDataException( "CFF: callsubr ohne Index." );

        // The callsubr operand is shifted by the bias; with fewer than 1240 subroutines an operand
        // of -107 selects subroutine 0.
        var index = (int) st.Stack[ ^ 1 ] + bias;
        st.Stack.RemoveAt( st.Stack.Count - 1 );

        // Indices outside the list throw, and the public methods turn that into a false result.
        if ( index < 0 || index >= subrs.Length )
            throw new InvalidDataException( "CFF: Subroutinen-Index ausserhalb." );

        var (offset, len) = subrs[ index ];
        // The operand is popped before the jump, so the subroutine sees only the operands below
        // it.
        Interpret( offset, len, acc, st, depth + 1 );
    }

    /// <summary>
    /// Fuehrt einen Escape-Operator aus.
    /// </summary>
    private void HandleEscape( int op2, BoundsAccumulator acc, CharStringState st )
    {
        // Only the four flex forms move the pen, so only they are dispatched; the operands of any
        // escape operator are then cleared by the caller.
        switch ( op2 )
        {
            case 34: Hflex( acc, st ); break;

            case 35: Flex( acc, st ); break;

            case 36: Hflex1( acc, st ); break;

            case 37: Flex1( acc, st ); break;

                // Die restlichen Escape-Operatoren veraendern die Ausdehnung nicht.
        }
    }

    /// <summary>
    /// Fuehrt rlineto aus.
    /// </summary>
    private static void RLineto( BoundsAccumulator acc, CharStringState st )
    {
        var s = st.Stack;

        // Operands are consumed in (dx, dy) pairs; an odd trailing value is ignored.
        for ( var k = 0; k + 1 < s.Count; k += 2 )
        {
            st.X += s[ k ];
            st.Y += s[ k + 1 ];
            acc.EmitLine( st.X, st.Y );
        }
    }

    /// <summary>
    /// Fuehrt hlineto und vlineto aus.
    /// </summary>
    private static void AlternatingLineto(
        BoundsAccumulator acc, CharStringState st, bool startHorizontal )
    {
        var s = st.Stack;
        var horizontal = startHorizontal;

        // Lines alternate between horizontal and vertical moves; hlineto 10 20 30 goes right 10,
        // up 20, then right 30.
        for ( var k = 0; k < s.Count; k++ )
        {
            if ( horizontal )
                st.X += s[ k ];
            else
                st.Y += s[ k ];

            acc.EmitLine( st.X, st.Y );
            horizontal = !horizontal;
        }
    }

    /// <summary>
    /// Fuehrt rrcurveto ueber einen Bereich des Stapels aus.
    /// </summary>
    private static void RrCurveto( BoundsAccumulator acc, CharStringState st, int from, int to )
    {
        var s = st.Stack;

        // Works on a range so that rcurveline and rlinecurve can hand over only their curve part;
        // incomplete groups of six at the end are skipped.
        for ( var k = from; k + 5 < to; k += 6 )
        {
            Curve( acc, st, s[ k ], s[ k + 1 ], s[ k + 2 ], s[ k + 3 ], s[ k + 4 ], s[ k + 5 ] );
        }
    }

    /// <summary>
    /// Fuehrt vvcurveto aus.
    /// </summary>
    private static void VvCurveto( BoundsAccumulator acc, CharStringState st )
    {
        var s = st.Stack;
        var k = 0;
        double pendingDx1 = 0;

        // An odd count means the first value is dx1 of the first curve only; every curve then
        // starts and ends vertical.
        if ( ( s.Count & 1 ) == 1 )
        {
            pendingDx1 = s[ 0 ];
            k = 1;
        }

        for ( ; k + 3 < s.Count; k += 4 )
        {
            Curve( acc, st,
                pendingDx1, s[ k ], s[ k + 1 ], s[ k + 2 ], 0, s[ k + 3 ] );
            pendingDx1 = 0;
        }
    }

    /// <summary>
    /// Fuehrt hhcurveto aus.
    /// </summary>
    private static void HhCurveto( BoundsAccumulator acc, CharStringState st )
    {
        var s = st.Stack;
        var k = 0;
        double pendingDy1 = 0;

        // Mirror of vvcurveto: an odd leading value is dy1 of the first curve, and all curves
        // start and end horizontally.
        if ( ( s.Count & 1 ) == 1 )
        {
            pendingDy1 = s[ 0 ];
            k = 1;
        }

        for ( ; k + 3 < s.Count; k += 4 )
        {
            Curve( acc, st,
                s[ k ], pendingDy1, s[ k + 1 ], s[ k + 2 ], s[ k + 3 ], 0 );
            pendingDy1 = 0;
        }
    }

    /// <summary>
    /// Fuehrt hvcurveto und vhcurveto aus.
    /// </summary>
    private static void AlternatingCurveto(
        BoundsAccumulator acc, CharStringState st, bool startHorizontal )
    {
        var s = st.Stack;
        var count = s.Count;
        var k = 0;
        var horizontal = startHorizontal;

        while ( count - k >= 4 )
        {
            // Die letzte Kurve kann einen fuenften Wert fuer die sonst achsparallele Endtangente tragen.
            var lastMax = count - k == 5;

            double dx1, dy1, dx2, dy2, dx3, dy3;

            if ( horizontal )
            {
                // hvcurveto 10 20 30 40 gives a curve with dx1=10, dy1=0, dx2=20, dy2=30, dx3=0,
                // dy3=40, and the next curve then starts vertical.
                dx1 = s[ k ];
                dy1 = 0;
                dx2 = s[ k + 1 ];
                dy2 = s[ k + 2 ];
                dx3 = lastMax ? s[ k + 4 ] : 0;
                dy3 = s[ k + 3 ];
            }
            else
            {
                dx1 = 0;
                dy1 = s[ k ];
                dx2 = s[ k + 1 ];
                dy2 = s[ k + 2 ];
                dx3 = s[ k + 3 ];
                dy3 = lastMax ? s[ k + 4 ] : 0;
            }

            Curve( acc, st, dx1, dy1, dx2, dy2, dx3, dy3 );
            k += lastMax ? 5 : 4;
            horizontal = !horizontal;
        }
    }

    /// <summary>
    /// Gibt eine kubische Kurve aus relativen Koordinaten weiter.
    /// </summary>
    /// <remarks>
    /// Die Ausdehnung enthaelt die Endpunkte und die inneren Extremwerte der Kurve.
    /// </remarks>
    private static void Curve(
        BoundsAccumulator acc, CharStringState st,
        double dx1, double dy1, double dx2, double dy2, double dx3, double dy3 )
    {
        // Operands are relative: each control point is offset from the previous one, and the pen
        // ends at the last point.
        var x0 = st.X;
        var y0 = st.Y;
        var x1 = x0 + dx1;
        var y1 = y0 + dy1;
        var x2 = x1 + dx2;
        var y2 = y1 + dy2;
        var x3 = x2 + dx3;
        var y3 = y2 + dy3;

        // The accumulator gets absolute coordinates, so extrema are computed in glyph space.
        acc.Cubic( x0, y0, x1, y1, x2, y2, x3, y3 );

        st.X = x3;
        st.Y = y3;
    }

    /// <summary>
    /// Fuehrt flex aus.
    /// </summary>
    private static void Flex( BoundsAccumulator acc, CharStringState st )
    {
        var s = st.Stack;

        // Flex carries a thirteenth operand, the flex depth, which is not needed for geometry;
        // only the twelve coordinates are used.
        if ( s.Count < 12 )
            return;

        Curve( acc, st, s[ 0 ], s[ 1 ], s[ 2 ], s[ 3 ], s[ 4 ], s[ 5 ] );
        Curve( acc, st, s[ 6 ], s[ 7 ], s[ 8 ], s[ 9 ], s[ 10 ], s[ 11 ] );
    }

    /// <summary>
    /// Fuehrt hflex aus.
    /// </summary>
    private static void Hflex( BoundsAccumulator acc, CharStringState st )
    {
        var s = st.Stack;

        if ( s.Count < 7 )
            return;

        Curve( acc, st, s[ 0 ], 0, s[ 1 ], s[ 2 ], s[ 3 ], 0 );
        // The second curve's dy2 is -s[2], so hflex returns to the starting height.
        Curve( acc, st, s[ 4 ], 0, s[ 5 ], -s[ 2 ], s[ 6 ], 0 );
    }

    /// <summary>
    /// Fuehrt hflex1 aus.
    /// </summary>
    private static void Hflex1( BoundsAccumulator acc, CharStringState st )
    {
        var s = st.Stack;

        if ( s.Count < 9 )
            return;

        Curve( acc, st, s[ 0 ], s[ 1 ], s[ 2 ], s[ 3 ], s[ 4 ], 0 );
        // The final dy is the negated sum of the earlier y deltas, so the second curve ends at the
        // starting height.
        Curve( acc, st, s[ 5 ], 0, s[ 6 ], s[ 7 ], s[ 8 ], -( s[ 1 ] + s[ 3 ] + s[ 7 ] ) );
    }

    /// <summary>
    /// Fuehrt flex1 aus.
    /// </summary>
    private static void Flex1( BoundsAccumulator acc, CharStringState st )
    {
        var s = st.Stack;

        if ( s.Count < 11 )
            return;

        // The larger summed extent decides whether the last operand is dx6 or dy6; the other
        // coordinate is set so the curve ends at the start position.
        var sum = s[ 0 ] + s[ 2 ] + s[ 4 ] + s[ 6 ] + s[ 8 ];
        var sum2 = s[ 1 ] + s[ 3 ] + s[ 5 ] + s[ 7 ] + s[ 9 ];

        Curve( acc, st, s[ 0 ], s[ 1 ], s[ 2 ], s[ 3 ], s[ 4 ], s[ 5 ] );

        // Die fehlende Koordinate fuehrt auf die Anfangshoehe bzw. -position zurueck.
        if ( Math.Abs( sum ) > Math.Abs( sum2 ) )
            Curve( acc, st, s[ 6 ], s[ 7 ], s[ 8 ], s[ 9 ], s[ 10 ], -sum2 );
        else
            Curve( acc, st, s[ 6 ], s[ 7 ], s[ 8 ], s[ 9 ], -sum, s[ 10 ] );
    }

    /// <summary>
    /// Zaehlt die Stem-Hinweise.
    /// </summary>
    private static void CountStems( CharStringState st )
    {
        // Stem hints come in pairs, so an odd operand count before any width was seen means the
        // first value is the glyph width.
        if ( !st.HaveWidth && ( st.Stack.Count & 1 ) == 1 )
            st.HaveWidth = true;

        // Integer division drops that width: five operands add two stems.
        st.StemHints += st.Stack.Count / 2;
    }

    /// <summary>
    /// Entfernt die optionale Glyphbreite am Anfang des Stapels.
    /// </summary>
    private static void TakeWidth( CharStringState st, int expectedArgs )
    {
        if ( !st.HaveWidth )
        {
            // Example: rmoveto with 3 operands and no width yet removes the first, leaving the two
            // deltas; with exactly 2 nothing is removed.
            if ( st.Stack.Count > expectedArgs )
                st.Stack.RemoveAt( 0 );

            // The flag is set either way, so only the first stack-clearing operator can carry a
            // width.
            st.HaveWidth = true;
        }
    }

    // ----- CFF-Aufbau ------------------------------------------------------

    /// <summary>
    /// Erstellt CFF.
    /// </summary>
    private static GlyphBoundsReader CreateCff( TrueTypeFont font )
    {
        // The table must lie fully inside the font bytes, otherwise the caller falls back to the
        // glyf reader.
        if ( !font.TryGetTable( "CFF ", out var offset, out var length ) || offset < 0 || length <= 0 ||
             offset + length > font.Bytes.Length )
        {
            throw new InvalidDataException( "CFF: Tabelle fehlt." );
        }

        var cffMemory = font.Bytes.Slice( offset, length );
        // The table is copied into its own array, and every CFF offset below is relative to its
        // start.
        var cff = cffMemory.ToArray();
        var b = (ReadOnlySpan<byte>) cff;

        if ( b.Length < 4 )
            throw new InvalidDataException( "CFF: zu kurz." );

        // Byte 2 of the CFF header is its own size, which gives the position of the Name INDEX.
        var headerSize = b[ 2 ];

        if ( headerSize < 4 || headerSize > b.Length )
            throw new InvalidDataException( "CFF: ungueltige hdrSize." );

        int p = headerSize;
        // The four INDEXes follow each other in a fixed order, and each read returns the position
        // just after its data.
        p = ReadIndex( b, p ).NextPosition;                                  // Name-INDEX

        var (topDictIndex, afterTopDict) = ReadIndex( b, p );
        p = afterTopDict;                                                    // Top-DICT-INDEX

        if ( topDictIndex.Count < 1 )
            throw new InvalidDataException( "CFF: leerer Top-DICT-INDEX." );

        p = ReadIndex( b, p ).NextPosition;                                  // String-INDEX
        // The Global Subr INDEX is the last of the fixed header INDEXes; its end position is not
        // needed.
        var (globalSubrsIndex, _) = ReadIndex( b, p );

        var topDict = ParseDict( b.Slice( topDictIndex[ 0 ].Offset, topDictIndex[ 0 ].Length ) );
        // Operator 17 in the Top DICT holds the absolute offset of the CharStrings INDEX.
        var charStringsOffset = SingleOperand( topDict, 17, -1 );

        if ( charStringsOffset < 0 )
            throw new InvalidDataException( "CFF: kein CharStrings-Operator." );

        var (charStringsIndex, _) = ReadIndex( b, charStringsOffset );

        // CID-keyed Schriftarten (Operator 12 30) waehlen ihre lokalen Unterprogramme je Glyph
        // ueber den FDSelect aus dem FDArray.
        if ( HasOperator( topDict, 1230 ) )
            return CreateCid( font, cff, topDict, charStringsIndex.ToArray(), globalSubrsIndex.ToArray() );

        var localSubrs = Array.Empty<( int, int )>();

        // Private-DICT (Operator 18: Laenge, Offset) mit lokalen Unterprogrammen (Operator 19).
        if ( TryTwoOperands( topDict, 18, out var privLength, out var privOffset ) &&
             privLength > 0 && privOffset > 0 && privOffset + privLength <= b.Length )
        {
            // Operator 18 gives the Private DICT size and offset; the Subrs offset (operator 19)
            // inside it is relative to the Private DICT's start.
            var privDict = ParseDict( b.Slice( privOffset, privLength ) );
            var subrsRel = SingleOperand( privDict, 19, -1 );

            if ( subrsRel >= 0 )
                localSubrs = ReadIndex( b, privOffset + subrsRel ).Item.ToArray();
        }

        // A Private DICT that is missing or out of range leaves the local subroutines empty; any
        // later callsubr then fails for that glyph only.
        return new GlyphBoundsReader( font, cff, charStringsIndex.ToArray(), globalSubrsIndex.ToArray(), localSubrs );
    }

    /// <summary>
    /// Erstellt CID.
    /// </summary>
    /// <remarks>
    /// Bei CID-keyed Schriftarten liest man ohne <c>FDSelect</c> aus der falschen Vorlage.
    /// <c>FDSelect</c> ist das Format 0 (Byte je Glyph) oder das Format 3 (Bereiche).
    /// </remarks>
    private static GlyphBoundsReader CreateCid(
        TrueTypeFont font, byte[] cff,
        List<DictEntry> topDict,
        ( int Offset, int Length )[] charStrings,
        ( int Offset, int Length )[] globalSubrs )
    {
        var b = (ReadOnlySpan<byte>) cff;
        // FDArray and FDSelect are escape operators, stored by ParseDict as 1200 plus the second
        // byte.
        var fdArrayOffset = SingleOperand( topDict, 1236, -1 );
        var fdSelectOffset = SingleOperand( topDict, 1237, -1 );

        if ( fdArrayOffset <= 0 || fdSelectOffset <= 0 )
            throw new InvalidDataException( "CFF: CID-keyed ohne FDArray oder FDSelect." );

        var (fdArray, _) = ReadIndex( b, fdArrayOffset );

        // Group numbers are stored as bytes in FDSelect, so more than 256 groups could not be
        // addressed.
        if ( fdArray.Count == 0 || fdArray.Count > 256 )
            throw new InvalidDataException( "CFF: FDArray leer oder zu gross." );

        // Lokale Unterprogramme je FDArray-Eintrag aus dessen Private-DICT.
        var fdLocalSubrs = new ( int, int )[ fdArray.Count ][];

        for ( var i = 0; i < fdArray.Count; i++ )
        {
            fdLocalSubrs[ i ] = Array.Empty<( int, int )>();

            // Each FDArray entry is a Font DICT whose own operator 18 points to that group's
            // Private DICT.
            var pd = ParseDict( b.Slice( fdArray[ i ].Offset, fdArray[ i ].Length ) );

            if ( TryTwoOperands( pd, 18, out var pl, out var po ) &&
                 pl > 0 && po > 0 && po + pl <= b.Length )
            {
                var sub = SingleOperand( ParseDict( b.Slice( po, pl ) ), 19, -1 );

                if ( sub >= 0 )
                    fdLocalSubrs[ i ] = ReadIndex( b, po + sub ).Item.ToArray();
            }
        }

        var count = charStrings.Length;
        // The map is sized to the charstring count, so it covers every glyph id that can reach the
        // interpreter.
        var select = new byte[ count ];   // Glyph-Index ohne Eintrag faellt auf Gruppe 0 zurueck.

        Require( b, fdSelectOffset, 1 );
        var format = b[ fdSelectOffset ];

        if ( format == 0 )
        {
            // Format 0 stores one group byte per glyph, so the whole table must fit before any
            // byte is copied.
            Require( b, fdSelectOffset + 1, count );

            for ( var g = 0; g < count; g++ )
                select[ g ] = b[ fdSelectOffset + 1 + g ];
        }
        else if ( format == 3 )
        {
            Require( b, fdSelectOffset + 1, 2 );
            var ranges = ( b[ fdSelectOffset + 1 ] << 8 ) | b[ fdSelectOffset + 2 ];
            var offset = fdSelectOffset + 3;
            // Each range takes three bytes (first glyph, group), followed by a 2-byte sentinel
            // glyph id, hence ranges * 3 + 2.
            Require( b, offset, ranges * 3 + 2 );

            for ( var r = 0; r < ranges; r++ )
            {
                var first = ( b[ offset ] << 8 ) | b[ offset + 1 ];
                var fd = b[ offset + 2 ];
                // A range ends where the next one starts, read from the following record or, for
                // the last range, from the sentinel.
                var end = ( b[ offset + 3 ] << 8 ) | b[ offset + 4 ];

                // With ranges (0, group 1), (10, group 2) and sentinel 20, glyphs 0 to 9 map to 1
                // and glyphs 10 to 19 map to 2; ids at or past the charstring count are skipped.
                for ( var g = first; g < end && g < count; g++ )
                    select[ g ] = fd;

                offset += 3;
            }
        }
        else
        {
            throw new InvalidDataException( "CFF: FDSelect-Format nicht unterstuetzt." );
        }

        return new GlyphBoundsReader( font, cff, charStrings, globalSubrs, fdLocalSubrs, select );
    }

    private static int Bias( int count )
    {
        // The standard Type 2 bias: under 1240 entries it is 107, under 33900 it is 1131,
        // otherwise 32768; 2000 subroutines therefore give 1131.
        if ( count < 1240 )
            return 107;

        return count < 33900 ? 1131 : 32768;
    }

    /// <summary>
    /// Prueft den verlangten Speicherbereich.
    /// </summary>
    private static void Require( ReadOnlySpan<byte> b, int at, int count )
    {
        // Every CFF parse step checks its range here, so out-of-range reads become
        // InvalidDataException instead of index exceptions.
        if ( at < 0 || at + count > b.Length )
            throw new InvalidDataException( "CFF: Zugriff jenseits der Tabelle." );
    }

    // Ein INDEX steht mit 16-Bit-Anzahl, 1 Byte Offset-Groesse, Offsets und Daten da. Die
    // naechste Position liegt direkt hinter den Daten.

    private static ( List<( int Offset, int Length )> Item, int NextPosition ) ReadIndex(
        ReadOnlySpan<byte> b, int p )
    {
        Require( b, p, 2 );
        var count = ( b[ p ] << 8 ) | b[ p + 1 ];
        p += 2;

        // An empty INDEX is just its 2-byte count, with no offset size or offset array.
        if ( count == 0 )
            return ( new List<( int, int )>(), p );

        Require( b, p, 1 );
        int offSize = b[ p ];
        p += 1;

        // Offsets are 1 to 4 bytes wide; 4-byte values are assembled in a long and then cast to
        // int.
        if ( offSize < 1 || offSize > 4 )
            throw new InvalidDataException( "CFF: ungueltige offSize." );

        // count + 1 offsets are read, because the last offset marks the end of the last item.
        var offsets = new int[ count + 1 ];

        for ( var i = 0; i <= count; i++ )
        {
            Require( b, p, offSize );
            long v = 0;

            for ( var k = 0; k < offSize; k++ )
                v = ( v << 8 ) | b[ p + k ];

            offsets[ i ] = (int) v;
            p += offSize;
        }

        // Die Offsets sind 1-basiert; das erste Datenbyte liegt direkt hinter dem Offsetfeld.
        var dataBase = p - 1;
        var items = new List<( int, int )>( count );

        for ( var i = 0; i < count; i++ )
        {
            // Example with offSize 1 and offsets 1, 4, 6: item 0 starts at the first data byte
            // with length 3, and item 1 follows with length 2.
            var off = dataBase + offsets[ i ];
            var len = offsets[ i + 1 ] - offsets[ i ];

            if ( len < 0 || off < 0 || off + len > b.Length )
                throw new InvalidDataException( "CFF: INDEX-Eintrag jenseits der Tabelle." );

            items.Add( ( off, len ) );
        }

        // The next structure starts after the last item, at dataBase plus the final offset.
        return ( items, dataBase + offsets[ count ] );
    }

    /// <summary>
    /// Ein gelesener DICT-Operator mit seinen Operanden.
    /// </summary>
    private readonly record struct DictEntry( int Operator, double[] Operands );

    /// <summary>
    /// DICT data is operands followed by an operator; each operator takes all operands gathered
    /// since the previous one.
    /// </summary>
    private static List<DictEntry> ParseDict( ReadOnlySpan<byte> b )
    {
        var entries = new List<DictEntry>();
        var operands = new List<double>();
        var p = 0;

        while ( p < b.Length )
        {
            var v = b[ p ];

            // Bytes 0 to 21 are operators; 12 is an escape whose second byte is folded into the
            // code as 1200 plus that byte.
            if ( v <= 21 )
            {
                int op = v;
                p += 1;
                if ( v == 12 )
                {
                    if ( p >= b.Length )
                        throw new InvalidDataException( "CFF: abgeschnittener Escape-Operator im DICT." );

                    op = 1200 + b[ p ];
                    p += 1;
                }

                entries.Add( new( op, operands.ToArray() ) );
                operands.Clear();
            }
            else if ( v == 28 )
            {
                Require( b, p, 3 );
                operands.Add( (short) ( ( b[ p + 1 ] << 8 ) | b[ p + 2 ] ) );
                p += 3;
            }
            else if ( v == 29 )
            {
                Require( b, p, 5 );
                // 29 introduces a signed 32-bit big-endian integer, unlike the 16.16 form used in
                // charstrings.
                operands.Add( ( b[ p + 1 ] << 24 ) | ( b[ p + 2 ] << 16 ) | ( b[ p + 3 ] << 8 ) | b[ p + 4 ] );
                p += 5;
            }
            else if ( v == 30 )
            {
                p += 1;
                // 30 starts a nibble-coded real number; ParseReal advances p past its terminating
                // nibble.
                operands.Add( ParseReal( b, ref p ) );
            }
            else if ( v >= 32 && v <= 246 )
            {
                operands.Add( v - 139 );
                p += 1;
            }
            else if ( v >= 247 && v <= 250 )
            {
                Require( b, p, 2 );
                operands.Add( ( v - 247 ) * 256 + b[ p + 1 ] + 108 );
                p += 2;
            }
            else if ( v >= 251 && v <= 254 )
            {
                Require( b, p, 2 );
                operands.Add( -( v - 251 ) * 256 - b[ p + 1 ] - 108 );
                p += 2;
            }
            else
            {
                throw new InvalidDataException( "CFF: ungueltiges DICT-Byte." );
            }
        }

        return entries;
    }

    private static double ParseReal( ReadOnlySpan<byte> b, ref int p )
    {
        var sb = new StringBuilder();

        while ( p < b.Length )
        {
            var v = b[ p ];
            p += 1;

            // Each byte holds two nibbles, high first: digits, 0xA for the decimal point, 0xB and
            // 0xC for exponents, 0xE for minus, 0xF to end.
            foreach (var nibble in new[] { v >> 4, v & 0x0F })
            {
                switch ( nibble )
                {
                    case <= 9:
                        sb.Append( (char) ( '0' + nibble ) );
                        break;

                    case 0xA:
                        sb.Append( '.' );
                        break;

                    case 0xB:
                        sb.Append( 'E' );
                        break;

                    case 0xC:
                        sb.Append( "E-" );
                        break;

                    case 0xE:
                        sb.Append( '-' );
                        break;

                    case 0xF:
                        // Bytes 2A 5F give "2.5" and then the end nibble, so 2.5; text that cannot
                        // be parsed gives 0.
                        return double.TryParse( sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var real ) ? real : 0;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Prueft, ob das DICT den Operator enthaelt.
    /// </summary>
    private static bool HasOperator( List<DictEntry> dict, int op )
    {
        // Used to spot CID-keyed fonts by the presence of the ROS operator alone, whatever its
        // operands.
        return dict.Exists( e => e.Operator == op );
    }

    private static int SingleOperand( List<DictEntry> dict, int op, int defaultValue )
    {
        foreach (var entry in dict)
        {
            // The first matching entry wins and its last operand is taken; the value is truncated
            // to int, since offsets are whole numbers.
            if ( entry.Operator == op && entry.Operands.Length >= 1 )
                return (int) entry.Operands[ ^ 1 ];
        }

        return defaultValue;
    }

    private static bool TryTwoOperands( List<DictEntry> dict, int op, out int a, out int c )
    {
        foreach (var entry in dict)
        {
            if ( entry.Operator == op && entry.Operands.Length >= 2 )
            {
                // For operator 18 the first operand is the Private DICT size and the second its
                // offset.
                a = (int) entry.Operands[ 0 ];
                c = (int) entry.Operands[ 1 ];

                return true;
            }
        }

        a = 0;
        c = 0;

        return false;
    }

    /// <summary>
    /// The current graphics state of a CharString execution.
    /// </summary>
    private sealed class CharStringState
    {
        /// <summary>
        /// Current pen position in glyph units; every drawing operator adds its deltas to it.
        /// </summary>
        public double X;
        public double Y;
        /// <summary>
        /// Running stem-hint count that decides how many mask bytes each hintmask or cntrmask
        /// skips.
        /// </summary>
        public int StemHints;
        /// <summary>
        /// Set once the optional width has been consumed or ruled out, so later operators never
        /// drop an operand.
        /// </summary>
        public bool HaveWidth;
        /// <summary>
        /// Set by endchar; stops the top-level program and all nested subroutine loops.
        /// </summary>
        public bool Stop;
        public int Operations;

        /// <summary>
        /// Local subroutines and their bias.
        /// </summary>
        /// <remarks>
        /// For CID-keyed fonts they come from the <c>FDArray</c> group that the current glyph selects
        /// via <c>FDSelect</c>; for ordinary CFF fonts they come from the Private DICT of the Top DICT.
        /// </remarks>
        public int LocalBias;

        /// <summary>
        /// Shared operand stack, kept across subroutine calls and cleared by most operators.
        /// </summary>
        public readonly List<double> Stack = new( 48 );
        /// <summary>
        /// Chosen per glyph by NeuerZustand; callsubr reads this list and LocalBias.
        /// </summary>
        public ( int Offset, int Length )[] LocalSubrs = Array.Empty<( int, int )>();
    }

    /// <summary>
    /// The bounding box the path describes.
    /// </summary>
    private sealed class BoundsAccumulator
    {
        /// <summary>
        /// Starts with inverted extremes so that the first point sets all four edges; the values
        /// only hold when HasInk is true.
        /// </summary>
        public double MinX = double.MaxValue;
        public double MinY = double.MaxValue;
        public double MaxX = double.MinValue;
        public double MaxY = double.MinValue;
        /// <summary>
        /// Any moveto, line or curve sets this, so a glyph made of a single moveto reports that one
        /// point as its bounds.
        /// </summary>
        public bool HasInk;

        /// <summary>
        /// Optional sink; when null, the emit methods only update the extents.
        /// </summary>
        public IGlyphOutlineSink? Path;

        public void Point( double x, double y )
        {
            HasInk = true;

            if ( x < MinX ) MinX = x;

            if ( y < MinY ) MinY = y;

            if ( x > MaxX ) MaxX = x;

            if ( y > MaxY ) MaxY = y;
        }

        public void EmitMove( double x, double y )
        {
            Point( x, y );
            Path?.MoveTo( x, y );
        }

        public void EmitLine( double x, double y )
        {
            Point( x, y );
            Path?.LineTo( x, y );
        }

        /// <summary>
        /// Only the endpoints and the interior extrema are added, not the control points, so the
        /// box fits the drawn curve and not its control hull.
        /// </summary>
        public void Cubic(
            double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3 )
        {
            Point( x0, y0 );
            Point( x3, y3 );

            IncludeExtrema( x0, x1, x2, x3, isX: true );
            IncludeExtrema( y0, y1, y2, y3, isX: false );

            Path?.CurveTo( x1, y1, x2, y2, x3, y3 );
        }

        /// <summary>
        /// Berechnet die Extremwerte.
        /// </summary>
        private void IncludeExtrema( double p0, double p1, double p2, double p3, bool isX )
        {
            // a, b and c are the derivative of the cubic divided by 3; its roots in (0,1) are
            // where the curve turns in this axis.
            var a = -p0 + 3 * p1 - 3 * p2 + p3;
            var b = 2 * ( p0 - 2 * p1 + p2 );
            var c = p1 - p0;

            // When a is near zero the derivative is linear: p = 0, 10, 10, 0 gives b = -20 and c =
            // 10, so t = 0.5.
            if ( Math.Abs( a ) < 1e-12 )
            {
                if ( Math.Abs( b ) >= 1e-12 )
                    AddRoot( -c / b, p0, p1, p2, p3, isX );

                return;
            }

            // A negative discriminant means the derivative has no real root, so the extrema are
            // only the endpoints already added.
            var disc = b * b - 4 * a * c;

            if ( disc < 0 )
                return;

            var root = Math.Sqrt( disc );
            AddRoot( ( -b + root ) / ( 2 * a ), p0, p1, p2, p3, isX );
            AddRoot( ( -b - root ) / ( 2 * a ), p0, p1, p2, p3, isX );
        }

        private void AddRoot( double t, double p0, double p1, double p2, double p3, bool isX )
        {
            // Roots at or outside the ends are skipped, since the endpoints were already included.
            if ( t <= 0 || t >= 1 )
                return;

            var u = 1 - t;
            // Evaluates the Bernstein form; for p = 0, 10, 10, 0 at t = 0.5 this gives 7.5, which
            // extends the maximum past both endpoints.
            var v = ( u * u * u * p0 ) + 3 * u * u * t * p1 + 3 * u * t * t * p2 + ( t * t * t * p3 );

            if ( isX )
            {
                if ( v < MinX ) MinX = v;

                if ( v > MaxX ) MaxX = v;
            }
            else
            {
                if ( v < MinY ) MinY = v;

                if ( v > MaxY ) MaxY = v;
            }
        }
    }
}

/// <summary>
/// Die Begrenzung eines Glyphs in Schriftraum-Einheiten.
/// </summary>
public readonly record struct GlyphBounds( int XMin, int YMin, int XMax, int YMax );
