/*
 * Holds the side-effect-free math and name checks for the minimap: clamping settings, placing the
 * panel on screen, projecting points into panel pixels, headings, texture sizes, icon name filters
 * and viewport clipping. MarkerDay turns an identity string and a day number into a deterministic
 * hash.
 */
using System;
using System.Numerics;

namespace ClearMinimap
{
    internal static class MapProjection
    {
        public static float size(float value)
        {
            // Panel size is clamped to 200–360 pixels, and NaN or infinity falls back to 280.
            return float.IsFinite(value) ? Math.Clamp(value, 200f, 360f) : 280f;
        }

        public static float zoom(float value)
        {
            // Zoom is clamped to 0.5–4, and non-finite values give 1.
            return float.IsFinite(value) ? Math.Clamp(value, 0.5f, 4f) : 1f;
        }

        public static Vector2 panel_position(
            Vector2 screen, float size_pixels, MapCorner corner, Vector2 offset_percent)
        {
            if (!float.IsFinite(screen.LengthSquared()) || screen.X <= 0 || screen.Y <= 0)
                throw new ArgumentOutOfRangeException(nameof(screen));
            var extent = size(size_pixels);
            // Offsets are percentages of the free screen space; out-of-range values are clamped.
            var offset = new Vector2(
                float.IsFinite(offset_percent.X)
                    ? Math.Clamp(offset_percent.X, 0f, 100f) / 100f : 0.01f,
                float.IsFinite(offset_percent.Y)
                    ? Math.Clamp(offset_percent.Y, 0f, 100f) / 100f : 0.01f);
            const float edge = 3f;
            var range = new Vector2(
                Math.Max(0, screen.X - extent - edge * 2f), Math.Max(0, screen.Y - extent - 27f));
            var left = corner == MapCorner.TopLeft || corner == MapCorner.BottomLeft;
            var bottom = corner == MapCorner.BottomLeft || corner == MapCorner.BottomRight;
            return new Vector2(edge + (left ? offset.X : 1f - offset.X) * range.X,
                edge + (bottom ? 1f - offset.Y : offset.Y) * range.Y);
        }

        public static bool try_offset(
            Vector2 point, Vector2 center, Vector2 span, float size_pixels, bool edge_marker,
            out Vector2 offset, out bool at_edge)
        {
            offset = new Vector2();
            at_edge = false;
            if (!float.IsFinite(point.LengthSquared()) || !float.IsFinite(center.LengthSquared())
                || !float.IsFinite(span.LengthSquared()) || span.X <= 0 || span.Y <= 0
                || !float.IsFinite(size_pixels) || size_pixels < 32f) return false;
            offset = new Vector2((point.X - center.X) / span.X, -(point.Y - center.Y) / span.Y)
                     * size_pixels;
            if (!float.IsFinite(offset.LengthSquared())) return false;
            var limit = size_pixels / 2f - 12f;
            var largest = Math.Max(Math.Abs(offset.X), Math.Abs(offset.Y));
            at_edge = largest > limit;
            if (!at_edge) return true;
            if (!edge_marker) return false;
            // Edge markers are pinned to the border instead of being hidden.
            offset = offset * (limit / largest);
            return true;
        }

        /// <summary>
        /// Degrees clockwise from +Y, so (1, 0) gives 90. Zero, near-zero or non-finite directions
        /// give 0.
        /// </summary>
        public static float heading(Vector2 direction)
        {
            if (!float.IsFinite(direction.LengthSquared())
                || direction.LengthSquared() < 0.00000001f) return 0f;
            return MathF.Atan2(direction.X, direction.Y) * 180f / MathF.PI;
        }

        public static (int width, int height) texture_size(float width, float height, bool map)
        {
            if (!float.IsFinite(width) || !float.IsFinite(height) || width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException(nameof(width),
                    "Sprite dimensions must be finite and positive.");
            var limit = map ? 2048 : 256;
            var scale = Math.Min(1f, limit / Math.Max(width, height));
            return (Math.Max(1, (int)MathF.Round(width * scale)),
                Math.Max(1, (int)MathF.Round(height * scale)));
        }

        public static bool foreground_icon(string name)
        {
            return !name.Equals("Shade", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("Shadow", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("Background", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("Outline", StringComparison.OrdinalIgnoreCase);
        }

        public static bool objective_icon(string name)
        {
            return name.StartsWith("QuestPoI", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("DeaddropPoI", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Affine conversion: origin plus world X and Y along the two given axes.
        /// </summary>
        public static Vector2 world_position(
            Vector2 world, Vector2 origin, Vector2 axis_x, Vector2 axis_z)
        {
            return origin + axis_x * world.X + axis_z * world.Y;
        }

        public static bool clip(Vector2 center, Vector2 span, out Vector2 minimum, out Vector2 maximum)
        {
            minimum = new Vector2();
            maximum = new Vector2();
            if (!float.IsFinite(center.LengthSquared()) || !float.IsFinite(span.LengthSquared())
                || span.X <= 0 || span.Y <= 0) return false;
            minimum = Vector2.Max(Vector2.Zero, center - span / 2f);
            maximum = Vector2.Min(Vector2.One, center + span / 2f);
            return minimum.X < maximum.X && minimum.Y < maximum.Y;
        }
    }

    internal static class MarkerDay
    {
        /// <summary>Stable across runs and architectures, unlike string.GetHashCode.</summary>
        public static uint score(string identity, int day)
        {
            // Identities over 128 characters or a negative day get uint.MaxValue.
            if (identity.Length > 128 || day < 0) return uint.MaxValue;
            unchecked {
                // This is FNV-1a over the UTF-16 characters followed by the day. The
                // shift-multiply-shift steps then mix the bits further.
                var hash = 2166136261u;
                foreach (var value in identity) hash = (hash ^ value) * 16777619u;
                hash = (hash ^ (uint)day) * 16777619u;
                hash ^= hash >> 16;
                hash *= 0x7FEB352Du;
                hash ^= hash >> 15;
                return hash;
            }
        }
    }
}
