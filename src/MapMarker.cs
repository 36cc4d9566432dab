/*
 * Immutable record of one marker's position, label, kind, source, sprite, target and tint.
 */
using System;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace ClearMinimap;

internal readonly record struct MapMarker(Vector3 position, string label, MarkerKind kind, IntPtr source,
    Sprite sprite, Transform target, Color tint);
