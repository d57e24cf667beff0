// Stand-in for the game's start-up and main loop: the prefab databases, the world and its network, the local player, and 20 ms frames.
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public static class Game
{
    public const float FrameTime = 0.02f;
    public static bool Quit;

    private static readonly Dictionary<string, GameObject> s_placed = new Dictionary<string, GameObject>();

    // The main menu: the game's prefabs and items exist from here on.
    public static void LoadVanilla()
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<InventoryGui>();
    }

    public static void StartWorld(ZNet.Mode mode, int port)
    {
        ZNet.s_mode = mode;
        ZNet.s_port = port;
        var world = new GameObject("_World");
        world.AddComponent<ZNet>();
        world.AddComponent<ZoneSystem>();
        Frame();
    }

    public static Player SpawnLocalPlayer()
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"));
        go.name = "Player";
        Player.m_localPlayer = go.GetComponent<Player>();
        Player.m_localPlayer.OnSpawned();
        return Player.m_localPlayer;
    }

    // A world with sockets runs in real time, so the other side keeps up.
    public static void Frame()
    {
        EngineLoop.Frame(FrameTime);
        if (ZNet.instance != null && ZNet.instance.IsNetworked()) Thread.Sleep((int)(FrameTime * 1000));
    }

    public static void Wait(float seconds)
    {
        for (float t = 0f; t < seconds - 0.001f; t += FrameTime) Frame();
    }

    // One of each station, altar or incinerator is built next to the player when first needed.
    public static T Place<T>(string prefab) where T : Component
    {
        if (!s_placed.TryGetValue(prefab, out GameObject go) || go == null)
        {
            go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab));
            go.name = prefab;
            go.transform.position = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position + Vector3.right * 2f : Vector3.zero;
            s_placed[prefab] = go;
        }
        return go.GetComponent<T>();
    }
}
