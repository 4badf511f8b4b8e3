namespace Wellavik.UI.Text.Shaping;

/// <summary>Output of <see cref="BidiAlgorithm.Process"/>.</summary>
public sealed record BidiResult(
    int ParagraphLevel,
    IReadOnlyList<int> Levels,
    IReadOnlyList<int> VisualOrder);
