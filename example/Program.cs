// Beispiel: die Bibliothek so, wie ihre Nutzer sie gebrauchen. Eine Schrift laden, einen Text setzen und
// umbrechen, ihn in den DrawingContext (Stand-in des Renderers) zeichnen und seine Glyphen als PDF-Objekte einbetten.
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Text.Fonts;
using Wellavik.UI.Text.Writer;

string pfad = args.Length > 0 ? args[0] : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
string text = args.Length > 1 ? args[1] : "Wellavik setzt Text mit Kerning (AV), Ligaturen (ffi) und Umlauten (Hëllo) in umbrochene Zeilen.";

var font = TrueTypeFont.Parse(File.ReadAllBytes(pfad));
Console.WriteLine($"{font.FamilyName} {font.SubfamilyName}: {font.GlyphCount} Glyphen");

var bibliothek = new Schriftbibliothek();
bibliothek.HinzufuegenDatei(pfad);
Schrift schrift = bibliothek.Finde(font.FamilyName ?? "") ?? throw new InvalidOperationException($"{pfad} liess sich nicht laden.");

var layout = new TextFormatierer(bibliothek).Formatiere(text, schrift, 16, 240);
foreach (var zeile in layout.Zeilen)
{
    Console.WriteLine($"Zeile ab {zeile.Anfang}, {zeile.Laenge} Zeichen, {zeile.Breite:0.0} DIP breit, {zeile.Laeufe.Count} Lauf/Läufe");
}

var dc = new DrawingContext();
dc.DrawTextLayout(new Brush(), layout, new Point(0, 0));
Console.WriteLine($"Gezeichnet: {dc.Drawn.Count} Glyphenläufe");

var glyphen = layout.Zeilen.SelectMany(z => z.Laeufe).Where(l => l.Schrift == schrift).SelectMany(l => l.Glyphen.ToArray()).ToHashSet();
var eingebettet = FontEmbedder.Embed(font, glyphen, 1, compress: true);
string ziel = Path.Combine(Path.GetTempPath(), "wellavik-schrift.objekte");
using (var datei = File.Create(ziel))
{
    foreach (var (id, objekt) in eingebettet.Objects)
    {
        datei.Write(System.Text.Encoding.ASCII.GetBytes($"{id.Number} {id.Generation} obj\n"));
        PdfObjectWriter.Write(objekt, datei);
        datei.Write("\nendobj\n"u8);
    }
}

Console.WriteLine($"{glyphen.Count} Glyphen als Teilschrift mit {eingebettet.SubsetProgram.GlyphCount} Glyphen eingebettet: {ziel}");
