using System;
using System.Collections.Generic;
using Wellavik.UI.Text.Objects;

namespace Wellavik.UI.Text.Fonts;

/// <summary>
/// An embedded Type0 font: the Type0 reference, the indirect objects that make it up, and the
/// next free object number.
/// </summary>
public readonly record struct EmbeddedFont(
    PdfReference Type0Reference,
    IReadOnlyList<(PdfObjectId Id, PdfObject Value)> Objects,
    int NextObjectNumber);

/// <summary>
/// The result of embedding a font for text rendering: the embedded font object chain plus the
/// embedded program and the glyph map, so the document pipeline can map each used original glyph
/// id to its embedded glyph id.
/// </summary>
public sealed record EmbeddedFontResult(
    PdfObject Type0Reference,
    IReadOnlyList<(PdfObjectId Id, PdfObject Value)> Objects,
    int NextObjectNumber,
    TrueTypeFont SubsetProgram,
    IReadOnlyDictionary<int, int> GlyphMap);

/// <summary>
/// Orchestrates the font embedding pipeline: subsets the used glyphs with <see cref="TrueTypeSubsetter"/>
/// (or <see cref="CffSubsetter"/> for CID-keyed CFF programs) and passes the resulting program to
/// <see cref="Type0FontBuilder"/>. The caller retains the <see cref="EmbeddedFontResult.GlyphMap"/> so it
/// can map each used original glyph id to its embedded glyph id.
/// </summary>
public static class FontEmbedder
{
    /// <summary>
    /// Embeds <paramref name="program"/> as a Type0 font, subsetting the glyphs named by
    /// <paramref name="usedGids"/>. A failure while subsetting does not propagate: <see cref="SubsetToUsedGlyphs"/>
    /// falls back to the whole program with an identity glyph map, and <see cref="EmbedCidKeyedSubset"/> falls
    /// back to <see cref="EmbedWholeFont"/>. Errors from building the font objects still propagate.
    /// </summary>
    /// <param name="program">The font program, TrueType or CFF.</param>
    /// <param name="usedGids">The original glyph ids the content uses.</param>
    /// <param name="firstObjectNumber">The first object id to assign.</param>
    /// <param name="compress">True to Flate-compress the font stream.</param>
    /// <param name="glyphToTextByOriginalGid">
    /// Optional mapping from the document's ORIGINAL glyph ids to their source text. The subsetter renumbers
    /// glyphs, so the builder receives the mapping re-keyed to subset ids (<see cref="EmbeddedFontResult.GlyphMap"/>).
    /// Null or empty: no text mapping is passed to the builder.
    /// </param>
    public static EmbeddedFontResult Embed(
        TrueTypeFont program,
        IReadOnlyCollection<int> usedGids,
        int firstObjectNumber,
        bool compress = false,
        IReadOnlyDictionary<int, string>? glyphToTextByOriginalGid = null)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(usedGids);

        // A CID-keyed CFF source is subsetted by the CFF subsetter; any other source by the TrueType subsetter.
        if (program.IsCidKeyedCff)
        {
            return EmbedCidKeyedSubset(program, usedGids, firstObjectNumber, compress, glyphToTextByOriginalGid);
        }

        var (subset, glyphMap) = SubsetToUsedGlyphs(program, usedGids);

        // Re-key the caller's original-gid → text mapping to the subset's glyph ids.
        IReadOnlyDictionary<int, string>? subsetTextByGlyph = null;
        if (glyphToTextByOriginalGid is not null && glyphToTextByOriginalGid.Count > 0)
        {
            var remapped = new Dictionary<int, string>(glyphToTextByOriginalGid.Count);
            foreach (var (originalGid, text) in glyphToTextByOriginalGid)
            {
                if (glyphMap.TryGetValue(originalGid, out var subsetGlyph))
                {
                    remapped[subsetGlyph] = text;
                }
            }

            subsetTextByGlyph = remapped.Count > 0 ? remapped : null;
        }

