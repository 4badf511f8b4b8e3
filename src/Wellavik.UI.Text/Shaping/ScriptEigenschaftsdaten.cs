namespace Wellavik.UI.Text.Shaping;

/// <summary>
/// Schrift (Script) eines Textabschnitts nach den Unicode-Scriptdaten.
/// </summary>
public enum Script : byte
{
    /// <summary>Unbekannt.</summary>
    Unknown,

    /// <summary>Adlam.</summary>
    Adlam,

    /// <summary>Ahom.</summary>
    Ahom,

    /// <summary>Anatolische Hieroglyphen.</summary>
    Anatolian_Hieroglyphs,

    /// <summary>Arabisch.</summary>
    Arabic,

    /// <summary>Armenisch.</summary>
    Armenian,

    /// <summary>Avestisch.</summary>
    Avestan,

    /// <summary>Balinesisch.</summary>
    Balinese,

    /// <summary>Bamum.</summary>
    Bamum,

    /// <summary>Bassa Vah.</summary>
    Bassa_Vah,

    /// <summary>Batak.</summary>
    Batak,

    /// <summary>Bengalisch.</summary>
    Bengali,

    /// <summary>Beria Erfe.</summary>
    Beria_Erfe,

    /// <summary>Bhaiksuki.</summary>
    Bhaiksuki,

    /// <summary>Bopomofo.</summary>
    Bopomofo,

    /// <summary>Brahmi.</summary>
    Brahmi,

    /// <summary>Braille.</summary>
    Braille,

    /// <summary>Buginesisch.</summary>
    Buginese,

    /// <summary>Buhid.</summary>
    Buhid,

    /// <summary>Kanadische Silbenschrift.</summary>
    Canadian_Aboriginal,

    /// <summary>Karisch.</summary>
    Carian,

    /// <summary>Kaukasisch-Albanisch.</summary>
    Caucasian_Albanian,

    /// <summary>Chakma.</summary>
    Chakma,

    /// <summary>Cham.</summary>
    Cham,

    /// <summary>Cherokee.</summary>
    Cherokee,

    /// <summary>Choresmisch.</summary>
    Chorasmian,

    /// <summary>Gemeinsam.</summary>
    Common,

    /// <summary>Koptisch.</summary>
    Coptic,

    /// <summary>Keilschrift.</summary>
    Cuneiform,

    /// <summary>Zypriotisch.</summary>
    Cypriot,

    /// <summary>Zypro-Minoisch.</summary>
    Cypro_Minoan,

    /// <summary>Kyrillisch.</summary>
    Cyrillic,

    /// <summary>Deseret.</summary>
    Deseret,

    /// <summary>Devanagari.</summary>
    Devanagari,

    /// <summary>Dives Akuru.</summary>
    Dives_Akuru,

    /// <summary>Dogra.</summary>
    Dogra,

    /// <summary>Duployan.</summary>
    Duployan,

    /// <summary>Ägyptische Hieroglyphen.</summary>
    Egyptian_Hieroglyphs,

    /// <summary>Elbasan.</summary>
    Elbasan,

    /// <summary>Elymäisch.</summary>
    Elymaic,

    /// <summary>Äthiopisch.</summary>
    Ethiopic,

    /// <summary>Garay.</summary>
    Garay,

    /// <summary>Georgisch.</summary>
    Georgian,

    /// <summary>Glagolitisch.</summary>
    Glagolitic,

    /// <summary>Gotisch.</summary>
    Gothic,

    /// <summary>Grantha.</summary>
    Grantha,

    /// <summary>Griechisch.</summary>
    Greek,

    /// <summary>Gujarati.</summary>
    Gujarati,

    /// <summary>Gunjala Gondi.</summary>
    Gunjala_Gondi,

    /// <summary>Gurmukhi.</summary>
    Gurmukhi,

    /// <summary>Gurung Khema.</summary>
    Gurung_Khema,

    /// <summary>Han.</summary>
    Han,

    /// <summary>Hangul.</summary>
    Hangul,

    /// <summary>Hanifi Rohingya.</summary>
    Hanifi_Rohingya,

    /// <summary>Hanunoo.</summary>
    Hanunoo,

