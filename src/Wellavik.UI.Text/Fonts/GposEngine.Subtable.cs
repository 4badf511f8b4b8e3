namespace Wellavik.UI.Text.Fonts;

internal sealed partial class GposEngine
{
    /// <summary>
    /// Applies one subtable of a lookup at position <paramref name="i"/>: type 1 (single), 4 (mark-to-base),
    /// 6 (mark-to-mark) and 8 (chained context); any other type, and a malformed subtable, is no hit.
    /// </summary>
    private bool ApplySubtable(ReadOnlySpan<byte> d, int type, int sub, ShapedGlyph[] seq, int i)
    {
        try
        {
            return type switch
            {
                1 => ApplySingle(d, sub, seq, i),
                4 => ApplyMarkToBase(d, sub, seq, i),
                6 => ApplyMarkToMark(d, sub, seq, i),
                8 => ApplyChainContext(d, sub, seq, i),
                _ => false,
            };
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException
                                   or InvalidOperationException)
        {
            return false;
        }
    }
}
