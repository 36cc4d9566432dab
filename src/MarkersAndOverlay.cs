/*
 * Builds the minimap's marker list, smooths marker movement and draws the result through pooled
 * uGUI objects. MapMarkers keeps a table of registered points of interest. Each refresh rebuilds a
 * fixed array of at most 96 markers, in category order: teammates, deals, tracked quest
 * objectives, owned properties, vehicles, recruited dealers, generic points, then NPCs. Because
 * duplicate sources and overflow are rejected, earlier categories win. MapMotion eases each
 * marker's position between frames. MapOverlay expects begin, then any number of texture, label
 * and box calls, then end, which hides the pooled items that went unused that frame.
 */
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ClearMinimap
{
    internal static class MapMarkers
    {
        /// <summary>
        /// Number of valid entries at the front of markers. Entries past it are kept cleared, so
        /// refresh only has to clear this prefix.
        /// </summary>
        public static int count { get; private set; }

        /// <summary>
        /// Drops both the registered points and the built markers. Refresh then starts from an
        /// empty table until points are registered again.
        /// </summary>
        public static void reset()
        {
            Array.Clear(points, 0, points.Length);
            Array.Clear(markers, 0, markers.Length);
            count = 0;
        }

        /// <summary>
        /// Ignores null and points that are already present. Otherwise the point takes the first
        /// empty slot. When all 256 slots are taken, the point is silently not stored.
        /// </summary>
        public static void register_point(POI point)
        {
            if (point == null) return;
            var free = -1;
            for (var i = 0; i < points.Length; i++) {
                if (points[i] == point) return;
                if (points[i] == null && free < 0) free = i;
            }
            if (free >= 0) points[free] = point;
        }

        public static void unregister_point(POI point)
        {
            // Clears every slot holding this point, leaving gaps that register_point reuses.
            for (var i = 0; i < points.Length; i++) if (points[i] == point) points[i] = null;
        }

        /// <summary>
        /// The order of the passes below sets priority. add stops at 96 markers and skips a marker
        /// whose source is already listed, so later passes only fill the leftover room.
        /// </summary>
        public static void refresh(bool show_npcs)
        {
            // Only the first count entries can be set, so clearing that prefix empties the whole
            // array.
            Array.Clear(markers, 0, count);
            count = 0;
            var local = Player.Local;

            var list_count = Math.Min(Player.PlayerList.Count, 16);
            for (var i = 0; i < list_count; i++) {
                var peer = Player.PlayerList[i];
                if (peer == null || peer == local) continue;
                var name = peer.PlayerName;
                // The suffix is added before add truncates labels to 24 characters. For example, a
                // 20-character name with " (down)" is 27 characters and is cut back to 24.
                if (peer.Health != null && !peer.Health.IsAlive) name += " (down)";
                var icon = foreground_image(peer.PoI);
                add(new MapMarker(
                    peer.transform.position, name, MarkerKind.Teammate,
                    peer.PoI != null ? peer.PoI.Pointer : peer.Pointer,
                    icon?.sprite, peer.transform, icon != null ? icon.color : Color.white));
            }

            list_count = Math.Min(Contract.Contracts.Count, 32);
            for (var i = 0; i < list_count; i++) {
                var contract = Contract.Contracts[i];
                // Contracts handed to a dealer, inactive ones and ones without a delivery location
                // are skipped.
                if (contract == null || contract.State != EQuestState.Active || contract.Dealer != null
                    || contract.DeliveryLocation == null) continue;
                var destination = contract.DeliveryLocation.CustomerStandPoint;
                if (destination == null) continue;
                // The first entry's POI, when present, supplies both the icon and the
                // deduplication source.
                var poi = contract.Entries != null && contract.Entries.Count > 0 && contract.Entries[0] != null
                    ? contract.Entries[0].PoI : null;
                var icon = foreground_image(poi);
                add(new MapMarker(
                    destination.position, "Deal", MarkerKind.Deal,
                    poi != null ? poi.Pointer : contract.Pointer, icon?.sprite, destination,
                    icon != null ? icon.color : Color.white));
            }

            list_count = Math.Min(Quest.ActiveQuests.Count, 32);
            for (var i = 0; i < list_count && count < markers.Length; i++) {
                var quest = Quest.ActiveQuests[i];
                // Contracts are excluded here because the deal pass above already handled them.
                if (quest == null || quest.TryCast<Contract>() != null
                    || quest.State != EQuestState.Active || !quest.IsTracked || quest.Entries == null) continue;
                var entry_count = Math.Min(quest.Entries.Count, 16);
                for (var j = 0; j < entry_count && count < markers.Length; j++) {
                    var entry = quest.Entries[j];
                    if (entry == null || entry.State != EQuestState.Active) continue;
                    var poi = entry.PoI;
                    // Without a POI, the entry's PoILocation transform is used as the position
                    // source.
                    var transform = poi != null ? poi.transform : entry.PoILocation;
                    if (transform == null) continue;
                    var icon = foreground_image(poi);
                    add(new MapMarker(
                        transform.position, entry.Title, MarkerKind.Objective,
                        poi != null ? poi.Pointer : entry.Pointer,
                        icon?.sprite, transform, icon != null ? icon.color : Color.white));
                }
            }

            list_count = Math.Min(Property.OwnedProperties.Count, 32);
            for (var i = 0; i < list_count; i++) {
                var property = Property.OwnedProperties[i];
                if (property == null) continue;
                var position = property.PoI != null
                    ? property.PoI.transform.position : property.transform.position;
                var icon = foreground_image(property.PoI);
                add(new MapMarker(
                    position, property.propertyName, MarkerKind.Home,
                    property.PoI != null ? property.PoI.Pointer : property.Pointer, icon?.sprite,
                    property.PoI != null ? property.PoI.transform : property.transform,
                    icon != null ? icon.color : Color.white));
            }

            // Remembers the POI of the vehicle the local player sits in. That vehicle gets no
            // marker, and its POI is skipped in the generic points pass.
            POI seated_vehicle = null;
            if (NetworkSingleton<VehicleManager>.InstanceExists) {
                var vehicles = NetworkSingleton<VehicleManager>.Instance.PlayerOwnedVehicles;
                var vehicle_count = vehicles != null ? Math.Min(vehicles.Count, 64) : 0;
                for (var i = 0; i < vehicle_count && count < markers.Length; i++) {
                    var vehicle = vehicles[i];
                    if (vehicle == null || !vehicle.IsPlayerOwned || !vehicle.gameObject.activeInHierarchy) continue;
                    var poi = vehicle.POI;
                    if (vehicle.LocalPlayerIsInVehicle) { seated_vehicle = poi; continue; }
                    var icon = foreground_image(poi);
                    add(new MapMarker(
                        vehicle.transform.position, vehicle.VehicleName, MarkerKind.Vehicle,
                        poi != null ? poi.Pointer : vehicle.Pointer,
                        icon?.sprite, vehicle.transform, icon != null ? icon.color : Color.white));
                }
            }

            var dealers = Dealer.AllPlayerDealers;
            list_count = dealers != null ? Math.Min(dealers.Count, 32) : 0;
            for (var i = 0; i < list_count && count < markers.Length; i++) {
                var dealer = dealers[i];
                if (dealer == null || !dealer.IsRecruited || !dealer.gameObject.activeInHierarchy) continue;
                var poi = dealer.DealerPoI;
                var icon = foreground_image(poi);
                // With no visible POI icon, the dealer's mugshot is used as the sprite.
                var sprite = icon != null ? icon.sprite : dealer.MugshotSprite;
                add(new MapMarker(
                    dealer.transform.position, dealer.FullName, MarkerKind.Dealer,
                    poi != null ? poi.Pointer : dealer.Pointer, sprite, dealer.transform,
                    icon != null ? icon.color : Color.white));
            }

            // The generic pass takes registered points whose UI is set up and active and that have
            // non-blank text. NPC POIs are skipped because the NPC pass below handles them, as are
            // the local player's POI and the seated vehicle's POI.
            for (var i = 0; i < points.Length && count < markers.Length; i++) {
                var point = points[i];
                if (point == null || !point.isActiveAndEnabled || point.TryCast<NPCPoI>() != null || !point.UISetup) continue;
                if (point.UI == null || !point.UI.gameObject.activeSelf) continue;
                if (local != null && local.PoI == point
                    || seated_vehicle != null && seated_vehicle == point) continue;
                var text = point.MainText;
                if (string.IsNullOrWhiteSpace(text)) continue;
                var icon = foreground_image(point);
                // Kind comes from the prefab name, or the UI object's name if there is no prefab.
                // A name starting with "QuestPoI" or "DeaddropPoI" makes an Objective marker, and
                // any other name makes a POI marker.
                var kind = MapProjection.objective_icon(point.UIPrefab != null ? point.UIPrefab.name : point.UI.name)
                    ? MarkerKind.Objective : MarkerKind.POI;
                add(new MapMarker(
                    point.transform.position, text, kind, point.Pointer,
                    icon != null ? icon.sprite : null, point.transform,
                    icon != null ? icon.color : Color.white));
            }

            // NPCs come last, so they only use capacity the other categories left.
            if (!show_npcs) return;
            for (var i = 0; i < points.Length && count < markers.Length; i++) {
                var point = points[i];
                if (point == null) continue;
                var npc_point = point.TryCast<NPCPoI>();
                if (npc_point == null || !npc_point.isActiveAndEnabled || !npc_point.UISetup) continue;
                if (npc_point.UI == null || !npc_point.UI.gameObject.activeSelf) continue;
                if (npc_point.NPC == null || !npc_point.NPC.gameObject.activeInHierarchy) continue;
                var dealer_npc = npc_point.NPC.TryCast<Dealer>();
                // Recruited dealers are skipped because the dealer pass already added them.
                if (dealer_npc != null && dealer_npc.IsRecruited) continue;
                var icon = foreground_image(npc_point);
                // Unlike the other passes, an NPC without a visible foreground icon gets no marker
                // at all.
                if (icon == null) continue;
                var text = npc_point.MainText;
                if (string.IsNullOrWhiteSpace(text)) continue;
                // Position follows the NPC's own transform rather than the POI's.
                var transform = npc_point.NPC.transform;
                add(new MapMarker(
                    transform.position, text, MarkerKind.NPC, npc_point.Pointer,
                    icon.sprite, transform, icon.color));
            }
        }

        /// <summary>
        /// Returns the topmost usable icon image under the POI's icon container, or null. Only the
        /// first 32 images are examined, scanned from the last one back. Images are rejected if
        /// they are disabled, transparent or sprite-less, or named Shade, Shadow, Background or
        /// Outline. The image must also reach point.UI through at most 32 active ancestors.
        /// </summary>
        internal static Image foreground_image(POI point)
        {
            if (point == null || point.IconContainer == null) return null;
            // Passing true includes inactive children, which is why activity is checked per image
            // and per parent below.
            Il2CppArrayBase<Image> images = point.IconContainer.GetComponentsInChildren<Image>(true);
            for (var i = Math.Min(images.Length, 32) - 1; i >= 0; i--) {
                var image = images[i];
                if (image == null || !image.enabled || !image.gameObject.activeSelf) continue;
                if (image.color.a <= 0f) continue;
                if (image.sprite == null || !MapProjection.foreground_icon(image.gameObject.name)) continue;
                // The icon must sit, active all the way up, inside the POI's own UI hierarchy.
                var cursor = image.transform;
                var owned = true;
                // Each object from the image up to, but not including, point.UI must be active. A
                // chain that never reaches point.UI within 32 steps leaves cursor elsewhere and is
                // rejected.
                for (var depth = 0; depth < 32 && cursor != null && cursor != point.UI; depth++) {
                    if (!cursor.gameObject.activeSelf) { owned = false; break; }
                    cursor = cursor.parent;
                }
                if (owned && cursor == point.UI) return image;
            }
            return null;
        }

        /// <summary>
        /// Drops the marker when the array is full, when its position has a NaN or infinite
        /// component, or when its source pointer is already listed. A label of 30 characters keeps
        /// its first 24, with any newlines turned into spaces.
        /// </summary>
        private static void add(MapMarker marker)
        {
            if (count >= markers.Length || !float.IsFinite(marker.position.sqrMagnitude)) return;
            for (var i = 0; i < count; i++) if (markers[i].source == marker.source) return;
            var label = marker.label ?? "";
            if (label.Length > 24) label = label.Substring(0, 24);
            markers[count++] = marker with {
                label = label.Replace('\n', ' ').Replace('\r', ' '),
            };
        }

        /// <summary>
        /// Registered points persist across refreshes until unregistered or reset.
        /// </summary>
        private static readonly POI[] points = new POI[256];
        /// <summary>
        /// Holds the output of refresh. Only the first count entries are meaningful.
        /// </summary>
        public static readonly MapMarker[] markers = new MapMarker[96];
    }

    /// <summary>
    /// Per-identity smoothing of marker positions between frames. The table has one more slot than
    /// the marker array.
    /// </summary>
    internal sealed class MapMotion
    {
        private readonly Sample[] samples = new Sample[MapMarkers.markers.Length + 1];
        private int count;

        /// <summary>
        /// Returns the smoothed position for identity. A first sighting returns target unchanged. A
        /// second call in the same frame returns the cached value without advancing. A gap over
        /// 0.25 seconds, a non-positive gap, or a jump over 30 units snaps to target. Otherwise the
        /// cached position moves toward target by 1 - exp(-dt/0.045): at dt = 1/60 that is about
        /// 0.31, and at dt = 0.045 about 0.63.
        /// </summary>
        public System.Numerics.Vector2 sample(long identity, System.Numerics.Vector2 target, int frame, float seconds)
        {
            if (!float.IsFinite(target.LengthSquared()) || !float.IsFinite(seconds))
                throw new ArgumentOutOfRangeException(nameof(target));
            var found = -1;
            for (var i = 0; i < count; i++) if (samples[i].identity == identity) { found = i; break; }
            if (found < 0) {
                if (count < samples.Length) {
                    found = count++;
                } else {
                    // The table is full: reuse the entry that was seen least recently.
                    found = 0;
                    for (var i = 1; i < count; i++)
                        if (samples[i].frame < samples[found].frame) found = i;
                }
                samples[found].identity = identity;
                samples[found].position = target;
                samples[found].frame = frame;
                samples[found].seconds = seconds;
                return target;
            }
            if (samples[found].frame == frame) return samples[found].position;
            var dt = seconds - samples[found].seconds;
            if (dt <= 0 || dt > 0.25f
                || System.Numerics.Vector2.DistanceSquared(samples[found].position, target) > 30f * 30f) {
                samples[found].position = target;
            } else {
                // Exponential approach: fps-independent and no lookahead, so the dot
                // can never land ahead of the player when speed changes.
                samples[found].position = System.Numerics.Vector2.Lerp(
                    samples[found].position, target, 1f - MathF.Exp(-dt / 0.045f));
            }
            samples[found].frame = frame;
            samples[found].seconds = seconds;
            return samples[found].position;
        }

        /// <summary>
        /// Only forgets the entries; stale slots are overwritten as identities are seen again.
        /// </summary>
        public void reset() => count = 0;

        private struct Sample
        {
            public long identity;
            public System.Numerics.Vector2 position;
            public int frame;
            public float seconds;
        }
    }

    /// <summary>
    /// Draws through Unity uGUI. The canvas is purely visual and accepts no input.
    /// </summary>
    internal sealed class MapOverlay
    {
        /// <summary>
        /// Pool of reusable images. More than 256 texture calls between begin and end throws.
        /// </summary>
        private readonly RawImage[] images = new RawImage[256];
        /// <summary>
        /// Label pool. More than 16 label calls per frame throws.
        /// </summary>
        private readonly Text[] labels = new Text[16];
        private Canvas canvas;
        private Font font;
        private int image_count;
        private int label_count;
        /// <summary>
        /// Shared by images and labels, so the call order within a frame decides which item draws
        /// on top.
        /// </summary>
        private int draw_order;

        /// <summary>
        /// Creates the overlay canvas on first use and applies the scale factor. The font is looked
        /// up once: it is the first non-null font among the first 128 loaded ones. Per-frame
        /// counters are then reset. This must run before texture or label, because new pool items
        /// are parented to the canvas.
        /// </summary>
        public void begin(float scale)
        {
            if (canvas == null) {
                var root = new GameObject("ClearMinimap",
                    Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>());
                canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 100;
                canvas.pixelPerfect = false;
            }
            canvas.enabled = true;
            canvas.scaleFactor = scale;
            if (font == null) {
                var fonts = Resources.FindObjectsOfTypeAll<Font>();
                var font_count = Math.Min(fonts.Length, 128);
                for (var i = 0; i < font_count; i++)
                    if (fonts[i] != null) { font = fonts[i]; break; }
            }
            image_count = label_count = 0;
            draw_order = 0;
        }

        public void texture(Rect rect, Texture texture, Rect uv, Color color, float angle = 0)
        {
            // A null texture draws nothing and uses no pool slot.
            if (texture == null) return;
            if (image_count >= images.Length)
                throw new InvalidOperationException("Minimap image pool exhausted.");
            var item = images[image_count];
            // Slots are filled lazily and kept, so later frames reuse the same objects.
            if (item == null) {
                var root = new GameObject("Symbol",
                    Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>());
                root.transform.SetParent(canvas.transform, false);
                item = root.AddComponent<RawImage>();
                item.raycastTarget = false;
                images[image_count] = item;
            }
            image_count++;
            item.enabled = true;
            item.texture = texture;
            item.uvRect = uv;
            item.color = color;
            place(item.rectTransform, rect, angle);
        }

        public void label(Rect rect, string value, Color color, bool centered = false, int font_size = 12)
        {
            // Labels are skipped while no font was found.
            if (font == null) return;
            if (label_count >= labels.Length)
                throw new InvalidOperationException("Minimap label pool exhausted.");
            var item = labels[label_count];
            if (item == null) {
                var root = new GameObject("Label",
                    Il2CppInterop.Runtime.Il2CppType.Of<RectTransform>());
                root.transform.SetParent(canvas.transform, false);
                item = root.AddComponent<Text>();
                item.raycastTarget = false;
                item.supportRichText = false;
                item.horizontalOverflow = HorizontalWrapMode.Overflow;
                item.verticalOverflow = VerticalWrapMode.Overflow;
                labels[label_count] = item;
            }
            label_count++;
            item.enabled = true;
            item.font = font;
            item.fontSize = font_size;
            item.text = value;
            item.color = color;
            item.alignment = centered ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
            place(item.rectTransform, rect, 0);
        }

        public void box(Rect rect, Color color)
        {
            // A white texture tinted with color gives a solid rectangle.
            texture(rect, Texture2D.whiteTexture, new Rect(0, 0, 1, 1), color);
        }

        /// <summary>
        /// Disables every pooled item beyond this frame's counts, so items left over from a busier
        /// frame stop drawing.
        /// </summary>
        public void end()
        {
            for (var i = image_count; i < images.Length; i++) if (images[i] != null) images[i].enabled = false;
            for (var i = label_count; i < labels.Length; i++) if (labels[i] != null) labels[i].enabled = false;
        }

        public void hide()
        {
            // The canvas and pools stay intact for the next begin.
            if (canvas != null) canvas.enabled = false;
        }

        /// <summary>
        /// Destroying the canvas removes its pooled children too, so both pools are cleared and the
        /// next begin rebuilds everything.
        /// </summary>
        public void reset()
        {
            if (canvas != null) Object.Destroy(canvas.gameObject);
            canvas = null;
            font = null;
            Array.Clear(images, 0, images.Length);
            Array.Clear(labels, 0, labels.Length);
        }

        /// <summary>
        /// Rect uses a top-left origin with Y growing downward. For example, rect (10, 20, 40, 30)
        /// has center (30, 35) and becomes anchoredPosition (30, -35). The angle is negated, so
        /// positive values rotate clockwise on screen.
        /// </summary>
        private void place(RectTransform transform, Rect rect, float angle)
        {
            transform.anchorMin = new Vector2(0, 1);
            transform.anchorMax = new Vector2(0, 1);
            transform.pivot = new Vector2(0.5f, 0.5f);
            transform.anchoredPosition = new Vector2(rect.center.x, -rect.center.y);
            transform.sizeDelta = new Vector2(rect.width, rect.height);
            transform.localRotation = Quaternion.Euler(0, 0, -angle);
            // A recycled UI item keeps its old sibling order; restore the draw order,
            // touching the hierarchy only when the index actually differs.
            if (transform.GetSiblingIndex() != draw_order) transform.SetSiblingIndex(draw_order);
            draw_order++;
        }
    }
}