    /// <summary>Hatran.</summary>
    Hatran,

    /// <summary>Hebräisch.</summary>
    Hebrew,

    /// <summary>Hiragana.</summary>
    Hiragana,

    /// <summary>Reichsaramäisch.</summary>
    Imperial_Aramaic,

    /// <summary>Vererbt.</summary>
    Inherited,

    /// <summary>Inschriften-Pahlavi.</summary>
    Inscriptional_Pahlavi,

    /// <summary>Inschriften-Parthisch.</summary>
    Inscriptional_Parthian,

    /// <summary>Javanisch.</summary>
    Javanese,

    /// <summary>Kaithi.</summary>
    Kaithi,

    /// <summary>Kannada.</summary>
    Kannada,

    /// <summary>Katakana.</summary>
    Katakana,

    /// <summary>Kawi.</summary>
    Kawi,

    /// <summary>Kayah Li.</summary>
    Kayah_Li,

    /// <summary>Kharoshthi.</summary>
    Kharoshthi,

    /// <summary>Khitan kleine Schrift.</summary>
    Khitan_Small_Script,

    /// <summary>Khmer.</summary>
    Khmer,

    /// <summary>Khojki.</summary>
    Khojki,

    /// <summary>Khudawadi.</summary>
    Khudawadi,

    /// <summary>Kirat Rai.</summary>
    Kirat_Rai,

    /// <summary>Laotisch.</summary>
    Lao,

    /// <summary>Lateinisch.</summary>
    Latin,

    /// <summary>Lepcha.</summary>
    Lepcha,

    /// <summary>Limbu.</summary>
    Limbu,

    /// <summary>Linear A.</summary>
    Linear_A,

    /// <summary>Linear B.</summary>
    Linear_B,

    /// <summary>Lisu.</summary>
    Lisu,

    /// <summary>Lykisch.</summary>
    Lycian,

    /// <summary>Lydisch.</summary>
    Lydian,

    /// <summary>Mahajani.</summary>
    Mahajani,

    /// <summary>Makasar.</summary>
    Makasar,

    /// <summary>Malayalam.</summary>
    Malayalam,

    /// <summary>Mandäisch.</summary>
    Mandaic,

    /// <summary>Manichäisch.</summary>
    Manichaean,

    /// <summary>Marchen.</summary>
    Marchen,

    /// <summary>Masaram Gondi.</summary>
    Masaram_Gondi,

    /// <summary>Medefaidrin.</summary>
    Medefaidrin,

    /// <summary>Meetei Mayek.</summary>
    Meetei_Mayek,

    /// <summary>Mende Kikakui.</summary>
    Mende_Kikakui,

    /// <summary>Meroitisch Kursiv.</summary>
    Meroitic_Cursive,

    /// <summary>Meroitische Hieroglyphen.</summary>
    Meroitic_Hieroglyphs,

    /// <summary>Miao.</summary>
    Miao,

    /// <summary>Modi.</summary>
    Modi,

    /// <summary>Mongolisch.</summary>
    Mongolian,

    /// <summary>Mro.</summary>
    Mro,

    /// <summary>Multani.</summary>
    Multani,

    /// <summary>Myanmar.</summary>
    Myanmar,

    /// <summary>Nabatäisch.</summary>
    Nabataean,

    /// <summary>Nag Mundari.</summary>
    Nag_Mundari,

    /// <summary>Nandinagari.</summary>
    Nandinagari,

    /// <summary>Neu-Tai-Lue.</summary>
    New_Tai_Lue,

    /// <summary>Newa.</summary>
    Newa,

    /// <summary>Nko.</summary>
    Nko,

    /// <summary>Nüshu.</summary>
    Nushu,

    /// <summary>Nyiakeng Puachue Hmong.</summary>
    Nyiakeng_Puachue_Hmong,

    /// <summary>Ogham.</summary>
    Ogham,

    /// <summary>Ol Chiki.</summary>
    Ol_Chiki,

    /// <summary>Ol Onal.</summary>
    Ol_Onal,

    /// <summary>Altungarisch.</summary>
    Old_Hungarian,

    /// <summary>Altitalisch.</summary>
    Old_Italic,

    /// <summary>Altnordarabisch.</summary>
    Old_North_Arabian,

