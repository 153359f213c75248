// Stand-in for the game's world: zones, weather and wind, the ground, grass, the camera and burning areas.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;

    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);

    public override int GetHashCode() => x * 73856093 ^ y * 19349663;

    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);

    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);

    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial class ZoneSystem : MonoBehaviour
{
    private const float c_zoneSize = 64f;
    // How many zones around the player's own are loaded and active.
    private const int c_activeArea = 2;

    private static ZoneSystem s_instance;

    public static ZoneSystem instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i(Mathf.FloorToInt((point.x + c_zoneSize / 2f) / c_zoneSize), Mathf.FloorToInt((point.z + c_zoneSize / 2f) / c_zoneSize));
    }

    /// <summary>
    /// Here a zone counts as loaded just when it lies within two zones of the player; the game
    /// instead tracks which zones have actually been loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector2i zoneID) => InActiveArea(zoneID);

    // The zones around the player (or around the world's middle without one) are the active ones.
    internal static bool InActiveArea(Vector2i zone)
    {
        Vector2i middle = GetZone(Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero);
        return Math.Abs(zone.x - middle.x) <= c_activeArea && Math.Abs(zone.y - middle.y) <= c_activeArea;
    }
}

public partial class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;

    public Light m_dirLight;
    // The wind: where it blows from, as an angle in degrees, and how hard, 0 to 1; it turns and changes slowly over time.
    private float m_windAngle = 30f;
    private float m_windStrength = 0.5f;

    public static EnvMan instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private float WindTime => ZNet.instance ? (float)ZNet.instance.GetTimeSeconds() : Time.time;

    public Vector3 GetWindDir()
    {
        float angle = (m_windAngle + 20f * Mathf.Sin(WindTime / 300f)) * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
    }

    public float GetWindIntensity()
    {
        return Mathf.Clamp01(m_windStrength + 0.25f * Mathf.Sin(WindTime / 170f));
    }
}

public partial class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    // The ground here is flat at this height.
    public float m_height = 0f;

    private void Awake()
    {
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    /// <summary>
    /// Gives the first heightmap registered, whatever the point, unlike the game, which finds the
    /// heightmap whose area holds the point.
    /// </summary>
    internal static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Count > 0 ? s_heightmaps[0] : null;

    /// <summary>
    /// Ignores the point: the ground is flat at m_height everywhere, so no terrain slope or height
    /// change ever shows.
    /// </summary>
    internal float GetHeight(Vector3 point) => m_height;
}

public partial class ClutterSystem : MonoBehaviour
{
    private const float c_grassSpacing = 1f;

    private static ClutterSystem s_instance;

    // The grass spots near the player, a cell each, and whether grass grows on that cell.
    private float m_distance = 10f;
    private readonly Dictionary<Vector2i, bool> m_grass = new Dictionary<Vector2i, bool>();
    private Vector2i m_builtAround = new Vector2i(int.MinValue, int.MinValue);
    private Mesh m_grassMesh;
    private Material m_grassMaterial;

    public static ClutterSystem instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void Update()
    {
        if (!Player.m_localPlayer) return;
        Vector2i around = Cell(Player.m_localPlayer.transform.position);
        if (around == m_builtAround) return;
        m_builtAround = around;
        m_grass.Clear();
        Place(Player.m_localPlayer.transform.position, m_distance);
    }

    // Draws the grass where it grows, a patch a cell, on the ground.
    private void LateUpdate()
    {
        if (!m_grassMesh)
        {
            m_grassMesh = new Mesh { name = "grass" };
            m_grassMaterial = new Material(new Shader("Custom/Grass"));
        }
        foreach (KeyValuePair<Vector2i, bool> cell in m_grass)
        {
            if (!cell.Value) continue;
            Vector3 p = new Vector3(cell.Key.x * c_grassSpacing, 0f, cell.Key.y * c_grassSpacing);
            Heightmap hmap = Heightmap.FindHeightmap(p);
            if (hmap) p.y = hmap.GetHeight(p);
            Graphics.RenderMesh(new RenderParams(m_grassMaterial), m_grassMesh, 0, Matrix4x4.TRS(p, Quaternion.identity, Vector3.one));
        }
    }

    private static Vector2i Cell(Vector3 p) => new Vector2i(Mathf.RoundToInt(p.x / c_grassSpacing), Mathf.RoundToInt(p.z / c_grassSpacing));

    private void Place(Vector3 center, float radius)
    {
        int cells = Mathf.CeilToInt(radius / c_grassSpacing);
        Vector2i mid = Cell(center);
        for (int y = mid.y - cells; y <= mid.y + cells; y++)
        {
            for (int x = mid.x - cells; x <= mid.x + cells; x++)
            {
                Vector3 p = new Vector3(x * c_grassSpacing, center.y, y * c_grassSpacing);
                if ((p.x - center.x) * (p.x - center.x) + (p.z - center.z) * (p.z - center.z) > radius * radius) continue;
                m_grass[new Vector2i(x, y)] = GetGroundInfo(p, out _, out _, out _);
            }
        }
    }

    public void ResetGrass(Vector3 center, float radius)
    {
        Place(center, radius);
    }

    // Whether grass grows at a point, as last placed.
    internal bool HasGrass(Vector3 point) => m_grass.TryGetValue(Cell(point), out bool grows) && grows;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap)
    {
        hmap = Heightmap.FindHeightmap(p);
        if (!hmap)
        {
            point = p;
            normal = Vector3.up;
            return false;
        }
        point = new Vector3(p.x, hmap.GetHeight(p), p.z);
        normal = Vector3.up;
        return true;
    }
}

public partial class GameCamera : MonoBehaviour
{
    private static GameCamera s_instance;

    public static GameCamera instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Burning = 1
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
    }

    private void OnEnable()
    {
        s_allAreas.Add(this);
    }

    private void OnDisable()
    {
        s_allAreas.Remove(this);
    }

    public static bool IsPointPlus025InsideBurningArea(Vector3 p) => IsPointInsideArea(p + Vector3.up * 0.25f, Type.Burning) != null;

    internal static EffectArea IsPointInsideArea(Vector3 p, Type type)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (!area || (area.m_type & type) == 0 || !area.m_collider || !area.m_collider.enabled) continue;
            Bounds box = area.m_collider.bounds;
            Vector3 min = box.min;
            Vector3 max = box.max;
            // Tests the point against each collider's axis-aligned bounds, so a box corner outside
            // a sphere or capsule still counts, unlike the game, which asks physics for the
            // colliders overlapping the point.
            if (p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z) return area;
        }
        return null;
    }
}

public partial class LightLod : MonoBehaviour
{
}

public partial class LightFlicker : MonoBehaviour
{
}
