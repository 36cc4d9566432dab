/*
 * Hooks the mod into MelonLoader. It creates the size and enabled preferences, exposes them
 * through a ModSettings toggle and slider, and patches POI.OnEnable and OnDisable so MapMarkers
 * hears about points as they come and go. The scene callbacks arm the mod only for the scene named
 * "Main" and clear the view and marker state when it unloads. OnUpdate rebuilds markers at most
 * twice a second, while OnLateUpdate chooses each frame between hiding the view and drawing it at
 * the top right. Exceptions go to fail, which hides the map until the next Main load, and a
 * detected rival minimap mod keeps it hidden all session.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Map;
using MelonLoader;
using ModSettings;
using Il2CppScheduleOne.UI.Tooltips;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ClearMinimap;

public sealed class Main : MelonMod {
    readonly MinimapView view = new();
    MelonPreferences_Entry<float> map_size = null!;
    MelonPreferences_Entry<bool> enabled = null!;
    /// <summary>
    /// failed is cleared on every Main scene load and unload; conflict is set only during
    /// initialization and never cleared.
    /// </summary>
    bool running, failed, conflict;
    float refresh_seconds;

    public override void OnInitializeMelon() {
        var category = MelonPreferences.CreateCategory("ClearMinimap");
        map_size = category.CreateEntry("size", 280f, "Minimap size");
        enabled = category.CreateEntry("enabled", true, "Show minimap");
        Settings.toggle("Clear Minimap", "Show minimap", enabled);
        Settings.slider("Clear Minimap", "Minimap size", map_size, 200f, 360f, true);
        HarmonyInstance.Patch(AccessTools.Method(typeof(POI), nameof(POI.OnEnable)),
            postfix: new HarmonyMethod(typeof(Main), nameof(register_point)));
        HarmonyInstance.Patch(AccessTools.Method(typeof(POI), nameof(POI.OnDisable)),
            postfix: new HarmonyMethod(typeof(Main), nameof(unregister_point)));
        // Scans the other loaded mods by name, all case-insensitive: one name must match exactly
        // and three are matched by substring. The first hit sets conflict.
        foreach (var melon in MelonTypeBase<MelonMod>.RegisteredMelons) {
            if (melon == this) continue;
            var name = melon.Info.Name;
            if (name.Equals("MinimapMod", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("SimpleMinimap", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Expanded_Minimap", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Expanded Minimap", StringComparison.OrdinalIgnoreCase))
            { conflict = true; break; }
        }
        if (conflict) LoggerInstance.Warning(
            "Clear Minimap: Disable the other minimap mod, then relaunch. " +
            "This copy will stay hidden to avoid duplicate maps.");
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName) {
        if (sceneName != "Main") return;
        running = true;
        failed = false;
        refresh_seconds = 0;
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName) {
        if (sceneName != "Main") return;
        running = false;
        failed = false;
        view.reset();
        MapMarkers.reset();
    }

    public override void OnUpdate() {
        try {
            // The refresh deadline uses unscaled time, so a time scale of zero does not stall it.
            if (!ready() || Time.unscaledTime < refresh_seconds) return;
            refresh_seconds = Time.unscaledTime + 0.5f;
            MapMarkers.refresh();
        } catch (Exception error) { fail(error); }
    }

    public override void OnLateUpdate() {
        if (failed || conflict) { view.hide(); return; }
        try {
            bool settings = settings_open();
            bool can_draw = ready();
            // While the settings screen is open none of these hide checks run, so draw is called
            // even when ready() is false, with can_draw telling it which case holds. The && terms
            // bind before the ||, so the pause and phone instances are read only when they exist.
            if (!settings && (!can_draw || !enabled.Value || PauseMenu.InstanceExists &&
                PauseMenu.Instance.IsPaused || PlayerSingleton<Phone>.InstanceExists &&
                PlayerSingleton<Phone>.Instance.IsOpen || !Player.Local.Health.IsAlive)) {
                view.hide();
                return;
            }
            // Layout is in units scaled to a 1080-line screen, clamped to .65–2. For example, at
            // 2560x1440 the scale is 1.333 and the virtual width is 1920, so the square sits 16
            // units in from the top and right edges.
            float scale = Math.Clamp(Screen.height / 1080f, .65f, 2f);
            float size = MapProjection.size(map_size.Value);
            view.draw(new Rect(Screen.width / scale - size - 16, 16, size, size), can_draw, scale);
        } catch (Exception error) { fail(error); }
    }

    static bool settings_open() {
        var screen = MenuScreen.Current;
        return screen != null && screen.IsOpen && screen.TryCast<SettingsScreen>() != null;
    }

    bool ready() => running && !failed && !conflict &&
        LoadManager.InstanceExists && LoadManager.Instance.IsGameLoaded &&
        Player.Local != null && Player.Local.Health != null &&
        PlayerSingleton<MapApp>.InstanceExists && MapPositionUtility.InstanceExists &&
        PlayerSingleton<MapApp>.Instance.BackgroundImage != null &&
        PlayerSingleton<MapApp>.Instance.PoIContainer != null;
    /// <summary>
    /// These are Harmony postfixes; the parameter name __instance makes Harmony pass the POI that
    /// was enabled or disabled.
    /// </summary>
    static void register_point(POI __instance) => MapMarkers.register_point(__instance);
    static void unregister_point(POI __instance) => MapMarkers.unregister_point(__instance);
    void fail(Exception error) {
        // Only the first failure per scene is logged and hidden.
        if (failed) return;
        failed = true;
        view.hide();
        LoggerInstance.Error($"Clear Minimap: Hidden after a game API failure: {error}");
    }
}
