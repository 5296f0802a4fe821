/*
 * Picks a camera target for a building, asking the caller's clear test whether each candidate
 * point is free of obstacles, and returns null when none is.
 */
namespace ProductionBottlenecks;

/// <summary>Where the camera has to be pointed to trigger a building's walkable area.</summary>
internal static class VisitPoint
{
    /// <summary>Clearance kept around a visit point.</summary>
    internal const float Clearance = 0.18f;

    /// <summary>
    /// The point the camera is aimed at: the pivot outside an obstacle (the same rule as the game's
    /// visits), the footprint's centre instead when that is where the collider sits, stepping toward
    /// the pivot while obstacles leave nowhere clear.
    /// </summary>
    internal static (float x, float y)? Choose((float x, float y) center, (float x, float y) pivot,
                                               float halfWidth, float halfHeight, bool trigger,
                                               System.Func<float, float, bool> clear)
    {
        // A non-trigger building accepts only its pivot.
        if (!trigger)
            return clear(pivot.x, pivot.y) ? pivot : null;
        if (clear(center.x, center.y))
            return center;
        // The pivot is tried only when it differs from the centre, which was already tested.
        if (pivot != center && clear(pivot.x, pivot.y))
            return pivot;
        // Tries the eight points around the centre, first at half the half-extents and then at 85%
        // of them; for example, a halfWidth of 2 gives x offsets of ±1 and then ±1.7.
        foreach (var inset in new[] { 0.5f, 0.85f })
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0) continue;
                    var candidate = (x: center.x + dx * halfWidth * inset, y: center.y + dy * halfHeight * inset);
                    if (clear(candidate.x, candidate.y)) return candidate;
                }
        return null;
    }
}
