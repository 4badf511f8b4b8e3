namespace Wellavik.UI.Text.Shaping;

/// <summary>
/// Indische Silbenkategorie (Unicode-Eigenschaftsdaten
/// <c>IndicSyllabicCategory.txt</c>).
/// </summary>
public enum IndicSyllabic : byte
{
    /// <summary>Sonstiges.</summary>
    Other = 0,
    /// <summary>Konsonant.</summary>
    Consonant = 1,
    /// <summary>Toter Konsonant.</summary>
    ConsonantDead = 2,
    /// <summary>Konsonantenplatzhalter.</summary>
    ConsonantPlaceholder = 3,
    /// <summary>Vorangehendes Repha.</summary>
    ConsonantPrecedingRepha = 4,
    /// <summary>Nachfolgendes Repha.</summary>
    ConsonantSucceedingRepha = 5,
    /// <summary>Untergesetzter Konsonant.</summary>
    ConsonantSubjoined = 6,
    /// <summary>Medialer Konsonant.</summary>
    ConsonantMedial = 7,
    /// <summary>Finaler Konsonant.</summary>
    ConsonantFinal = 8,
    /// <summary>Kopfbuchstabe.</summary>
    ConsonantHeadLetter = 9,
    /// <summary>Initial nachgestellter Konsonant.</summary>
    ConsonantInitialPostfixed = 10,
    /// <summary>Konsonant mit Stapler.</summary>
    ConsonantWithStacker = 11,
    /// <summary>Präfigierter Konsonant.</summary>
    ConsonantPrefixed = 12,
    /// <summary>Konsonanten-Killer.</summary>
    ConsonantKiller = 13,
    /// <summary>Vokal.</summary>
    Vowel = 14,
    /// <summary>Unabhängiger Vokal.</summary>
    VowelIndependent = 15,
    /// <summary>Abhängiger Vokal.</summary>
    VowelDependent = 16,
    /// <summary>Virama-Zeichen.</summary>
    Virama = 17,
    /// <summary>Reiner Killer.</summary>
    PureKiller = 18,
    /// <summary>Unsichtbarer Stapler.</summary>
    InvisibleStacker = 19,
    /// <summary>Nukta.</summary>
    Nukta = 20,
    /// <summary>Bindu.</summary>
    Bindu = 21,
    /// <summary>Visarga.</summary>
    Visarga = 22,
    /// <summary>Avagraha.</summary>
    Avagraha = 23,
    /// <summary>Kantillationszeichen.</summary>
    CantillationMark = 24,
    /// <summary>Geminationszeichen.</summary>
    GeminationMark = 25,
    /// <summary>Silbenmodifikator.</summary>
    SyllableModifier = 26,
    /// <summary>Tonzeichen.</summary>
    ToneMark = 27,
    /// <summary>Tonbuchstabe.</summary>
    ToneLetter = 28,
    /// <summary>Registerschalter.</summary>
    RegisterShifter = 29,
    /// <summary>Modifizierender Buchstabe.</summary>
    ModifyingLetter = 30,
    /// <summary>Ziffer.</summary>
    Number = 31,
    /// <summary>Ziffernverbinder.</summary>
    NumberJoiner = 32,
    /// <summary>Brahmi-Verbindungsziffer.</summary>
    BrahmiJoiningNumber = 33,
    /// <summary>Nichtverbinder.</summary>
    NonJoiner = 34,
    /// <summary>Verbinder.</summary>
    Joiner = 35,
}
