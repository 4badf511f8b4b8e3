using System.Buffers.Binary;
using Wellavik.UI.Text.Fonts;

namespace Wellavik.UI.Text.Tests;

/// <summary>The fonts the tests read: Debian's font packages (.ci/run installs them) and the fixtures made from DejaVu Sans.</summary>
internal static class Schriften
{
    public const string DejaVuOrdner = "/usr/share/fonts/truetype/dejavu/";
    public const string DejaVu = DejaVuOrdner + "DejaVuSans.ttf";
    public const string FreeSans = "/usr/share/fonts/opentype/freefont/FreeSans.otf";
    public const string NotoCjk = "/usr/share/fonts/opentype/noto/NotoSansCJK-Regular.ttc";

    public static string Noto(string name) => $"/usr/share/fonts/truetype/noto/Noto{name}-Regular.ttf";

    public static string Fixture(string name) => Path.Combine(AppContext.BaseDirectory, "Fixtures", name);

    public static TrueTypeFont Font(string path) => TrueTypeFont.Parse(File.ReadAllBytes(path));

    public static Schrift Schrift(string path, int index = 0) => Text.Schrift.Laden(File.ReadAllBytes(path), index);

    /// <summary>Whether the directory's checksum of head counts head's checksumAdjustment as 0, as the sfnt format asks.</summary>
    public static bool HeadChecksumStimmt(ReadOnlySpan<byte> sfnt)
    {
        int eintrag = 12;
        while (System.Text.Encoding.ASCII.GetString(sfnt.Slice(eintrag, 4)) != "head") eintrag += 16;
        byte[] head = new byte[56]; // 54 bytes, padded to whole words
        sfnt.Slice((int)BinaryPrimitives.ReadUInt32BigEndian(sfnt[(eintrag + 8)..]), 54).CopyTo(head);
        head.AsSpan(8, 4).Clear();
        uint summe = 0;
        for (int i = 0; i < head.Length; i += 4) summe += BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(i));
        return summe == BinaryPrimitives.ReadUInt32BigEndian(sfnt[(eintrag + 4)..]);
    }

    public static int[] Cps(string text) => [.. text.EnumerateRunes().Select(r => r.Value)];
}
