namespace Wellavik.UI.Text;

/// <summary>Oberfläche für Schriftarten, Textmessung und PDF-Textausgabe.</summary>
public static class TextBibliothek
{
    /// <summary>Name der Bibliothek.</summary>
    public const string Name = "Wellavik.UI.Text";
}