        var built = Type0FontBuilder.Build(subset, firstObjectNumber, compress, subsetTextByGlyph);
        return new EmbeddedFontResult(built.Type0Reference, built.Objects, built.NextObjectNumber, subset, glyphMap);
    }

    /// <summary>
    /// Embeds the whole font with no subsetting. For a CID-keyed CFF source the glyph map sends each glyph id
    /// to its CID; for any other source the glyph map is the identity. Exceptions propagate.
    /// </summary>
    /// <param name="program">The font program, TrueType or CFF.</param>
    /// <param name="firstObjectNumber">The first object id to assign.</param>
    /// <param name="compress">True to Flate-compress the font stream.</param>
    /// <param name="glyphToText">
    /// Optional map from glyph id to its source text, passed to the builder. Null or empty means no text mapping.
    /// </param>
    public static EmbeddedFontResult EmbedFull(
        TrueTypeFont program,
        int firstObjectNumber,
        bool compress = false,
        IReadOnlyDictionary<int, string>? glyphToText = null)
    {
        ArgumentNullException.ThrowIfNull(program);

        return EmbedWholeFont(program, firstObjectNumber, compress, glyphToText);
    }

    /// <summary>
    /// Embeds the whole font: no subsetting. A CID-keyed CFF source gets a glyph map from glyph id to CID;
    /// any other source gets an identity glyph map.
    /// </summary>
    private static EmbeddedFontResult EmbedWholeFont(
        TrueTypeFont program,
        int firstObjectNumber,
        bool compress,
        IReadOnlyDictionary<int, string>? glyphToText = null)
    {
        var built = Type0FontBuilder.Build(program, firstObjectNumber, compress, glyphToText);
        IReadOnlyDictionary<int, int> glyphMap;
        var cidMap = program.CidKeyedGidToCid(); // null for non-CID-keyed
        if (cidMap is not null)
        {
            var cidByGid = new Dictionary<int, int>(cidMap.Count);
            for (var gid = 0; gid < cidMap.Count; gid++) cidByGid[gid] = cidMap[gid];
            glyphMap = cidByGid;
        }
        else
        {
            glyphMap = IdentityMap(program.GlyphCount);
        }

        return new EmbeddedFontResult(built.Type0Reference, built.Objects, built.NextObjectNumber, program, glyphMap);
    }

    /// <summary>
    /// Builds a CID-keyed CFF subset of the used glyphs, falling back to the whole font.
    /// </summary>
    private static EmbeddedFontResult EmbedCidKeyedSubset(
        TrueTypeFont program,
        IReadOnlyCollection<int> usedGids,
        int firstObjectNumber,
        bool compress,
        IReadOnlyDictionary<int, string>? glyphToText)
    {
        // Try the subset; if it fails, or does not parse back as a CID-keyed CFF with the source's
        // glyph count, embed the whole source font instead.
        try
        {
            var subsetBytes = CffSubsetter.Subset(program, usedGids);
            var subset = TrueTypeFont.Parse(subsetBytes);
            if (subset.IsCidKeyedCff && subset.GlyphCount == program.GlyphCount)
            {
                return EmbedWholeFont(subset, firstObjectNumber, compress, glyphToText);
            }
        }
        catch (Exception)
        {
            // Fall through to the whole CID-keyed font embed below.
        }

        return EmbedWholeFont(program, firstObjectNumber, compress, glyphToText);
    }

    /// <summary>
    /// Subsets the program to the glyphs named by <paramref name="usedGids"/> and
    /// returns the subset program with the original-gid to subset-gid map. Any
    /// exception from subsetting or re-parsing the subset falls back to the whole
    /// program with an identity glyph map.
    /// </summary>
    private static (TrueTypeFont SubsetProgram, IReadOnlyDictionary<int, int> GlyphMap) SubsetToUsedGlyphs(
        TrueTypeFont program,
        IReadOnlyCollection<int> usedGids)
    {
        try
        {
            var result = TrueTypeSubsetter.SubsetWithMap(program, usedGids);
            var subsetProgram = TrueTypeFont.Parse(result.Bytes);
            return (subsetProgram, result.GlyphMap);
        }
        catch (Exception)
        {
            return (program, IdentityMap(program.GlyphCount));
        }
    }

    private static Dictionary<int, int> IdentityMap(int glyphCount)
    {
        var map = new Dictionary<int, int>(glyphCount);
        for (var gid = 0; gid < glyphCount; gid++)
        {
            map[gid] = gid;
        }

        return map;
    }
}
