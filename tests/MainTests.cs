/*
 * Drives the mod as the loader and game would: through start and frame calls, scene callbacks and
 * direct changes to the World's objects and the game statics. Each test then checks the collected
 * markers, the graphics World.shown reports, the log, or the preferences file. The cases cover
 * loading preferences, conflicts with other minimap mods, marker collection and its filters, zoom
 * keys, hiding rules, failure recovery and scene unloading.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using ModSettings;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ClearMinimap.Tests;

/// <summary>The jobs of Main, driven as the loader and the game drive it.</summary>
public sealed class MainTests : HostTest
{
    private sealed class OtherMod : MelonMod { }

    [Fact]
    public void loading_gives_defaults_and_saved_values_and_offers_every_preference()
    {
        Directory.CreateDirectory("UserData");
        // Only zoom and corner are saved, so the other entries must keep their defaults while
        // these two take the file's values.
        File.WriteAllText("UserData/MelonPreferences.cfg", "[ClearMinimap]\nzoom = 2.5\ncorner = BottomLeft\n");
        start();
        Assert.IsType<Main>(mod);
        Assert.Equal("Clear Minimap", mod.Info.Name);
        var entries = MelonPreferences.Categories.Single().Entries;
        Assert.Equal(16, entries.Count);
        Assert.Equal(2.5f, entry<float>("zoom").Value);
        Assert.Equal(MapCorner.BottomLeft, entry<MapCorner>("corner").Value);
        Assert.Equal(280f, entry<float>("size").Value);
        Assert.True(entry<bool>("show_npcs").Value);
        Assert.Equal(KeyCode.KeypadMinus, entry<KeyCode>("zoom_out_key").Value);
        Assert.Equal(1, entry<int>("vertical_offset_percent").Value);
        // Every entry has a settings control and every control points to an entry, with no extras
        // on either side.
        Assert.Equal(entries.ToHashSet(), Settings.controls.Select(control => control.entry).ToHashSet());
    }

    [Theory]
    [InlineData("Expanded Minimap Plus", true)]
    [InlineData("minimapmod", true)]
    [InlineData("MinimapMod Extra", false)]
    public void another_minimap_mod_keeps_the_map_hidden_and_warns(string name, bool conflict)
    {
        MelonTypeBase<MelonMod>.RegisteredMelons.Add(
            new OtherMod { Info = new MelonInfoAttribute(typeof(OtherMod), name, "1.0.0", "") });
        start();
        frame();
        Assert.Equal(conflict, log.ToString().Contains("Disable the other minimap mod"));
        Assert.Equal(conflict, World.shown().Count == 0);
    }

    [Fact]
    public void points_join_and_leave_the_markers_through_the_patches()
    {
        start();
        var baker = world.townspeople[0];
        // Disabling a plain point and an NPC point must remove both. Re-adding goes through
        // OnEnable for one and InitializeUI for the other, so both entry hooks are tested.
        world.place.OnDisable();
        baker.OnDisable();
        frame();
        Assert.DoesNotContain(markers, marker => marker.label is "Gas Mart" or "Baker");
        world.place.OnEnable();
        baker.InitializeUI();
        frame();
        Assert.Contains(markers, marker => marker.label == "Gas Mart");
        Assert.Contains(markers, marker => marker.label == "Baker");
    }

    [Fact]
    public void collection_gives_each_kind_once_in_priority_order()
    {
        start();
        frame();
        // The local player is absent. The deal's and quest's points, though they are POIs, appear
        // only under their own kind and not again as plain POIs.
        Assert.Equal(
            [(MarkerKind.Teammate, "Teammate"), (MarkerKind.Deal, "Deal"), (MarkerKind.Objective, "Meet the supplier"),
             (MarkerKind.Home, "Motel Room"), (MarkerKind.Vehicle, "Pickup"), (MarkerKind.Dealer, "Corner Dealer"),
             (MarkerKind.POI, "Gas Mart"), (MarkerKind.NPC, "Baker"), (MarkerKind.NPC, "Mechanic")],
            markers.Select(marker => (marker.kind, marker.label)));
    }

    [Fact]
    public void collection_skips_what_the_player_does_not_run_and_cuts_labels()
    {
        start();
        world.teammate.Health.IsAlive = false;
        // The deal is tied to a dealer who is not recruited, which drops the deal along with the
        // dealer.
        world.deal.Dealer = world.dealer;
        world.dealer.IsRecruited = false;
        world.quest.IsTracked = false;
        world.vehicle.LocalPlayerIsInVehicle = true;
        world.place.MainText = "Gas Mart\nopen late for everyone";
        frame();
        Assert.Contains(markers, marker => marker.label == "Teammate (down)");
        Assert.DoesNotContain(markers, marker => marker.kind is MarkerKind.Deal or MarkerKind.Objective
            or MarkerKind.Dealer or MarkerKind.Vehicle);
        // The vehicle the player sits in is dropped, and its point does not come back as a plain
        // POI either.
        Assert.DoesNotContain(markers, marker => marker.source == world.vehicle.POI.Pointer);
        // The newline becomes a space and the label is cut to 24 characters: "Gas Mart open late
        // for e".
        Assert.Contains(markers, marker => marker.label == "Gas Mart open late for e");
    }

    [Fact]
    public void zoom_keys_step_within_limits_and_save()
    {
        start();
        var zoom = entry<float>("zoom");
        frame(KeyCode.KeypadPlus);
        Assert.Equal(1.25f, zoom.Value);
        Assert.Contains("zoom = 1.25", File.ReadAllText("UserData/MelonPreferences.cfg"));
        // Pressing plus and minus in the same frame leaves zoom unchanged at 1.25.
        frame(KeyCode.KeypadPlus, KeyCode.KeypadMinus);
        Assert.Equal(1.25f, zoom.Value);
        // Sixteen presses are more than enough to reach the limit, so these check that zoom stops
        // at 4 and at 0.5.
        for (var i = 0; i < 16; i++) frame(KeyCode.KeypadPlus);
        Assert.Equal(4f, zoom.Value);
        for (var i = 0; i < 16; i++) frame(KeyCode.KeypadMinus);
        Assert.Equal(0.5f, zoom.Value);
    }

    [Fact]
    public void map_hides_when_off_paused_phone_open_or_dead_and_previews_in_settings()
    {
        start();
        var enabled = entry<bool>("enabled");
        foreach (var (hide, show) in new (Action, Action)[] {
            (() => enabled.Value = false, () => enabled.Value = true),
            (() => PauseMenu.Instance.IsPaused = true, () => PauseMenu.Instance.IsPaused = false),
            (() => Phone.Instance.IsOpen = true, () => Phone.Instance.IsOpen = false),
            (() => world.local.Health.IsAlive = false, () => world.local.Health.IsAlive = true),
        }) {
            hide();
            frame();
            Assert.Empty(World.shown());
            show();
            frame();
            Assert.NotEmpty(World.shown());
        }
        // Outside the "Main" scene, and disabled, the settings screen still shows the panel alone.
        mod.OnSceneWasUnloaded(1, "Main");
        frame();
        Assert.Empty(World.shown());
        enabled.Value = false;
        MenuScreen.Current = new SettingsScreen { IsOpen = true };
        frame();
        Assert.Equal("white", ((RawImage)Assert.Single(World.shown())).texture.name);
    }

    [Fact]
    public void turning_townspeople_off_takes_them_away_at_the_next_update()
    {
        start();
        frame();
        Assert.Contains(markers, marker => marker.kind == MarkerKind.NPC);
        entry<bool>("show_npcs").Value = false;
        // A single engine frame with no keys is enough for the option change to take effect.
        Loader.frame(mod, 0.1f);
        Assert.DoesNotContain(markers, marker => marker.kind == MarkerKind.NPC);
    }

    [Fact]
    public void a_game_failure_hides_the_map_logs_once_and_the_next_scene_retries()
    {
        start();
        frame();
        Player.PlayerList = null;
        // Two failing frames must still log the message only once, as the Single match checks.
        frame();
        frame();
        Assert.Empty(World.shown());
        Assert.Single(Regex.Matches(log.ToString(), "Hidden after a game API failure"));
        Player.PlayerList = [world.local, world.teammate];
        // Restoring the list does not bring the map back by itself; only the next scene
        // initialization retries.
        frame();
        Assert.Empty(World.shown());
        mod.OnSceneWasInitialized(1, "Main");
        frame();
        Assert.NotEmpty(World.shown());
    }

    [Fact]
    public void unloading_the_scene_drops_the_canvas_and_the_markers()
    {
        start();
        frame();
        mod.OnSceneWasUnloaded(1, "Main");
        Assert.Empty(Resources.FindObjectsOfTypeAll<Canvas>());
        // The canvas is destroyed and the marker count drops to zero as soon as the scene unloads,
        // before any further frame.
        Assert.Equal(0, MapMarkers.count);
        // The old scene's points are gone too: only the typed sources come back.
        mod.OnSceneWasInitialized(1, "Main");
        frame();
        // Points that joined through the enable and UI hooks are not seen again, because nothing
        // re-enables them after the scene returns.
        Assert.DoesNotContain(markers, marker => marker.kind is MarkerKind.POI or MarkerKind.NPC);
    }
}
