/*
 * Draws a minimap panel during the "Main" scene, driven by MelonLoader callbacks. Initialization
 * creates the preferences, shows them in ModSettings, patches POI enable/disable and
 * NPCPoI.InitializeUI so markers flow into MapMarkers, and flags a conflict when another minimap
 * mod is loaded. OnUpdate handles zoom keys and refreshes markers at most every half second, while
 * OnLateUpdate computes a scaled panel rectangle and hands it to MinimapView or hides it. Scene
 * load and unload toggle running and clear view and marker state, and any exception from game APIs
 * latches failed, which keeps the map hidden until the scene initializes again.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using MelonLoader;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;

// MelonLoader reads this to find the mod and create Main.
[assembly: MelonInfo(typeof(ClearMinimap.Main), "Clear Minimap", "1.0.0", "Clear Minimap developers")]

namespace ClearMinimap;

public sealed class Main : MelonMod
{
    /// <summary>
    /// Owned by this mod for its whole life; it is reset on scene unload and hidden on failure or
    /// conflict.
    /// </summary>
    private readonly MinimapView view = new();
    private MelonPreferences_Entry<float> map_size = null!;
    private MelonPreferences_Entry<bool> enabled = null!;
    private MelonPreferences_Entry<bool> show_npcs = null!;
    private MelonPreferences_Entry<bool> show_dealers = null!;
    private MelonPreferences_Entry<bool> show_vehicles = null!;
    private MelonPreferences_Entry<bool> show_teammates = null!;
    private MelonPreferences_Entry<bool> show_properties = null!;
    private MelonPreferences_Entry<bool> show_deals = null!;
    private MelonPreferences_Entry<bool> show_objectives = null!;
    private MelonPreferences_Entry<bool> show_places = null!;
    private MelonPreferences_Entry<float> zoom = null!;
    private MelonPreferences_Entry<MapCorner> corner = null!;
    private MelonPreferences_Entry<int> horizontal_offset_percent = null!;
    private MelonPreferences_Entry<int> vertical_offset_percent = null!;
    private MelonPreferences_Entry<KeyCode> zoom_in_key = null!;
    private MelonPreferences_Entry<KeyCode> zoom_out_key = null!;
    /// <summary>
    /// True only between the Main scene initializing and unloading.
    /// </summary>
    private bool running;
    /// <summary>
    /// Latched by fail on the first exception and cleared only by scene initialize or unload.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Set once during initialization and never cleared, so a detected conflict hides the map for
    /// the whole session.
    /// </summary>
    private bool conflict;
    /// <summary>
    /// Unscaled-time deadline for the next marker refresh; setting it to zero forces a refresh on
    /// the next ready frame.
    /// </summary>
    private float refresh_seconds;

    public override void OnInitializeMelon()
    {
        var category = MelonPreferences.CreateCategory("ClearMinimap");
        map_size = category.CreateEntry("size", 280f, "Minimap size");
        enabled = category.CreateEntry("enabled", true, "Show minimap");
        show_npcs = category.CreateEntry("show_npcs", true, "Show phone map NPCs");
        show_dealers = category.CreateEntry("show_dealers", true, "Show recruited dealers");
        show_vehicles = category.CreateEntry("show_vehicles", true, "Show owned vehicles");
        show_teammates = category.CreateEntry("show_teammates", true, "Show teammates");
        show_properties = category.CreateEntry("show_properties", true, "Show properties");
        show_deals = category.CreateEntry("show_deals", true, "Show deals");
        show_objectives = category.CreateEntry("show_objectives", true, "Show objectives");
        show_places = category.CreateEntry("show_places", true, "Show places");
        // Only this toggle forces an early refresh, because MapMarkers.refresh takes the NPC flag;
        // the other flags are read fresh on every draw through marker_visibility.
        show_npcs.OnEntryValueChanged.Subscribe((_, value) => refresh_seconds = 0f);
        zoom = category.CreateEntry("zoom", 1f, "Zoom");
        zoom_in_key = category.CreateEntry("zoom_in_key", KeyCode.KeypadPlus, "Zoom in shortcut");
        zoom_out_key = category.CreateEntry("zoom_out_key", KeyCode.KeypadMinus, "Zoom out shortcut");
        corner = category.CreateEntry("corner", MapCorner.TopRight, "Screen corner");
        horizontal_offset_percent = category.CreateEntry("horizontal_offset_percent", 1, "Horizontal offset (%)");
        vertical_offset_percent = category.CreateEntry("vertical_offset_percent", 1, "Vertical offset (%)");
        ModSettings.Settings.toggle("Clear Minimap", "Show minimap", enabled);
        ModSettings.Settings.slider("Clear Minimap", "Minimap size", map_size, 200f, 360f, true);
        ModSettings.Settings.toggle("Clear Minimap", "Show teammates", show_teammates);
        ModSettings.Settings.toggle("Clear Minimap", "Show properties", show_properties);
        ModSettings.Settings.toggle("Clear Minimap", "Show deals", show_deals);
        ModSettings.Settings.toggle("Clear Minimap", "Show objectives", show_objectives);
        ModSettings.Settings.toggle("Clear Minimap", "Show places", show_places);
        ModSettings.Settings.toggle("Clear Minimap", "Show phone map NPCs", show_npcs);
        ModSettings.Settings.toggle("Clear Minimap", "Show recruited dealers", show_dealers);
        ModSettings.Settings.toggle("Clear Minimap", "Show owned vehicles", show_vehicles);
        ModSettings.Settings.slider("Clear Minimap", "Zoom", zoom, 0.5f, 4f, false);
        ModSettings.Settings.keybind("Clear Minimap", "Zoom in shortcut", zoom_in_key);
        ModSettings.Settings.keybind("Clear Minimap", "Zoom out shortcut", zoom_out_key);
        ModSettings.Settings.dropdown("Clear Minimap", "Screen corner", corner);
        ModSettings.Settings.slider("Clear Minimap", "Horizontal offset (%)", horizontal_offset_percent, 0, 100);
        ModSettings.Settings.slider("Clear Minimap", "Vertical offset (%)", vertical_offset_percent, 0, 100);
        // Harmony passes the patched object into the parameter named __instance, and the private
        // static helpers are found by name through reflection, so renaming them breaks these
        // lookups.
        HarmonyInstance.Patch(
            AccessTools.Method(typeof(POI), nameof(POI.OnEnable)),
            postfix: new HarmonyMethod(
                typeof(Main).GetMethod(nameof(register_point), BindingFlags.Static | BindingFlags.NonPublic)));
        HarmonyInstance.Patch(
            AccessTools.Method(typeof(POI), nameof(POI.OnDisable)),
            postfix: new HarmonyMethod(
                typeof(Main).GetMethod(nameof(unregister_point), BindingFlags.Static | BindingFlags.NonPublic)));
        HarmonyInstance.Patch(
            AccessTools.Method(typeof(NPCPoI), nameof(NPCPoI.InitializeUI)),
            postfix: new HarmonyMethod(
                typeof(Main).GetMethod(nameof(register_point), BindingFlags.Static | BindingFlags.NonPublic)));
        // Matches one name exactly and the others as substrings, all ignoring case, and skips this
        // mod's own entry.
        foreach (var melon in MelonTypeBase<MelonMod>.RegisteredMelons)
        {
            if (ReferenceEquals(melon, this)) continue;
            string name = melon.Info.Name;
            if (name.Equals("MinimapMod", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("SimpleMinimap", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Expanded_Minimap", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Expanded Minimap", StringComparison.OrdinalIgnoreCase))
                conflict = true;
        }
        if (conflict)
            LoggerInstance.Warning("Clear Minimap: Disable the other minimap mod, then relaunch. This copy will stay hidden to avoid duplicate maps.");
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        // Other scenes leave the current state untouched.
        if (sceneName != "Main")
            return;
        running = true;
        failed = false;
        // A zero deadline makes the first ready OnUpdate refresh markers at once.
        refresh_seconds = 0f;
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        if (sceneName != "Main")
            return;
        running = false;
        failed = false;
        // Drops view state and marker registrations so nothing from the unloaded scene carries
        // over.
        view.reset();
        MapMarkers.reset();
    }

    public override void OnUpdate()
    {
        try
        {
            // The early return also skips the marker refresh below, so markers refresh only while
            // the game is ready.
            if (!ready()) return;
            // Zoom keys work only while the map could be shown, but the refresh below still runs
            // when paused or with the phone open.
            if (enabled.Value && Player.Local.Health.IsAlive &&
                !settings_open() &&
                (!PauseMenu.InstanceExists || !PauseMenu.Instance.IsPaused) &&
                (!Phone.InstanceExists || !Phone.Instance.IsOpen))
            {
                // Pressing both keys in one frame cancels out, and a binding of KeyCode.None is
                // never read.
                int raise = zoom_in_key.Value != KeyCode.None && Input.GetKeyDown(zoom_in_key.Value) ? 1 : 0;
                int lower = zoom_out_key.Value != KeyCode.None && Input.GetKeyDown(zoom_out_key.Value) ? 1 : 0;
                int steps = raise - lower;
                if (steps != 0)
                {
                    // The stored value is normalized through MapProjection.zoom, stepped by 0.25
                    // per key press, then normalized again; with 1.0 and zoom in, the step gives
                    // 1.25 before the second pass.
                    float next = MapProjection.zoom(MapProjection.zoom(zoom.Value) + steps * 0.25f);
                    // Skipping an unchanged value avoids a preferences write when normalization
                    // leaves zoom where it was.
                    if (next != zoom.Value)
                    {
                        zoom.Value = next;
                        // A save failure is only logged, so it does not reach the outer catch and
                        // hide the map.
                        try { MelonPreferences.Save(); }
                        catch (Exception error)
                        {
                            LoggerInstance.Warning($"Clear Minimap: Could not save zoom: {error.Message}");
                        }
                    }
                }
            }
            // Unscaled time keeps the half-second throttle running while the game's time scale is
            // zero.
            if (Time.unscaledTime < refresh_seconds) return;
            refresh_seconds = Time.unscaledTime + 0.5f;
            MapMarkers.refresh(show_npcs.Value);
        }
        catch (Exception error)
        {
            fail(error);
        }
    }

    /// <summary>
    /// Built anew on each draw so toggle changes apply on the next frame.
    /// </summary>
    private MarkerVisibility marker_visibility() =>
        new(show_places.Value, show_properties.Value, show_deals.Value,
            show_teammates.Value, show_objectives.Value, show_npcs.Value,
            show_dealers.Value, show_vehicles.Value);

    /// <summary>
    /// TryCast is the Il2CppInterop way to test the runtime type of an IL2CPP object.
    /// </summary>
    private static bool settings_open()
    {
        var menu = MenuScreen.Current;
        return menu != null && menu.IsOpen && menu.TryCast<SettingsScreen>() != null;
    }

    public override void OnLateUpdate()
    {
        // Checked before touching any game API so a failed or conflicting state costs nothing per
        // frame.
        if (failed || conflict)
        {
            view.hide();
            return;
        }
        try
        {
            bool settings = settings_open();
            bool game_ready = ready();
            // With the settings screen open, the panel is drawn even when the game is not ready,
            // and game_ready is passed so the view can tell the two cases apart.
            if (!settings && (!game_ready || !enabled.Value ||
                (PauseMenu.InstanceExists && PauseMenu.Instance.IsPaused) ||
                (Phone.InstanceExists && Phone.Instance.IsOpen) ||
                !Player.Local.Health.IsAlive))
            {
                view.hide();
                return;
            }
            // The UI is laid out for a 1080-pixel-high reference: 1440 gives 1.333, 720 gives
            // 0.667, and 600 gives 0.556, which is raised to 0.65.
            float scale = Math.Clamp(UnityEngine.Screen.height / 1080f, 0.65f, 2f);
            float size = MapProjection.size(map_size.Value);
            // Screen size in reference units, so 2560 by 1440 at scale 1.333 becomes 1920 by 1080.
            var screen = new System.Numerics.Vector2(
                UnityEngine.Screen.width / scale, UnityEngine.Screen.height / scale);
            // The offsets go in as whole percentages from 0 to 100, as set by the sliders.
            var panel = MapProjection.panel_position(screen, size, corner.Value,
                new System.Numerics.Vector2(horizontal_offset_percent.Value,
                    vertical_offset_percent.Value));
            // The rectangle is in reference units, and scale goes along so the view can map it
            // back to pixels.
            view.draw(new UnityEngine.Rect(panel.X, panel.Y, size, size), game_ready, scale,
                MapProjection.zoom(zoom.Value), marker_visibility());
        }
        catch (Exception error)
        {
            fail(error);
        }
    }

    /// <summary>
    /// Short-circuit order matters: Health is read only after Player.Local is non-null, and each
    /// Instance only after its InstanceExists check.
    /// </summary>
    private bool ready() =>
        running && !failed && !conflict && LoadManager.InstanceExists &&
        LoadManager.Instance.IsGameLoaded && Player.Local != null &&
        Player.Local.Health != null && PlayerSingleton<MapApp>.InstanceExists &&
        Singleton<MapPositionUtility>.InstanceExists &&
        PlayerSingleton<MapApp>.Instance.BackgroundImage != null &&
        PlayerSingleton<MapApp>.Instance.PoIContainer != null;

    private static void register_point(POI __instance) => MapMarkers.register_point(__instance);

    private static void unregister_point(POI __instance) =>
        MapMarkers.unregister_point(__instance);

    /// <summary>
    /// Only the first error is logged; later ones return at once until a scene change clears
    /// failed.
    /// </summary>
    private void fail(Exception error)
    {
        if (failed) return;
        failed = true;
        view.hide();
        LoggerInstance.Error($"Clear Minimap: Hidden after a game API failure: {error}");
    }
}
