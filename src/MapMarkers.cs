/*
 * Builds the marker list in a static 96-slot array whose first count entries are live. refresh
 * empties it and refills it in a fixed order: teammates, active contracts without a dealer,
 * tracked quest entries, owned properties, then registered POIs. points is a separate 256-slot
 * registry fed by the POI patches. add drops any marker whose source pointer is already listed, so
 * an earlier category wins over a later one that shares the same object.
 */
using System;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Phone;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Quests.Contract;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using UnityEngine.UI;

namespace ClearMinimap;

/// <summary>
/// source is a native object pointer, used only as the identity for duplicate checks.
/// </summary>
readonly record struct MapMarker(Vector3 position, string label, MarkerKind kind,
    nint source, Sprite? sprite, Transform? target, Color tint);

static class MapMarkers {
    public static int count { get; private set; }

    public static void reset() {
        Array.Clear(points);
        Array.Clear(markers);
        count = 0;
    }

    /// <summary>
    /// A point that is already registered is ignored; otherwise it takes the first empty slot. When
    /// all 256 slots are full, the point is not recorded.
    /// </summary>
    public static void register_point(POI point) {
        if (point == null) return;
        int open = -1;
        for (int i = 0; i < points.Length; i++) {
            if (points[i] == point) return;
            if (points[i] == null && open < 0) open = i;
        }
        if (open >= 0) points[open] = point;
    }

    public static void unregister_point(POI point) {
        // Clears every slot holding the point, not only the first.
        for (int i = 0; i < points.Length; i++)
            if (points[i] == point) points[i] = null;
    }

    public static void refresh() {
        // Only the used prefix needs clearing, because add fills slots in order.
        Array.Clear(markers, 0, count);
        count = 0;
        var local = Player.Local;
        int players = Math.Min(Player.PlayerList.Count, 16);
        for (int i = 0; i < players; i++) {
            var player = Player.PlayerList[i];
            if (player == null || player == local) continue;
            string label = player.PlayerName;
            // The suffix can be cut later, since add keeps 24 characters: a 20-character name plus
            // " (down)" is 27 characters and ends as the name followed by " (do".
            if (player.Health != null && !player.Health.IsAlive) label += " (down)";
            var icon = foreground_image(player.PoI);
            add(new(player.transform.position, label, MarkerKind.Teammate,
                player.PoI != null ? player.PoI.Pointer : player.Pointer,
                icon?.sprite, player.transform, icon != null ? icon.color : Color.white));
        }
        int contract_count = Math.Min(Contract.Contracts.Count, 32);
        for (int i = 0; i < contract_count; i++) {
            var deal = Contract.Contracts[i];
            // Contracts run by a dealer, or with no delivery location, get no marker; the marker
            // sits at the customer's stand point.
            if (deal == null || deal.State != EQuestState.Active || deal.Dealer != null || deal.DeliveryLocation == null)
                continue;
            var target = deal.DeliveryLocation.CustomerStandPoint;
            if (target == null) continue;
            POI? icon_source = deal.Entries != null && deal.Entries.Count > 0 && deal.Entries[0] != null
                ? deal.Entries[0].PoI : null;
            var icon = foreground_image(icon_source);
            add(new(target.position, "Deal", MarkerKind.Deal,
                icon_source != null ? icon_source.Pointer : deal.Pointer,
                icon?.sprite, target, icon != null ? icon.color : Color.white));
        }
        int quest_count = Math.Min(Quest.ActiveQuests.Count, 32);
        // The quest loops also stop once the array is full; the other loops rely on add to reject
        // extras.
        for (int i = 0; i < quest_count && count < markers.Length; i++) {
            var quest = Quest.ActiveQuests[i];
            // Contracts were handled above, so they are skipped here.
            if (quest == null || quest.TryCast<Contract>() != null || quest.State != EQuestState.Active ||
                !quest.IsTracked || quest.Entries == null) continue;
            int entry_count = Math.Min(quest.Entries.Count, 16);
            for (int j = 0; j < entry_count && count < markers.Length; j++) {
                var entry = quest.Entries[j];
                if (entry == null || entry.State != EQuestState.Active) continue;
                var point = entry.PoI;
                // An entry without a POI falls back to its PoILocation transform.
                var target = point != null ? point.transform : entry.PoILocation;
                if (target == null) continue;
                var icon = foreground_image(point);
                add(new(target.position, entry.Title, MarkerKind.Objective,
                    point != null ? point.Pointer : entry.Pointer,
                    icon?.sprite, target, icon != null ? icon.color : Color.white));
            }
        }
        int property_count = Math.Min(Property.OwnedProperties.Count, 32);
        for (int i = 0; i < property_count; i++) {
            var property = Property.OwnedProperties[i];
            if (property == null) continue;
            var position = property.PoI != null ? property.PoI.transform.position : property.transform.position;
            var icon = foreground_image(property.PoI);
            add(new(position, property.propertyName, MarkerKind.Home,
                property.PoI != null ? property.PoI.Pointer : property.Pointer,
                icon?.sprite, property.PoI != null ? property.PoI.transform : property.transform,
                icon != null ? icon.color : Color.white));
        }
        // A registered point is shown only when it is enabled, is not an NPC point, has its UI set
        // up and active, is not the local player's own point, and has non-blank main text.
        for (int i = 0; i < points.Length && count < markers.Length; i++) {
            var point = points[i];
            if (point == null || !point.isActiveAndEnabled || point.TryCast<NPCPoI>() != null ||
                !point.UISetup || point.UI == null || !point.UI.gameObject.activeSelf) continue;
            if (local != null && local.PoI == point) continue;
            string text = point.MainText;
            if (string.IsNullOrWhiteSpace(text)) continue;
            var icon = foreground_image(point);
            // The kind is Objective when MapProjection.objective_icon accepts the UI prefab's
            // name, or the UI object's name if there is no prefab.
            var kind = MapProjection.objective_icon(point.UIPrefab != null ? point.UIPrefab.name
                : point.UI.name) ? MarkerKind.Objective : MarkerKind.POI;
            add(new(point.transform.position, text, kind, point.Pointer, icon != null ? icon.sprite : null,
                point.transform, icon != null ? icon.color : Color.white));
        }
    }

    static Image? foreground_image(POI? point) {
        if (point == null || point.IconContainer == null) return null;
        var images = point.IconContainer.GetComponentsInChildren<Image>(true);
        // Only the first 32 images are considered, scanned from the 32nd backwards, so the
        // highest-indexed qualifying image wins. With 40 images, indices 32 to 39 are never
        // checked.
        for (int i = Math.Min(images.Length, 32) - 1; i >= 0; i--) {
            var image = images[i];
            if (image != null && image.enabled && image.gameObject.activeSelf && image.color.a > 0 &&
                image.sprite != null && MapProjection.foreground_icon(image.gameObject.name)) return image;
        }
        return null;
    }

    static void add(MapMarker marker) {
        // When the array is full, or the position's squared length is not finite, the marker is
        // dropped silently.
        if (count >= markers.Length || !float.IsFinite(marker.position.sqrMagnitude)) return;
        for (int i = 0; i < count; i++) if (markers[i].source == marker.source) return;
        string label = marker.label ?? "";
        if (label.Length > 24) label = label[..24];
        // Labels are cut to 24 characters first, then line breaks become spaces, so the text stays
        // on one line.
        markers[count++] = marker with { label = label.Replace('\n', ' ').Replace('\r', ' ') };
    }

    static readonly POI[] points = new POI[256];
    public static readonly MapMarker[] markers = new MapMarker[96];
}
