namespace Wellavik.UI.Text.Shaping;

/// <summary>
/// Code point ranges packed like <see cref="BidiClassTable"/>'s (varint range starts followed by one
/// value byte per range), unpacked once when the owning table is first used.
/// </summary>
internal sealed class PackedRanges {
    private readonly int[] _starts;
    private readonly byte[] _values;

    public PackedRanges(string packed) {
        var bytes = Convert.FromBase64String(packed);
        int pos = 0;
        int n = ReadVarint(bytes, ref pos);
        _starts = new int[n];
        _values = new byte[n];
        int s = 0;
        for (int i = 0; i < n; i++) {
            s += ReadVarint(bytes, ref pos);
            _starts[i] = s;
        }
        Array.Copy(bytes, pos, _values, 0, n);
    }

    /// <summary>The value of the range holding the code point; 0 outside Unicode.</summary>
    public byte this[int codepoint] {
        get {
            if (codepoint < 0 || codepoint > 0x10FFFF)
                return 0;

            int at = Array.BinarySearch(_starts, codepoint);
            return _values[at >= 0 ? at : ~at - 1];
        }
    }

    private static int ReadVarint(byte[] data, ref int pos) {
        int result = 0, shift = 0;
        byte b;
        do {
            b = data[pos++];
            result |= (b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0);
        return result;
    }
}
