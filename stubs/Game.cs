// Stand-in for the game, whose Il2Cpp types arrive under Il2CppScheduleOne: plain classes with the
// members the mod reads, whose values the example and the tests set as the game would.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.DevUtilities
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
    }

    public abstract class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;
    }
}

namespace Il2CppScheduleOne.Map
{
    /// <summary>
    /// A point on the phone map. The engine calls OnEnable and OnDisable, and InitializeUI once its
    /// UI is up; the mod patches them, so they are kept from being inlined.
    /// </summary>
    public class POI : MonoBehaviour
    {
        public RectTransform UI;
        public RectTransform IconContainer;
        public GameObject UIPrefab;
        public bool UISetup;
        public string MainText;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void InitializeUI() => UISetup = true;
    }

    public sealed class NPCPoI : POI
    {
        public NPC NPC;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void InitializeUI() => base.InitializeUI();
    }

    /// <summary>
    /// Turns a world position into a place inside the map app's PoIContainer, whose centre is the
    /// world's origin.
    /// </summary>
    public sealed class MapPositionUtility : Singleton<MapPositionUtility>
    {
        public float pixels_per_metre = 1f;

        public Vector2 GetMapPosition(Vector3 worldPosition) =>
            new(worldPosition.x * pixels_per_metre, worldPosition.z * pixels_per_metre);
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string FullName;
        public Sprite MugshotSprite;
    }
}

namespace Il2CppScheduleOne.Economy
{
    public sealed class Dealer : NPC
    {
        public static List<Dealer> AllPlayerDealers = new();
        public bool IsRecruited;
        public POI DealerPoI;
    }

    public sealed class DeliveryLocation : MonoBehaviour
    {
        public Transform CustomerStandPoint;
    }
}

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed }

    public class Quest : MonoBehaviour
    {
        public static List<Quest> ActiveQuests = new();
        public EQuestState State;
        public bool IsTracked;
        public List<QuestEntry> Entries = new();
    }

    public sealed class QuestEntry : MonoBehaviour
    {
        public EQuestState State;
        public string Title;
        public POI PoI;
        public Transform PoILocation;
    }

    public sealed class Contract : Quest
    {
        public static List<Contract> Contracts = new();
        public Dealer Dealer;
        public DeliveryLocation DeliveryLocation;
    }
}

namespace Il2CppScheduleOne.Property
{
    public sealed class Property : MonoBehaviour
    {
        public static List<Property> OwnedProperties = new();
        public string propertyName;
        public POI PoI;
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    public sealed class LandVehicle : MonoBehaviour
    {
        public bool IsPlayerOwned;
        public bool LocalPlayerIsInVehicle;
        public string VehicleName;
        public POI POI;
    }

    public sealed class VehicleManager : NetworkSingleton<VehicleManager>
    {
        public List<LandVehicle> PlayerOwnedVehicles = new();
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class PlayerHealth
    {
        public bool IsAlive = true;
    }

    public sealed class Player : MonoBehaviour
    {
        public static Player Local;
        public static List<Player> PlayerList = new();
        public string PlayerName;
        public PlayerHealth Health = new();
        public POI PoI;
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public sealed class LoadManager : Singleton<LoadManager>
    {
        public bool IsGameLoaded;
    }
}

namespace Il2CppScheduleOne.UI
{
    public sealed class PauseMenu : Singleton<PauseMenu>
    {
        public bool IsPaused;
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public sealed class Phone : PlayerSingleton<Phone>
    {
        public bool IsOpen;
    }
}

namespace Il2CppScheduleOne.UI.Phone.Map
{
    public sealed class MapApp : PlayerSingleton<MapApp>
    {
        public Image BackgroundImage;
        public RectTransform PoIContainer;
    }
}

namespace Il2CppScheduleOne.UI.MainMenu
{
    public class MenuScreen : MonoBehaviour
    {
        /// <summary>The menu screen in front, if any.</summary>
        public static MenuScreen Current;
        public bool IsOpen;
    }

    public sealed class SettingsScreen : MenuScreen { }
}
