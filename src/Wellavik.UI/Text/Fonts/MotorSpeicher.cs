using System.Runtime.CompilerServices;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// Ein threadweiser Motorenspeicher: baut pro <see cref="TrueTypeFont"/>-Instanz
/// jeden Motor (GSUB, GPOS) genau einmal und reicht die fertige Referenz an jeden
/// weiteren Aufrufer desselben Threads weiter.
/// <para>
/// Die Einträge hängen an der Schrift (<see cref="ConditionalWeakTable{TKey,TValue}"/>)
/// und verschwinden mit deren Freigabe. Der Speicher ist threadstatisch und kommt
/// daher ohne Sperre aus.
/// </para>
/// </summary>
internal static class MotorSpeicher
{
    [ThreadStatic]
    private static ConditionalWeakTable<TrueTypeFont, Satz>? t_saetze;

    [ThreadStatic]
    private static int t_gebaut;

    /// <summary>Wie viele Motoren dieser Faden seit seinem Start tatsächlich
    /// gebaut hat; Treffer aus dem Speicher zählen nicht.</summary>
    internal static int GebauteMotoren => t_gebaut;

    private static Satz Hole(TrueTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        ConditionalWeakTable<TrueTypeFont, Satz> saetze = t_saetze ??= new ConditionalWeakTable<TrueTypeFont, Satz>();
        return saetze.GetValue(font, _ => new Satz());
    }

    internal static GsubEngine? Gsub(TrueTypeFont font)
    {
        Satz satz = Hole(font);
        if (!satz.GsubGebaut)
        {
            satz.Gsub = GsubEngine.Build(font);
            satz.GsubGebaut = true;
            t_gebaut++;
        }

        return satz.Gsub;
    }

    internal static GposEngine? Gpos(TrueTypeFont font)
    {
        Satz satz = Hole(font);
        if (!satz.GposGebaut)
        {
            satz.Gpos = GposEngine.Build(font);
            satz.GposGebaut = true;
            t_gebaut++;
        }

        return satz.Gpos;
    }

    /// <summary>Die Motoren einer Schrift und ob sie bereits gebaut wurden
    /// (ein fehlender Motor wird ebenfalls nur einmal versucht).</summary>
    private sealed class Satz
    {
        public GsubEngine? Gsub;
        public bool GsubGebaut;
        public GposEngine? Gpos;
        public bool GposGebaut;
    }
}
