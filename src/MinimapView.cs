using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone.Map;
using UnityEngine;
using Object = UnityEngine.Object;
using Point = System.Numerics.Vector2;

namespace ClearMinimap;

/// <summary>
/// Draws the panel, the map around the local player, the markers and the player through
/// MapOverlay. Map coordinates run 0-1 with y upward, as texture coordinates do.
/// </summary>
internal sealed class MinimapView
{
    // Metres of the world across the panel at zoom 1.
    private const float world_span = 160f;
    private const float icon_size = 16f;
    // What MapOverlay's label pool holds; one label more would throw.
    private const int label_limit = 16;
    private readonly MapOverlay overlay = new();
    private readonly MapMotion motion = new();
    private readonly Dictionary<IntPtr, RenderTexture> textures = new();

    /// <summary>
    /// Without game_ready only the panel is drawn, as the settings screen's preview, and nothing
    /// of the game is read.
    /// </summary>
    public void draw(Rect panel, bool game_ready, float scale, float zoom, MarkerVisibility visibility)
    {
        overlay.begin(scale);
        overlay.box(panel, new Color(0f, 0f, 0f, 0.6f));
        if (game_ready) draw_map(panel, zoom, visibility);
        overlay.end();
    }

    public void hide() => overlay.hide();

    public void reset()
    {
        overlay.reset();
        motion.reset();
        foreach (var texture in textures.Values) Object.Destroy(texture);
        textures.Clear();
    }

    private void draw_map(Rect panel, float zoom, MarkerVisibility visibility)
    {
        var player = Player.Local;
        var app = PlayerSingleton<MapApp>.Instance;
        var utility = Singleton<MapPositionUtility>.Instance;
        // The game places point icons inside the PoIContainer, so its rect turns their places into
        // 0-1 map coordinates. The origin and axes are sampled each draw, as the game may move them.
        var area = app.PoIContainer.rect;
        Point map(float x, float z)
        {
            var place = utility.GetMapPosition(new Vector3(x, 0f, z));
            return new Point((place.x - area.x) / area.width, (place.y - area.y) / area.height);
        }
        var origin = map(0f, 0f);
        var axis_x = map(1f, 0f) - origin;
        var axis_z = map(0f, 1f) - origin;
        var position = player.transform.position;
        var center = MapProjection.world_position(new Point(position.x, position.z), origin, axis_x, axis_z);
        // The same stretch of the world across and down, narrower as zoom grows.
        var span = new Point(axis_x.Length(), axis_z.Length()) * (world_span / zoom);
        if (MapProjection.clip(center, span, out var low, out var high)) {
            // Only the part of the map inside the unit square is drawn, where it falls in the
            // panel; the panel's y grows downward.
            var corner = center - span / 2f;
            overlay.texture(new Rect(panel.x + (low.X - corner.X) / span.X * panel.width,
                    panel.y + (corner.Y + span.Y - high.Y) / span.Y * panel.height,
                    (high.X - low.X) / span.X * panel.width, (high.Y - low.Y) / span.Y * panel.height),
                copy(app.BackgroundImage.sprite, true),
                new Rect(low.X, low.Y, high.X - low.X, high.Y - low.Y), Color.white);
        }
        var middle = panel.center;
        var labels = 0;
        for (var i = 0; i < MapMarkers.count; i++) {
            var marker = MapMarkers.markers[i];
            if (!visibility.shows(marker.kind)) continue;
            // The stored position stands in once the target object is gone.
            var world = marker.target != null ? marker.target.position : marker.position;
            var edge_marker = marker.kind == MarkerKind.Deal || marker.kind == MarkerKind.Objective;
            if (!MapProjection.try_offset(
                    MapProjection.world_position(new Point(world.x, world.z), origin, axis_x, axis_z),
                    center, span, panel.width, edge_marker, out var offset, out var at_edge)) continue;
            offset = motion.sample((long)marker.source, offset, Time.frameCount, Time.unscaledTime);
            var place = new Rect(middle.x + offset.X - icon_size / 2f, middle.y + offset.Y - icon_size / 2f,
                icon_size, icon_size);
            symbol(place, marker.sprite, marker.tint, 0f);
            if (at_edge || labels >= label_limit) continue;
            labels++;
            // Centred under the icon, so labels of markers near either side stay near the panel.
            overlay.label(new Rect(place.center.x - 60f, place.y + icon_size, 120f, 12f), marker.label,
                Color.white, true);
        }
        var icon = MapMarkers.foreground_image(player.PoI);
        var facing = player.transform.forward;
        symbol(new Rect(middle.x - icon_size / 2f, middle.y - icon_size / 2f, icon_size, icon_size),
            icon != null ? icon.sprite : null, icon != null ? icon.color : Color.white,
            MapProjection.heading(axis_x * facing.x + axis_z * facing.z));
    }

    private void symbol(Rect rect, Sprite sprite, Color tint, float angle)
    {
        if (sprite == null) overlay.box(new Rect(rect.center.x - 3f, rect.center.y - 3f, 6f, 6f), tint);
        else overlay.texture(rect, copy(sprite, false), new Rect(0f, 0f, 1f, 1f), tint, angle);
    }

    /// <summary>
    /// A game sprite may be one part of a large atlas; the overlay draws a copy of just that part,
    /// no larger than texture_size allows, made once per sprite.
    /// </summary>
    private Texture copy(Sprite sprite, bool map)
    {
        if (textures.TryGetValue(sprite.Pointer, out var copied)) return copied;
        var area = sprite.rect;
        var source = sprite.texture;
        var (width, height) = MapProjection.texture_size(area.width, area.height, map);
        copied = new RenderTexture(width, height, 0) { name = sprite.name };
        Graphics.Blit(source, copied, new Vector2(area.width / source.width, area.height / source.height),
            new Vector2(area.x / source.width, area.y / source.height));
        textures[sprite.Pointer] = copied;
        return copied;
    }
}
