namespace Wellavik.UI.Text.Shaping;

using System;
using System.Collections.Generic;

/// <summary>
/// Weist jedem Code-Punkt die Form zu, die beim Zeichnen verbindet. Verbindet ein arabischer Schreiber Zeichen und wählt je nach Stelle im Wort unterschiedliche Formen. Die Zuweisung folgt der Rohform (Charakter) in der nebenstehenden Tabelle und den Regeln der Form.
/// </summary>
public static class ArabicJoiner {
    /// <summary>
    /// Bestimmt für jeden Code-Punkt die Form, in der er zu zeichnen ist.
    /// </summary>
    /// <param name="codepoints">Die Code-Punkte eines Abschnitts, in Lesereihenfolge.</param>
    /// <returns>Die Form je Eintrag, gleichlang wie <paramref name="codepoints"/>.</returns>
    public static JoiningForm[] Join(IReadOnlyList<int> codepoints) {
        if (codepoints == null) {
            throw new ArgumentNullException(nameof(codepoints));
        }

        int n = codepoints.Count;
        var result = new JoiningForm[n];
        for (int i = 0; i < n; i++) {
            JoiningType type = JoiningTypeTable.Of(codepoints[i]);
            if (type == JoiningType.Transparent || type == JoiningType.JoinCausing) {
                result[i] = JoiningForm.None;
                continue;
            }

            JoiningType prev = NeighbourType(codepoints, PreviousNonTransparent(codepoints, i));
            JoiningType next = NeighbourType(codepoints, NextNonTransparent(codepoints, i, n));
            bool joinLeft = CanJoinRight(type) && CanJoinLeft(prev);
            bool joinRight = CanJoinLeft(type) && CanJoinRight(next);

            result[i] = joinLeft
                ? joinRight ? JoiningForm.Medial : JoiningForm.Final
                : joinRight ? JoiningForm.Initial : JoiningForm.Isolated;
        }

        return result;
    }

    private static bool CanJoinRight(JoiningType t) {
        return t is JoiningType.RightJoining or JoiningType.DualJoining or JoiningType.JoinCausing;
    }

    private static bool CanJoinLeft(JoiningType t) {
        return t is JoiningType.LeftJoining or JoiningType.DualJoining or JoiningType.JoinCausing;
    }

    private static int PreviousNonTransparent(IReadOnlyList<int> cps, int i) {
        int j = i - 1;
        while (j >= 0 && JoiningTypeTable.Of(cps[j]) == JoiningType.Transparent) {
            j--;
        }

        return j;
    }

    private static int NextNonTransparent(IReadOnlyList<int> cps, int i, int n) {
        int j = i + 1;
        while (j < n && JoiningTypeTable.Of(cps[j]) == JoiningType.Transparent) {
            j++;
        }

        return j;
    }

    private static JoiningType NeighbourType(IReadOnlyList<int> cps, int index) {
        return index >= 0 && index < cps.Count ? JoiningTypeTable.Of(cps[index]) : JoiningType.NonJoining;
    }
}
