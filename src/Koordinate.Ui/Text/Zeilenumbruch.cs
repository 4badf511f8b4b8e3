namespace Wellavik.UI.Text;

using System;
using System.Text;

/// <summary>
/// Unicode-Zeilenumbruch (UAX #14) für Texte ohne Arabisch: Wörterumbruch im Englischen, je Ideogramm im Ostasiatischen, je Leerzeichen im Spanischen, Kroatischen. Reine Prüfung auf Code-Intervalle, ohne Tabelle aus der Norm und ohne Handcode je Sprache.
/// </summary>
/// <remarks>
/// Die Liste ist eine bewusste Vereinfachung: sie umfasst Leerraum, Satzzeichen und Ideogramme, lässt die indirekten Bindungen fort; Gebietsschemata mit völlig eigenen Regeln (Thailändisch u. a.) liegen außerhalb.
/// </remarks>
public static class Zeilenumbruch {
    /// <summary>
    /// Markiert je Code-Punkt, ob dahinter ein Umbruch erlaubt ist.
    /// </summary>
    /// <param name="codepoints">Code-Punkte des Abschnitts.</param>
    /// <param name="nach">Ein Eintrag je Code-Punkt; der letzte ist <see cref="Umbruch.Pflicht"/>.</param>
    public static void Bestimme(ReadOnlySpan<int> codepoints, Span<Umbruch> nach) {
        if (nach.Length < codepoints.Length) {
            throw new ArgumentException("Der Ergebnispuffer ist kürzer als der Text.", nameof(nach));
        }

        int n = codepoints.Length;
        for (int i = 0; i < n; i++) {
            nach[i] = i == n - 1 ? Umbruch.Pflicht : Regel(i > 0 ? codepoints[i - 1] : -1, codepoints[i], codepoints[i + 1]);
        }
    }

    /// <summary>
    /// Ob ein Code-Punkt Leerraum ist, hinter dem erlaubt umzubrechen ist.
    /// </summary>
    public static bool IstLeerraum(int cp) {
        return cp == 0x20 || cp == 0x09 || cp == 0x1680 || (cp >= 0x2000 && cp <= 0x200A && cp != 0x2007) || cp == 0x205F || cp == 0x3000;
    }

    /// <summary>
    /// Ob ein Code-Punkt einen Pflicht-Umbruch erzwingt (LF, CR, LS, PS).
    /// </summary>
    public static bool IstHarterUmbruch(int cp) {
        return cp == 0x0A || cp == 0x0D || cp == 0x2028 || cp == 0x2029;
    }

    // Die unten stehende Reihenfolge folgt den Regelnummern der Norm.
    private static Umbruch Regel(int davor, int a, int b) {
        if (a == 0x0D) {
            return b == 0x0A ? Umbruch.Keiner : Umbruch.Pflicht;
        }

        if (a == 0x0A || a == 0x2028 || a == 0x2029) {
            return Umbruch.Pflicht;
        }

        if (IstHarterUmbruch(b)) {
            return Umbruch.Keiner;
        }

        if (IstKombinierend(b) || a == 0x200D || b == 0x200D) {
            return Umbruch.Keiner;
        }

        if (IstSchliessend(b) || IstLeerraum(b) || IstOeffnend(a)) {
            return Umbruch.Keiner;
        }

        if (IstLeerraum(a) || a == 0x200B) {
            return Umbruch.Erlaubt;
        }

        if ((a == '-' || a == 0x2010 || a == 0x2013) && IstBuchstabe(davor) && IstBuchstabe(b)) {
            return Umbruch.Erlaubt;
        }

        if (IstIdeogramm(a) || IstIdeogramm(b)) {
            return Umbruch.Erlaubt;
        }

        return Umbruch.Keiner;
    }

    private static bool IstBuchstabe(int cp) {
        return Rune.TryCreate(cp, out Rune r) && Rune.IsLetter(r);
    }

    private static bool IstKombinierend(int cp) {
        if (cp >= 0x1F3FB && cp <= 0x1F3FF) {
            return true;
        }

        return Rune.TryCreate(cp, out Rune r) && Rune.GetUnicodeCategory(r) is System.Globalization.UnicodeCategory.NonSpacingMark or System.Globalization.UnicodeCategory.SpacingCombiningMark or System.Globalization.UnicodeCategory.EnclosingMark;
    }

    private static bool IstSchliessend(int cp) {
        return cp is 0x21 or 0x29 or 0x2C or 0x2E or 0x3A or 0x3B or 0x3F or 0x5D or 0x7D or 0x2019 or 0x201D or 0x203A or 0x3001 or 0x3002 or 0x3009 or 0x300B or 0x300D or 0x300F or 0x3011 or 0x3015 or 0x3017 or 0x3019 or 0x301B or 0xFF01 or 0xFF09 or 0xFF0C or 0xFF0E or 0xFF1A or 0xFF1B or 0xFF1F or 0xFF3D or 0xFF5D or 0xFF63;
    }

    private static bool IstOeffnend(int cp) {
        return cp is 0x28 or 0x5B or 0x7B or 0xA1 or 0xBF or 0x2018 or 0x201C or 0x201E or 0x2039 or 0x3008 or 0x300A or 0x300C or 0x300E or 0x3010 or 0x3014 or 0x3016 or 0x3018 or 0x301A or 0xFF08 or 0xFF3B or 0xFF5B or 0xFF62;
    }

    private static bool IstIdeogramm(int cp) {
        return cp >= 0x2E80 && cp <= 0x2FFF || cp >= 0x3040 && cp <= 0x31FF || (cp >= 0x3400 && cp <= 0x4DBF) || (cp >= 0x4E00 && cp <= 0x9FFF) || (cp >= 0xF900 && cp <= 0xFAFF) || (cp >= 0xAC00 && cp <= 0xD7A3) || (cp >= 0xFF66 && cp <= 0xFF9F) || cp >= 0x20000 && cp <= 0x3FFFF;
    }
}
