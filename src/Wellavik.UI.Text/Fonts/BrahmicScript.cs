using Wellavik.UI.Text.Shaping;

namespace Wellavik.UI.Text.Fonts;

/// <summary>Ein südasiatisch-brahmisches Hauptschrift-Script.</summary>
internal enum BrahmicScript
{
    /// <summary>Tamil.</summary>
    Tamil,
    /// <summary>Bengalisch.</summary>
    Bengali,
    /// <summary>Malayalam.</summary>
    Malayalam,
    /// <summary>Telugu.</summary>
    Telugu,
    /// <summary>Kannada.</summary>
    Kannada,
    /// <summary>Khmer.</summary>
    Khmer,
    /// <summary>Myanmar.</summary>
    Myanmar,
}
