/*
 * Immutable records for an addon window's rectangle and a retainer addon's presence, visibility
 * and geometry.
 */
namespace Soldavia.DalamudExporter.Diagnostics;

public readonly record struct AddonWindowBounds(float Left, float Top, float Width, float Height)
{
    /// <summary>
    /// Computed from Left plus Width; for example, 100 + 250 gives 350.
    /// </summary>
    public float Right => Left + Width;
}

public sealed record RetainerAddonState(
    string Name,
    bool Exists,
    bool IsVisible,
    float X,
    float Y,
    float Width,
    float Height,
    bool BoundsValid);
