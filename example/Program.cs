// The start: plays the host's part for the plug-in (the game, BepInEx and Jotunn) and reads console lines from standard input.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

public static partial class Program
{
    // One fixed step of the game: a FixedUpdate, an Update, a LateUpdate and the camera's pre-cull.
    private const float StepSeconds = 0.02f;

    private static BaseUnityPlugin s_plugin;
    private static Player s_player;
    private static Transform s_camera;

    public static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--world");
        StartGame(at >= 0 && at + 1 < args.Length ? args[at + 1] : null);
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (System.Console.IsInputRedirected) System.Console.WriteLine("> " + line);
            if (line.Trim() == "quit") break;
            try
            {
                Run(line);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("error: " + e.Message);
                System.Console.Error.WriteLine(e);
            }
            System.Console.Out.Flush();
        }
        return 0;
    }

    // The game's scene (flat ground at y = 0, one player at the origin), the plug-in as BepInEx loads it, the vanilla
    // content, Jotunn's events, and the saved world.
    private static void StartGame(string world)
    {
        ZNet.m_worldFile = world == null ? "" : Path.GetFullPath(world);
        new GameObject("_NetworkManager", typeof(ZNet));
        new GameObject("_NetScene", typeof(ZNetScene));
        new GameObject("_ObjectDB", typeof(ObjectDB));
        new GameObject("_ZoneSystem", typeof(ZoneSystem), typeof(EnvMan), typeof(ClutterSystem));
        new GameObject("_Hud", typeof(MessageHud));

        GameObject ground = new GameObject("Terrain", typeof(Heightmap)) { layer = LayerMask.NameToLayer("terrain") };
        BoxCollider floor = ground.AddComponent<BoxCollider>();
        floor.size = new Vector3(4000f, 1f, 4000f);
        floor.center = new Vector3(0f, -0.5f, 0f);

        GameObject camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        s_camera = camera.transform;

        GameObject body = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f;
        capsule.height = 1.8f;
        capsule.center = new Vector3(0f, 0.9f, 0f);
        body.AddComponent<ZNetView>();
        GameObject eye = new GameObject("EyePos");
        eye.transform.SetParent(body.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        s_player = body.AddComponent<Player>();
        s_player.m_eye = eye.transform;

        Type pluginType = Assembly.Load("ConveyorBelts").GetTypes()
            .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract);
        s_plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);

        Vanilla.Create();
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        PieceManager.InvokeOnPiecesRegistered();

        if (ZNet.m_worldFile != "" && ZNet.instance.LoadWorld()) System.Console.WriteLine("loaded " + ZNet.m_worldFile);
        FollowPlayer();
        s_camera.rotation = Quaternion.Euler(30f, s_player.transform.rotation.eulerAngles.y, 0f);
    }

    // Runs the game for a time, in fixed steps; the camera stays at the player's eye.
    private static void Wait(float seconds)
    {
        int steps = Math.Max(1, (int)Math.Round(seconds / StepSeconds));
        for (int i = 0; i < steps; i++)
        {
            FollowPlayer();
            Engine.Step(StepSeconds);
        }
    }

    private static void FollowPlayer() => s_camera.position = s_player.m_eye.position;

    // Turns the player and the camera so that the camera's ray passes through the point, as the mouse would.
    private static void Aim(Vector3 point)
    {
        FollowPlayer();
        Vector3 d = point - s_camera.position;
        float flat = Mathf.Sqrt(d.x * d.x + d.z * d.z);
        float yaw = flat > 1e-4f ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : s_player.transform.rotation.eulerAngles.y;
        float pitch = -Mathf.Atan2(d.y, flat) * Mathf.Rad2Deg;
        s_player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        s_camera.rotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    // Places a piece through the game's own ghost: chosen on the hammer, aimed at, and placed where the ghost stands.
    private static void Build(string name, Vector3 point, float yaw)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
        if (!piece)
        {
            System.Console.WriteLine("no piece named " + name);
            return;
        }
        s_player.SetBuildPiece(piece, Mathf.RoundToInt(yaw / 22.5f));
        Aim(point);
        GameObject placed = s_player.PlacePiece();
        Player.PlacementStatus status = s_player.GetPlacementStatus();
        s_player.SetBuildPiece(null, 0);
        Engine.Flush();
        if (!placed)
        {
            System.Console.WriteLine("cannot place " + name + ": " + status);
            return;
        }
        System.Console.WriteLine("placed " + name + " #" + Id(placed) + " at " + Text(placed.transform.position) + " yaw " + Yaw(placed.transform));
    }
}
