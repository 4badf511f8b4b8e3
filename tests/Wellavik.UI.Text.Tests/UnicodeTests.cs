/*
 * Tests the Unicode pieces beneath shaping: bidi level resolution and reordering, the packed
 * tables of bidi classes, Indic categories and joining types, line-break opportunities, Arabic
 * joining forms and script itemization. Each test calls a static entry point directly with code
 * points from Schriften.Cps and checks the exact result for each code point.
 */
using Wellavik.UI.Text.Shaping;

namespace Wellavik.UI.Text.Tests;

public class UnicodeTests
{
    [Fact]
    public void Bidi_resolves_levels_and_reverses_the_hebrew_part()
    {
        var result = BidiAlgorithm.Resolve(Schriften.Cps("abc אבג"));

        Assert.Equal(0, result.ParagraphLevel);
        // The space lies between L and R at the paragraph edge of level 0, so it stays at 0; only
        // the three Hebrew letters rise to 1.
        Assert.Equal([0, 0, 0, 0, 1, 1, 1], result.Levels);
        // VisualOrder lists logical indices from left to right, with the level-1 run at indices 4
        // to 6 reversed.
        Assert.Equal([0, 1, 2, 3, 6, 5, 4], result.VisualOrder);
        // With a Hebrew letter as the first strong character, the paragraph level becomes 1.
        Assert.Equal(1, BidiAlgorithm.Resolve(Schriften.Cps("שלום abc")).ParagraphLevel);
    }

    [Fact]
    public void Bidi_classes_come_from_the_packed_table()
    {
        // The samples are one per class: Latin letter, Hebrew (R) versus Arabic (AL) letter,
        // European digit, space, and a combining acute as nonspacing mark.
        Assert.Equal(BidiClass.L, BidiClassTable.Of('a'));
        Assert.Equal(BidiClass.R, BidiClassTable.Of(0x05D0));
        Assert.Equal(BidiClass.AL, BidiClassTable.Of(0x0627));
        Assert.Equal(BidiClass.EN, BidiClassTable.Of('1'));
        Assert.Equal(BidiClass.WS, BidiClassTable.Of(' '));
        Assert.Equal(BidiClass.NSM, BidiClassTable.Of(0x0301));
    }

    [Fact]
    public void Indic_categories_come_from_the_packed_table()
    {
        // The samples are Devanagari ka, the virama and the Khmer coeng, then the i matra, placed
        // left, and the ii matra, placed right.
        Assert.Equal(IndicSyllabic.Consonant, IndicCategory.Syllabic(0x0915));
        Assert.Equal(IndicSyllabic.Virama, IndicCategory.Syllabic(0x094D));
        Assert.Equal(IndicSyllabic.InvisibleStacker, IndicCategory.Syllabic(0x17D2));
        Assert.Equal(IndicPositional.Left, IndicCategory.Positional(0x093F));
        Assert.Equal(IndicPositional.Right, IndicCategory.Positional(0x0940));
    }

    [Fact]
    public void Line_breaks_follow_spaces_brackets_and_hard_breaks()
    {
        // Indices run a0, space1, b2, )3, space4, c5, CR6, LF7, d8, LF9, e10; nach[i] says whether
        // a break may follow code point i.
        int[] text = Schriften.Cps("a b) c\r\nd\ne");
        var nach = new Umbruch[text.Length];

        Zeilenumbruch.Bestimme(text, nach);

        Assert.Equal(Umbruch.Keiner, nach[0]);   // a|space
        Assert.Equal(Umbruch.Erlaubt, nach[1]);  // after the space
        Assert.Equal(Umbruch.Keiner, nach[2]);   // b|)
        Assert.Equal(Umbruch.Keiner, nach[6]);   // inside CR LF
        Assert.Equal(Umbruch.Pflicht, nach[7]);  // after LF
        Assert.Equal(Umbruch.Pflicht, nach[9]);
        // The end of text counts as a mandatory break.
        Assert.Equal(Umbruch.Pflicht, nach[^1]);
        // The output array must be as long as the text; a shorter one throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Zeilenumbruch.Bestimme(text, new Umbruch[2]));
    }

    [Fact]
    public void Arabic_joining_gives_positional_forms_across_transparent_marks()
    {
        // Alef joins only to the right, so the meem after it stands isolated.
        Assert.Equal([JoiningForm.Initial, JoiningForm.Medial, JoiningForm.Final, JoiningForm.Isolated],
            ArabicJoiner.Join(Schriften.Cps("سلام")));
        // a fatha (transparent) between sin and lam does not break the join; alef joins only to the right.
        Assert.Equal([JoiningForm.Initial, JoiningForm.None, JoiningForm.Medial, JoiningForm.Final],
            ArabicJoiner.Join(Schriften.Cps("سَلا")));
        // Latin letters do not join, while tatweel forces joins on both sides.
        Assert.Equal(JoiningType.NonJoining, JoiningTypeTable.Of('a'));
        Assert.Equal(JoiningType.JoinCausing, JoiningTypeTable.Of(0x0640));
    }

    [Fact]
    public void Script_runs_absorb_common_and_inherited_characters()
    {
        // The digit and the spaces are Common and join the Latin run; the Hebrew marks are
        // Inherited and '!' is Common, so both stay in the Hebrew run.
        Assert.Equal([new ScriptRun(0, 5, Script.Latin), new ScriptRun(5, 5, Script.Hebrew)],
            ScriptItemizer.Itemize(Schriften.Cps("1 ab שָׁם!")));
        // Text made only of Common characters keeps the Common script.
        Assert.Equal([new ScriptRun(0, 3, Script.Common)], ScriptItemizer.Itemize(Schriften.Cps("1, ")));
        // Empty input gives no runs.
        Assert.Empty(ScriptItemizer.Itemize([]));
    }
}
