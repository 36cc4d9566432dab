using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using ModSettings;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The host's state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClearMinimap.Tests;

/// <summary>
/// Each test starts from an empty host: no preferences, melons, settings controls or saved file.
/// start() loads the mod as the loader does, builds the example's world and opens the "Main" scene.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected readonly StringWriter log = new();
    protected MelonMod mod;
    protected World world;

    protected HostTest()
    {
        MelonPreferences.Categories.Clear();
        MelonTypeBase<MelonMod>.RegisteredMelons.Clear();
        Settings.controls.Clear();
        if (Directory.Exists("UserData")) Directory.Delete("UserData", true);
        Console.SetOut(log);
    }

    protected void start()
    {
        mod = Loader.load(typeof(Main).Assembly);
        world = new World();
        mod.OnSceneWasInitialized(1, "Main");
    }

    /// <summary>Half a second, so every frame refreshes the markers.</summary>
    protected void frame(params KeyCode[] keys) => Loader.frame(mod, 0.5f, keys);

    protected static MelonPreferences_Entry<T> entry<T>(string identifier) =>
        (MelonPreferences_Entry<T>)MelonPreferences.Categories[0].Entries.Single(found => found.Identifier == identifier);

    private protected static IEnumerable<MapMarker> markers => MapMarkers.markers.Take(MapMarkers.count);

    /// <summary>The drawn image of a texture, or label of a text, by name; null when not drawn.</summary>
    protected static Graphic drawn(string name) => World.shown().SingleOrDefault(graphic =>
        graphic is RawImage image ? image.texture.name == name : ((Text)graphic).text == name);

    public void Dispose()
    {
        if (mod == null) return;
        mod.OnSceneWasUnloaded(1, "Main");
        mod.HarmonyInstance.UnpatchAll(mod.HarmonyInstance.Id);
    }
}