    /// <summary>Altpermisch.</summary>
    Old_Permic,

    /// <summary>Altpersisch.</summary>
    Old_Persian,

    /// <summary>Altsogdisch.</summary>
    Old_Sogdian,

    /// <summary>Altsüdarabisch.</summary>
    Old_South_Arabian,

    /// <summary>Alttürkisch.</summary>
    Old_Turkic,

    /// <summary>Altuigurisch.</summary>
    Old_Uyghur,

    /// <summary>Oriya.</summary>
    Oriya,

    /// <summary>Osage.</summary>
    Osage,

    /// <summary>Osmanya.</summary>
    Osmanya,

    /// <summary>Pahawh Hmong.</summary>
    Pahawh_Hmong,

    /// <summary>Palmyrenisch.</summary>
    Palmyrene,

    /// <summary>Pau Cin Hau.</summary>
    Pau_Cin_Hau,

    /// <summary>Phags-pa.</summary>
    Phags_Pa,

    /// <summary>Phönizisch.</summary>
    Phoenician,

    /// <summary>Psalter-Pahlavi.</summary>
    Psalter_Pahlavi,

    /// <summary>Rejang.</summary>
    Rejang,

    /// <summary>Runisch.</summary>
    Runic,

    /// <summary>Samaritanisch.</summary>
    Samaritan,

    /// <summary>Saurashtra.</summary>
    Saurashtra,

    /// <summary>Sharada.</summary>
    Sharada,

    /// <summary>Shavian.</summary>
    Shavian,

    /// <summary>Siddham.</summary>
    Siddham,

    /// <summary>Sidetisch.</summary>
    Sidetic,

    /// <summary>Gebärdenschrift.</summary>
    SignWriting,

    /// <summary>Singhalesisch.</summary>
    Sinhala,

    /// <summary>Sogdisch.</summary>
    Sogdian,

    /// <summary>Sora Sompeng.</summary>
    Sora_Sompeng,

    /// <summary>Soyombo.</summary>
    Soyombo,

    /// <summary>Sundanesisch.</summary>
    Sundanese,

    /// <summary>Sunuwar.</summary>
    Sunuwar,

    /// <summary>Syloti Nagri.</summary>
    Syloti_Nagri,

    /// <summary>Syrisch.</summary>
    Syriac,

    /// <summary>Tagalog.</summary>
    Tagalog,

    /// <summary>Tagbanwa.</summary>
    Tagbanwa,

    /// <summary>Tai Le.</summary>
    Tai_Le,

    /// <summary>Tai Tham.</summary>
    Tai_Tham,

    /// <summary>Tai Viet.</summary>
    Tai_Viet,

    /// <summary>Tai Yo.</summary>
    Tai_Yo,

    /// <summary>Takri.</summary>
    Takri,

    /// <summary>Tamil.</summary>
    Tamil,

    /// <summary>Tangsa.</summary>
    Tangsa,

    /// <summary>Tangut.</summary>
    Tangut,

    /// <summary>Telugu.</summary>
    Telugu,

    /// <summary>Thaana.</summary>
    Thaana,

    /// <summary>Thai.</summary>
    Thai,

    /// <summary>Tibetisch.</summary>
    Tibetan,

    /// <summary>Tifinagh.</summary>
    Tifinagh,

    /// <summary>Tirhuta.</summary>
    Tirhuta,

    /// <summary>Todhri.</summary>
    Todhri,

    /// <summary>Tolong Siki.</summary>
    Tolong_Siki,

    /// <summary>Toto.</summary>
    Toto,

    /// <summary>Tulu-Tigalari.</summary>
    Tulu_Tigalari,

    /// <summary>Ugaritisch.</summary>
    Ugaritic,

    /// <summary>Vai.</summary>
    Vai,

    /// <summary>Vithkuqi.</summary>
    Vithkuqi,

    /// <summary>Wancho.</summary>
    Wancho,

    /// <summary>Warang Citi.</summary>
    Warang_Citi,

    /// <summary>Jesidisch.</summary>
    Yezidi,

    /// <summary>Yi.</summary>
    Yi,

    /// <summary>Zanabazar Square.</summary>
    Zanabazar_Square,
}
