/*
 * Stands in for MelonLoader and the game so the mod can be run outside them. Loader builds the mod
 * from its assembly's MelonInfo, registers it and initializes it, then steps it one frame at a
 * time through the stubbed Time and Input. World fills the game's static singletons and lists with
 * a small, fixed scene, and each map point is built through point with its icon and UI. shown then
 * reports which graphics the mod's enabled canvases would draw, and tests assert on that list.
 * Keys given to frame last for exactly that frame's two updates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The loader's part: what MelonLoader does with a mod's assembly.</summary>
public static class Loader
{
    /// <summary>
    /// If the assembly carries no MelonInfo attribute, info is null and reading SystemType throws
    /// NullReferenceException, so nothing gets registered.
    /// </summary>
    public static MelonMod load(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        // The mod type needs a public parameterless constructor. The MelonMod constructor gives
        // the mod a Harmony instance named after the type's full name.
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.Info = info;
        // The mod is added before OnInitializeMelon runs, so during initialization it already sees
        // itself in RegisteredMelons, next to any melons a test registered earlier.
        MelonTypeBase<MelonMod>.RegisteredMelons.Add(mod);
        mod.OnInitializeMelon();
        return mod;
    }

    /// <summary>One frame of the engine: time moves on, the keys are down, then both updates.</summary>
    public static void frame(MelonMod mod, float seconds, params KeyCode[] keys)
    {
        // Both clocks carry on from earlier frames rather than resetting. Three calls of 0.1 s
        // raise frameCount by 3 and unscaledTime by 0.3 from wherever they stood.
        Time.frameCount++;
        Time.unscaledTime += seconds;
        Input.down.UnionWith(keys);
        mod.OnUpdate();
        mod.OnLateUpdate();
        // Clearing after both updates makes GetKeyDown true only within this frame. Passing the
        // same key to the next call counts as a fresh press.
        Input.down.Clear();
    }
}

/// <summary>
/// The game's part: a loaded game with its map app, and a small world around the local player at
/// (100, -50) facing east. The map is 1024 m across, 2 map pixels a metre, centred on the origin.
/// </summary>
public sealed class World
{
    /// <summary>
    /// These are kept as references so tests can change one object's state, such as health,
    /// tracking or recruitment, before the next frame.
    /// </summary>
    public readonly Player local, teammate;
    public readonly Contract deal;
    public readonly Quest quest;
    public readonly Property property;
    public readonly LandVehicle vehicle;
    public readonly Dealer dealer;
    public readonly POI place;
    public readonly NPCPoI[] townspeople;

    public World()
    {
        // These equal the stub defaults, but setting them here undoes any change an earlier test
        // made to the shared statics.
        Screen.width = 1920;
        Screen.height = 1080;
        // The font is discarded, yet it stays in Object.live, so
        // Resources.FindObjectsOfTypeAll<Font> can return a font named Arial.
        _ = new Font { name = "Arial" };
        LoadManager.Instance = new LoadManager { IsGameLoaded = true };
        PauseMenu.Instance = new PauseMenu();
        Phone.Instance = new Phone();
        // No menu screen is in front, so there is no settings screen to open.
        MenuScreen.Current = null;
        // GetMapPosition gives (x·2, z·2), so the local player at (100, -50) maps to (200, -100)
        // inside the 2048-pixel PoIContainer.
        MapPositionUtility.Instance = new MapPositionUtility { pixels_per_metre = 2f };
        var background = new GameObject("Background").AddComponent<Image>();
        background.sprite = sprite("map", 4096);
        MapApp.Instance = new MapApp { BackgroundImage = background, PoIContainer = rect("PoIContainer") };
        MapApp.Instance.PoIContainer.sizeDelta = new Vector2(2048f, 2048f);

        local = player("You", new Vector3(100f, 0f, -50f));
        local.transform.forward = new Vector3(1f, 0f, 0f);
        teammate = player("Teammate", new Vector3(130f, 0f, -40f));
        Player.Local = local;
        Player.PlayerList = [local, teammate];

        deal = new GameObject("Deal").AddComponent<Contract>();
        // Contract derives from Quest, so the same deal sits both in Contracts and, further down,
        // in ActiveQuests.
        deal.State = EQuestState.Active;
        deal.DeliveryLocation = new GameObject("Delivery").AddComponent<DeliveryLocation>();
        deal.DeliveryLocation.CustomerStandPoint = new GameObject("Customer").transform;
        deal.DeliveryLocation.CustomerStandPoint.position = new Vector3(400f, 0f, 200f);
        // The entry's point and the customer stand point share (400, 0, 200), which maps to (800,
        // 400).
        deal.Entries = [entry("Deliver", point<POI>("Deal", new Vector3(400f, 0f, 200f), "deal"))];
        Contract.Contracts = [deal];
        quest = new GameObject("Quest").AddComponent<Quest>();
        quest.State = EQuestState.Active;
        quest.IsTracked = true;
        quest.Entries = [entry("Meet the supplier", point<POI>("Supplier", new Vector3(80f, 0f, -100f), "objective"))];
        Quest.ActiveQuests = [deal, quest];

        property = new GameObject("Motel").AddComponent<Property>();
        property.propertyName = "Motel Room";
        property.PoI = point<POI>("Motel Room", new Vector3(60f, 0f, -20f), "home");
        Property.OwnedProperties = [property];
        vehicle = new GameObject("Pickup").AddComponent<LandVehicle>();
        vehicle.transform.position = new Vector3(110f, 0f, -70f);
        vehicle.IsPlayerOwned = true;
        vehicle.VehicleName = "Pickup";
        // The point copies the vehicle's position once. Transforms don't follow each other in the
        // stub, so moving the vehicle later leaves its point where it was.
        vehicle.POI = point<POI>("Pickup", vehicle.transform.position, "vehicle");
        VehicleManager.Instance = new VehicleManager { PlayerOwnedVehicles = [vehicle] };
        dealer = new GameObject("Dealer").AddComponent<Dealer>();
        dealer.transform.position = new Vector3(140f, 0f, -80f);
        dealer.FullName = "Corner Dealer";
        dealer.IsRecruited = true;
        dealer.DealerPoI = point<POI>("Corner Dealer", dealer.transform.position, "dealer");
        Dealer.AllPlayerDealers = [dealer];
        place = point<POI>("Gas Mart", new Vector3(90f, 0f, -10f), "place");
        // Townspeople are held in no game list; they are reached only through these NPCPoI
        // objects.
        townspeople = [townsperson("Baker", new Vector3(120f, 0f, -30f)), townsperson("Mechanic", new Vector3(95f, 0f, -60f))];
    }

    /// <summary>What the engine would show of the enabled canvases, in draw order.</summary>
    public static List<Graphic> shown()
    {
        // Canvases come in creation order from Object.live, and graphics come depth-first from
        // each canvas's object. A destroyed canvas drops out, and so do disabled graphics.
        var shown = new List<Graphic>();
        foreach (var canvas in Resources.FindObjectsOfTypeAll<Canvas>()) {
            if (!canvas.enabled) continue;
            var graphics = canvas.GetComponentsInChildren<Graphic>(false);
            for (var i = 0; i < graphics.Length; i++) if (graphics[i].enabled) shown.Add(graphics[i]);
        }
        return shown;
    }

    private static Player player(string name, Vector3 at)
    {
        var player = new GameObject(name).AddComponent<Player>();
        player.transform.position = at;
        player.PlayerName = name;
        // The icon sprite is named after the player, so each player gets its own icon name.
        player.PoI = point<POI>(name, at, name);
        return player;
    }

    private static QuestEntry entry(string title, POI point)
    {
        var entry = new GameObject(title).AddComponent<QuestEntry>();
        entry.Title = title;
        entry.State = EQuestState.Active;
        entry.PoI = point;
        return entry;
    }

    private static NPCPoI townsperson(string name, Vector3 at)
    {
        var npc = new GameObject(name).AddComponent<NPC>();
        npc.transform.position = at;
        // The NPC is linked only through point.NPC; its FullName stays unset.
        var point = point<NPCPoI>(name, at, "townsperson");
        point.NPC = npc;
        return point;
    }

    /// <summary>
    /// A map point with its UI, an icon sprite named for it inside its icon container, brought up
    /// as the engine does: OnEnable, then InitializeUI.
    /// </summary>
    public static T point<T>(string text, Vector3 at, string icon) where T : POI, new()
    {
        // T needs a parameterless constructor because AddComponent requires new().
        var point = new GameObject(text).AddComponent<T>();
        point.transform.position = at;
        point.MainText = text;
        // The UI root has no parent, with the icon container under it and one 64-pixel Image under
        // that.
        point.UI = rect("PoI UI");
        point.IconContainer = rect("Icon container", point.UI);
        var image = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
        image.transform.SetParent(point.IconContainer, false);
        image.sprite = sprite(icon + " icon", 64);
        // This is the engine's order: OnEnable first, then InitializeUI, which sets UISetup to
        // true.
        point.OnEnable();
        point.InitializeUI();
        return point;
    }

    private static RectTransform rect(string name, Transform parent = null)
    {
        // The cast holds because passing typeof(RectTransform) makes the stub GameObject create a
        // RectTransform as its transform.
        var transform = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        transform.SetParent(parent, false);
        return transform;
    }

    /// <summary>
    /// The sprite's rect covers the whole square texture, for example 0, 0, 64, 64 for an icon.
    /// </summary>
    private static Sprite sprite(string name, int size) =>
        new() { name = name, texture = new Texture2D(size, size), rect = new Rect(0f, 0f, size, size) };
}
