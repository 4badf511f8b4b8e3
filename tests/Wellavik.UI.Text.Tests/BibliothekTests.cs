/*
 * Tests for the font library: scanning a folder, reporting broken files, matching faces by family,
 * weight and slant, preferring project fonts over system ones, following the fallback chain per
 * character, and listing system font folders. Each test builds its own Schriftbibliothek. The
 * first test fills a temporary folder that Dispose deletes, and the last depends on the fonts
 * installed on the machine.
 */
namespace Wellavik.UI.Text.Tests;

public sealed class BibliothekTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty temporary folder,
    /// which Dispose removes with everything in it.
    /// </summary>
    private readonly string _ordner = Directory.CreateTempSubdirectory("schriften").FullName;

    public void Dispose() => Directory.Delete(_ordner, recursive: true);

    /// <summary>
    /// Copies a font into the temporary folder, or into the subfolder named by unter, and returns
    /// the copy's full path.
    /// </summary>
    private string Kopie(string datei, string? unter = null)
    {
        string ziel = Path.Combine(_ordner, unter ?? "", Path.GetFileName(datei));
        // Creates the subfolder when unter is given. With unter null the combined path points
        // straight into the temporary folder, which already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
        File.Copy(datei, ziel);
        return ziel;
    }

    [Fact]
    public void Folder_scan_counts_fonts_reports_broken_files_and_matches_by_css_rules()
    {
        // The Bold face goes into the subfolder "tief", so the count of 4 below shows that the
        // scan also reaches subfolders.
        foreach (var schnitt in new[] { "", "-Bold", "-Oblique", "-ExtraLight" })
            Kopie(Schriften.DejaVuOrdner + $"DejaVuSans{schnitt}.ttf", schnitt == "-Bold" ? "tief" : null);
        string kaputt = Path.Combine(_ordner, "kaputt.ttf");
        // A .ttf file of 100 zero bytes has no readable font tables, so it must be reported
        // instead of counted.
        File.WriteAllBytes(kaputt, new byte[100]);
        File.WriteAllText(Path.Combine(_ordner, "liesmich.txt"), "keine Schrift");
        var bibliothek = new Schriftbibliothek();

        // Only the four DejaVu files count. The broken .ttf and the .txt file add nothing.
        Assert.Equal(4, bibliothek.DurchsucheOrdner(_ordner));

        Assert.Contains(bibliothek.Meldungen, m => m.Quelle == kaputt);
        // A file without a font extension is skipped silently, with no message.
        Assert.DoesNotContain(bibliothek.Meldungen, m => m.Quelle.EndsWith(".txt"));
        Assert.Equal("Bold", bibliothek.Finde("DejaVu Sans", 700)?.Schnitt);
        // The family is matched regardless of case, and the Oblique face answers a request for
        // italic.
        Assert.Equal("Oblique", bibliothek.Finde("dejavu sans", kursiv: true)?.Schnitt);
        // By CSS rules a weight above 500 first looks for heavier faces and then lighter ones, so
        // 900 finds no heavier face and falls back to Bold.
        Assert.Equal("Bold", bibliothek.Finde("DejaVu Sans", 900)?.Schnitt);
        // A weight under 400 looks lighter first and then heavier, so 100 ends at ExtraLight, the
        // lightest face present.
        Assert.Equal("ExtraLight", bibliothek.Finde("DejaVu Sans", 100)?.Schnitt);
        // For 500, CSS checks weights below the target before those above 500, so Book wins over
        // Bold.
        Assert.Equal("Book", bibliothek.Finde("DejaVu Sans", 500)?.Schnitt);
        Assert.Null(bibliothek.Finde("Unbekannt"));
        // A path that does not exist adds no font but still leaves a message.
        Assert.Equal(0, bibliothek.HinzufuegenDatei(Path.Combine(_ordner, "fehlt.ttf")));
        Assert.Contains(bibliothek.Meldungen, m => m.Quelle.EndsWith("fehlt.ttf"));
    }

    [Fact]
    public void Project_fonts_win_and_fallbacks_follow_the_chain()
    {
        var bibliothek = new Schriftbibliothek();
        bibliothek.HinzufuegenDatei(Schriften.DejaVu, SchriftHerkunft.System);
        // Without an origin argument the Bold file is registered as a project font, unlike the
        // three system fonts.
        bibliothek.HinzufuegenDatei(Schriften.DejaVuOrdner + "DejaVuSans-Bold.ttf");
        bibliothek.HinzufuegenDatei(Schriften.Noto("SansThai"), SchriftHerkunft.System);
        bibliothek.HinzufuegenDatei(Schriften.NotoCjk, SchriftHerkunft.System);
        var sans = Schriften.Schrift(Schriften.DejaVu);

        bibliothek.SetzeErsatzfamilien(["Unbekannt", "Noto Sans Thai", "Noto Sans CJK JP"]);

        // Even at the default weight the project's Bold face is returned, not the system's regular
        // one.
        Assert.Equal("Bold", bibliothek.Finde("DejaVu Sans")?.Schnitt);
        // The chain is walked in order. "Unbekannt" is not in the library, so the first family
        // found is the Thai one.
        Assert.Equal("Noto Sans Thai", bibliothek.Rueckfall()?.Familie);
        Assert.Equal("Noto Sans Thai", bibliothek.FuerZeichen('ก', sans).Familie);
        // The Thai font lacks the CJK character, so the search moves on to the next family in the
        // chain.
        Assert.Equal("Noto Sans CJK JP", bibliothek.FuerZeichen('漢', sans).Familie);
        Assert.Same(sans, bibliothek.FuerZeichen('a', sans));
        // When neither the base font nor any chain font has the code point, the base font itself
        // comes back.
        Assert.Same(sans, bibliothek.FuerZeichen(0x10FFFD, sans));
        // a project font that no longer loads is passed over for the system's.
        string weg = Kopie(Schriften.Noto("SansThai"));
        bibliothek.HinzufuegenDatei(weg);
        // Deleting the copy after registration makes the project entry fail when Finde tries to
        // load it.
        File.Delete(weg);
        Assert.Equal("Noto Sans Thai", bibliothek.Finde("Noto Sans Thai")?.Familie);
    }

    [Fact]
    public void System_fonts_are_found_in_the_xdg_folders()
    {
        var bibliothek = new Schriftbibliothek();

        // Needs a machine with more than 100 installed fonts, DejaVu Sans among them.
        Assert.True(bibliothek.DurchsucheSystemschriften() > 100);
        Assert.Equal("DejaVu Sans", bibliothek.Finde("DejaVu Sans")?.Familie);
        // XDG_DATA_HOME is unset, so the user folder is home/.local/share/fonts. In XDG_DATA_DIRS
        // the relative "relativ" is dropped and "/opt/" equals "/opt", giving /opt/fonts once. The
        // legacy ~/.fonts comes last.
        Assert.Equal(["/home/u/.local/share/fonts", "/opt/fonts", "/home/u/.fonts"],
            Systemschriftordner.Fuer(Plattform.Linux, name => name == "XDG_DATA_DIRS" ? "/opt:relativ:/opt/" : null, "/home/u"));
        // XDG_DATA_HOME gives /data/fonts. The unset XDG_DATA_DIRS falls back to /usr/local/share
        // and /usr/share, and an empty home adds no home folders.
        Assert.Equal(["/data/fonts", "/usr/local/share/fonts", "/usr/share/fonts"],
            Systemschriftordner.Fuer(Plattform.Linux, name => name == "XDG_DATA_HOME" ? "/data" : null, ""));
    }
}
