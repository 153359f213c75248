using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ConveyorBelts;

/// Where, and which way round, each station comes to rest against the belt.
///
/// Measured once from the station's own meshes and its fire's, then kept.
internal static class StationPlace
{
  /// A station's turn, and the fire measured with it, if any.
  private sealed class Kind
  {
    public readonly float Turn;
    public readonly string Fire;
    public Kind(float turn, string fire = null) { Turn = turn; Fire = fire; }
  }

  /// Where a station rests in belt space, its turn, and its box there.
  internal readonly struct Spot
  {
    public readonly Vector3 Position;
    public readonly float Turn;
    public readonly Bounds Box;
    public Spot(Vector3 position, float turn, Bounds box)
    { Position = position; Turn = turn; Box = box; }
    public Quaternion Rotation => Quaternion.Euler(0, Turn, 0);

    /// How far across from this spot a point lies, or infinity when beyond reach.
    public float Miss(Vector3 local)
    {
      // Above or below the spot by more than ReachUp counts as out of reach.
      if (Mathf.Abs(local.y - Position.y) > ReachUp) return float.PositiveInfinity;
      float across = new Vector2(local.x - Position.x, local.z - Position.z).magnitude;
      return across <= Reach ? across : float.PositiveInfinity;
    }
  }

  /// How far across, and how far up or down, a point may lie from a spot.
  public const float Reach = 0.9f, ReachUp = 0.6f;

  /// Each station's turn, and the fire prefab measured with it.
  private static readonly Dictionary<string, Kind> Kinds = new()
  {
    ["piece_cookingstation"] = new Kind(0, "fire_pit"),
    ["piece_cookingstation_iron"] = new Kind(-90, "hearth"),
    ["piece_oven"] = new Kind(90),
    ["fermenter"] = new Kind(180),
    ["piece_cauldron"] = new Kind(0, "fire_pit"),
    ["piece_MeadCauldron"] = new Kind(0, "fire_pit"),
    ["piece_preptable"] = new Kind(0)
  };
  /// <summary>
  /// Turn for any station not listed above.
  /// </summary>
  private static readonly Kind Other = new(-90);

  /// The fire a station is measured with, if any.
  public static string FireOf(string station) =>
    Kinds.TryGetValue(station, out var kind) ? kind.Fire : null;

  /// The stations measured with a fire.
  public static IEnumerable<string> StationsOfFire(string fire) =>
    Kinds.Where(k => k.Value.Fire == fire).Select(k => k.Key);

  /// <summary>
  /// Keyed by galley as well, since each galley sets its own belt edge and station line.
  /// </summary>
  private static readonly Dictionary<(string, Galley), Spot> Cache = new();

  /// Measures the station with its fire and rests it against the belt, once
  /// per station and galley.
  public static bool TryGet(string station, Galley galley, out Spot spot)
  {
    if (Cache.TryGetValue((station, galley), out spot)) return true;
    var own = PrefabManager.Instance.GetPrefab(station);
    if (!own) return false;
    var kind = Kinds.TryGetValue(station, out var named) ? named : Other;
    var fire = kind.Fire != null
      ? PrefabManager.Instance.GetPrefab(kind.Fire) : null;

    // The meshes near the station and its fire, each in its prefab's own space.
    bool measured = false;
    var box = default(Bounds);
    // The fire is measured in its own prefab space, which assumes station and fire share an origin
    // when built together.
    foreach (var part in new[] { own, fire })
    {
      if (!part) continue;
      var toLocal = part.transform.worldToLocalMatrix;
      foreach (var (renderer, mesh) in Kitbash.Near(part))
        Kitbash.Grow(ref box, ref measured, mesh.bounds,
          toLocal * renderer.transform.localToWorldMatrix);
    }
    // With no mesh to measure, nothing is cached, so the next call tries again.
    if (!measured) return false;

    spot = Fit(box, kind.Turn, galley);
    Cache[(station, galley)] = spot;
    Jotunn.Logger.LogDebug(
      $"Kitchen link (belt edge {galley.BeltEdge:0.0}): {station}" +
      (fire ? $" on {kind.Fire}" : "") + $" measures {box.size:F2}, " +
      $"stands at {spot.Position:F2} turned {spot.Turn:0}, " +
      $"box {spot.Box.min:F2} to {spot.Box.max:F2}");
    return true;
  }

  /// Rotates the measured box about the vertical and rests it against the
  /// belt: its far end at the galley's station line, its near side at the
  /// belt's edge. Belt local: x along it, y its height.
  public static Spot Fit(Bounds own, float turn, Galley galley)
  {
    // Rotates about y; for example, turn 90 sends a corner (1, 0, 0) to (0, 0, -1).
    float angle = turn * Mathf.Deg2Rad, cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
    var swept = default(Bounds);
    // Bit 0 picks the x side, bit 1 the y side and bit 2 the z side, covering all eight corners of
    // the box.
    for (int i = 0; i < 8; i++)
    {
      var corner = own.center + Vector3.Scale(own.extents,
        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
          (i & 4) == 0 ? -1 : 1));
      var turned = new Vector3(cos * corner.x + sin * corner.z,
        corner.y, -sin * corner.x + cos * corner.z);
      if (i == 0) swept = new Bounds(turned, Vector3.zero);
      else swept.Encapsulate(turned);
    }
    // Far x edge meets StationBack; near z side sits 1.15 out from the belt line. Height is left
    // unchanged.
    var move = new Vector3(galley.StationBack - swept.max.x, 0f,
      Galley.StationNear - swept.min.z);
    swept.center += move;
    return new Spot(move, turn, swept);
  }
}
