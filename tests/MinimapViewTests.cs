using System.Numerics;
using UnityEngine.UI;
using Xunit;

namespace ClearMinimap.Tests;

/// <summary>
/// Drawing, through Main, and the rules it rests on. The example's world draws at zoom 1 on a
/// 1920x1080 screen: the panel is 280 across at (1620.66, 10.73), 160 m across, so 1.75 units a
/// metre, around the local player at (100, -50).
/// </summary>
public sealed class MinimapViewTests : HostTest
{
    private const float centre_x = 1760.66f, centre_y = 150.73f;

    [Fact]
    public void draws_the_map_markers_labels_and_player_where_the_projection_says()
    {
        start();
        frame();
        // The panel's box, then the map: the player sits at map pixel (200, -100) of 2048, and
        // 320 map pixels are shown.
        var map = (RawImage)World.shown()[1];
        Assert.Equal(drawn("white"), World.shown()[0]);
        Assert.Equal(map, drawn("map"));
        at("white", centre_x, centre_y);
        at("map", centre_x, centre_y);
        Assert.Equal(0.5195f, map.uvRect.x, 0.001f);
        Assert.Equal(0.3730f, map.uvRect.y, 0.001f);
        Assert.Equal(0.15625f, map.uvRect.width, 0.001f);
        // The teammate is 30 m east and 10 m north of the player, its label under it.
        at("Teammate icon", centre_x + 52.5f, centre_y - 17.5f);
        at("Teammate", centre_x + 52.5f, centre_y - 3.5f);
        // The player faces east: turned 90 degrees clockwise.
        at("You icon", centre_x, centre_y);
        Assert.Equal(-90f, drawn("You icon").rectTransform.localRotation.eulerAngles.z);
        entry<bool>("show_teammates").Value = false;
        frame();
        Assert.Null(drawn("Teammate icon"));
        Assert.Null(drawn("Teammate"));
    }

    [Fact]
    public void an_edge_marker_is_pinned_to_the_border_and_another_kind_outside_is_hidden()
    {
        start();
        world.place.transform.position = world.deal.DeliveryLocation.CustomerStandPoint.position;
        frame();
        // The deal is 300 m east and 250 m north: 525 units east, scaled to the limit of 128.
        at("deal icon", centre_x + 128f, centre_y - 106.67f);
        Assert.Null(drawn("Deal"));
        Assert.Null(drawn("place icon"));
    }

    [Fact]
    public void panel_position_keeps_corner_and_offsets()
    {
        var top_right = MapProjection.panel_position(new Vector2(1920f, 1080f), 280f, MapCorner.TopRight, new Vector2(1f, 1f));
        Assert.Equal(1620.66f, top_right.X, 0.01f);
        Assert.Equal(10.73f, top_right.Y, 0.01f);
        var bottom_left = MapProjection.panel_position(new Vector2(1920f, 1080f), 280f, MapCorner.BottomLeft, new Vector2(10f, 20f));
        Assert.Equal(166.4f, bottom_left.X, 0.01f);
        Assert.Equal(621.4f, bottom_left.Y, 0.01f);
    }

    [Fact]
    public void texture_size_shrinks_large_sprites_only()
    {
        Assert.Equal((2048, 512), MapProjection.texture_size(4096f, 1024f, map: true));
        Assert.Equal((256, 64), MapProjection.texture_size(1024f, 256f, map: false));
        Assert.Equal((64, 64), MapProjection.texture_size(64f, 64f, map: false));
    }

    [Fact]
    public void motion_glides_on_a_small_step_and_snaps_on_a_jump()
    {
        var motion = new MapMotion();
        Assert.Equal(Vector2.Zero, motion.sample(1, Vector2.Zero, 1, 1f));
        var glide = motion.sample(1, new Vector2(10f, 0f), 2, 1.1f);
        Assert.InRange(glide.X, 8f, 9.9f);
        Assert.Equal(new Vector2(100f, 0f), motion.sample(1, new Vector2(100f, 0f), 3, 1.2f));
    }

    /// <summary>Asserts that the image or label of that name is drawn centred there, y downward.</summary>
    private static void at(string name, float x, float y)
    {
        var place = Assert.IsAssignableFrom<Graphic>(drawn(name)).rectTransform.anchoredPosition;
        Assert.Equal(x, place.x, 0.01f);
        Assert.Equal(y, -place.y, 0.01f);
    }
}
