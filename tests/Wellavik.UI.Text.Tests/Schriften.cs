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

    public static int[] Cps(string text) => [.. text.EnumerateRunes().Select(r => r.Value)];
}
