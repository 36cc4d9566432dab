/*
 * Smooths 2D positions from frame to frame, keyed by a caller-chosen identity, in a table one slot
 * larger than the marker array. A new identity starts exactly at its target. Later frames ease
 * toward the target unless the jump in time or distance is large, in which case the position
 * snaps.
 */
using System;
using System.Numerics;

namespace ClearMinimap;

sealed class MapMotion {
    struct Sample { public long identity; public Vector2 position; public int frame; public float seconds; }
    readonly Sample[] samples = new Sample[MapMarkers.markers.Length + 1];
    int count;

    public Vector2 sample(long identity, Vector2 target, int frame, float seconds) {
        if (!float.IsFinite(target.LengthSquared()) || !float.IsFinite(seconds))
            throw new ArgumentOutOfRangeException(nameof(target));
        int index = -1;
        for (int i = 0; i < count; i++) if (samples[i].identity == identity) { index = i; break; }
        if (index < 0) {
            if (count < samples.Length) index = count++;
            else {
                // When the table is full, a new identity evicts the slot last updated on the
                // oldest frame.
                index = 0;
                for (int i = 1; i < count; i++)
                    if (samples[i].frame < samples[index].frame) index = i;
            }
            samples[index].identity = identity;
            samples[index].position = target;
            samples[index].frame = frame;
            samples[index].seconds = seconds;
            return target;
        }
        // A repeated call in the same frame returns the stored position without moving it again.
        if (samples[index].frame == frame) return samples[index].position;
        float step = seconds - samples[index].seconds;
        // The position snaps after a gap over 0.25 s, a non-positive step, or a jump over 30 units
        // (900 squared). Otherwise it eases with a 0.045 s time constant: a 1/60 s step moves it
        // about 31% of the way.
        if (step <= 0 || step > .25f || Vector2.DistanceSquared(samples[index].position, target) > 900f)
            samples[index].position = target;
        else samples[index].position = Vector2.Lerp(samples[index].position, target, 1 - MathF.Exp(-step / .045f));
        samples[index].frame = frame;
        samples[index].seconds = seconds;
        return samples[index].position;
    }

    /// <summary>
    /// Only the count is cleared; old slots are overwritten as new identities arrive.
    /// </summary>
    public void reset() => count = 0;
}
