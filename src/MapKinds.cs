namespace ClearMinimap;

/// <summary>
/// What a marker stands for; MarkerVisibility has one show flag for each.
/// </summary>
internal enum MarkerKind { Teammate, Deal, Objective, Home, Vehicle, Dealer, POI, NPC }

internal enum MapCorner { TopLeft, TopRight, BottomLeft, BottomRight }

/// <summary>
/// The show_* preferences, in the order Main.marker_visibility passes them.
/// </summary>
internal readonly record struct MarkerVisibility(bool places, bool properties, bool deals, bool teammates,
    bool objectives, bool npcs, bool dealers, bool vehicles)
{
    public bool shows(MarkerKind kind) => kind switch {
        MarkerKind.Teammate => teammates,
        MarkerKind.Deal => deals,
        MarkerKind.Objective => objectives,
        MarkerKind.Home => properties,
        MarkerKind.Vehicle => vehicles,
        MarkerKind.Dealer => dealers,
        MarkerKind.NPC => npcs,
        _ => places,
    };
}
