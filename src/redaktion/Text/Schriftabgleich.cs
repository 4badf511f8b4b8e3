using System;
using System.Collections.Generic;

namespace Wellavik.UI.Text;

/// <summary>
/// Wählt den Schnitt einer Familie nach dem CSS-Schriftabgleich: Breite zuerst, dann Normal/Kursiv, dann Gewicht.
/// Fehlt der gewünschte Wert, wird nach der CSS-Regel zuerst in die eine, dann in die andere Richtung gesucht.
/// </summary>
internal static class Schriftabgleich
{
    /// <summary>Grenzt <c>kandidaten</c> schrittweise ein (die Liste wird dabei verändert) und liefert den gewählten
    /// Eintrag. Die Herkunft (Projekt vor System) und die Familie wählt der Aufrufer.</summary>
    public static SchriftEintrag? Waehle(List<SchriftEintrag> kandidaten, int gewicht, int breite, bool kursiv)
    {
        int b = BesteBreite(kandidaten, breite);
        kandidaten.RemoveAll(e => e.Breite != b);
        bool k = kandidaten.Exists(e => e.Kursiv == kursiv) ? kursiv : !kursiv;
        kandidaten.RemoveAll(e => e.Kursiv != k);
        int g = BestesGewicht(kandidaten, gewicht);
        return kandidaten.Find(e => e.Gewicht == g);
    }

    internal static int BesteBreite(List<SchriftEintrag> k, int wunsch)
    {
        if (k.Exists(e => e.Breite == wunsch))
        {
            return wunsch;
        }

        int unter = Groesste(k, e => e.Breite, w => w < wunsch);
        int ueber = Kleinste(k, e => e.Breite, w => w > wunsch);
        return wunsch > 5 ? ueber != int.MaxValue ? ueber : unter : unter != int.MinValue ? unter : ueber;
    }

    internal static int BestesGewicht(List<SchriftEintrag> k, int wunsch)
    {
        if (k.Exists(e => e.Gewicht == wunsch))
        {
            return wunsch;
        }

        int unter = Groesste(k, e => e.Gewicht, w => w < wunsch);
        int ueber = Kleinste(k, e => e.Gewicht, w => w > wunsch);
        if (wunsch is >= 400 and <= 500)
        {
            int dazwischen = Kleinste(k, e => e.Gewicht, w => w > wunsch && w <= 500);
            return dazwischen != int.MaxValue ? dazwischen
                : unter != int.MinValue ? unter : ueber;
        }

        return wunsch < 400
            ? unter != int.MinValue ? unter : ueber
            : ueber != int.MaxValue ? ueber : unter;
    }

    private static int Groesste(List<SchriftEintrag> k, System.Func<SchriftEintrag, int> wert, System.Func<int, bool> passt)
    {
        int beste = int.MinValue;
        foreach (var e in k)
        {
            if (passt(wert(e)) && wert(e) > beste)
            {
                beste = wert(e);
            }
        }

        return beste;
    }

    private static int Kleinste(List<SchriftEintrag> k, System.Func<SchriftEintrag, int> wert, System.Func<int, bool> passt)
    {
        int beste = int.MaxValue;
        foreach (var e in k)
        {
            if (passt(wert(e)) && wert(e) < beste)
            {
                beste = wert(e);
            }
        }

        return beste;
    }
}
