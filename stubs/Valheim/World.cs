// Stand-in for Valheim's world and network: ObjectDB and ZNetScene, ZNet over TCP on 127.0.0.1, routed RPCs and their packages, the server's global keys, and localization.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
        m_items.AddRange(VanillaData.Prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
        m_recipes.AddRange(VanillaData.Recipes);
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(VanillaData.Prefabs);
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(string value) => m_writer.Write(value ?? "");

    public void Write(int value) => m_writer.Write(value);

    public void Write(long value) => m_writer.Write(value);

    public void Write(byte[] value)
    {
        m_writer.Write(value.Length);
        m_writer.Write(value);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public string ReadString() => m_reader.ReadString();

    public int ReadInt() => m_reader.ReadInt32();

    public long ReadLong() => m_reader.ReadInt64();

    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => m_stream.ToArray();
}

public class ZNetPeer
{
    public long m_uid;
    internal TcpClient m_socket;
    internal NetworkStream m_stream;

    internal void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        lock (this)
        {
            m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            m_stream.Write(data, 0, data.Length);
            m_stream.Flush();
        }
    }

    internal ZPackage Receive()
    {
        byte[] head = ReadExactly(4);
        return head == null ? null : new ZPackage(ReadExactly(BitConverter.ToInt32(head, 0)) ?? new byte[0]);
    }

    private byte[] ReadExactly(int count)
    {
        var buffer = new byte[count];
        for (int read = 0; read < count;)
        {
            int n = m_stream.Read(buffer, read, count - read);
            if (n <= 0) return null;
            read += n;
        }
        return buffer;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, pkg) => f(sender, (T)Read(pkg, typeof(T)));

    // Without a target the call goes to the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.instance.GetServerPeerID(), methodName, parameters);

    /// <summary>
    /// Only a ZPackage or a List&lt;string&gt; can be sent in this stub; any other argument, such
    /// as an int or a string, throws an ArgumentException, whereas Valheim's ZRoutedRpc also
    /// serializes ints, floats, strings, vectors and more.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object p in parameters) Write(pkg, p);
        ZNet.instance.Route(ZNet.GetUID(), targetPeerID, methodName, pkg.GetArray());
    }

    // A call that this side never registered is dropped. Each handler reads its own fresh package.
    internal void Deliver(long sender, string method, byte[] payload)
    {
        if (!m_functions.TryGetValue(method, out Action<long, ZPackage> f)) return;
        try
        {
            f(sender, new ZPackage(payload));
        }
        catch (Exception e)
        {
            Terminal.Show("RPC " + method + " failed: " + e.Message);
        }
    }

    private static void Write(ZPackage pkg, object value)
    {
        switch (value)
        {
            case ZPackage p: pkg.Write(p); break;
            case List<string> list:
                pkg.Write(list.Count);
                foreach (string s in list) pkg.Write(s);
                break;
            default: throw new ArgumentException("Can't send a " + value?.GetType().Name);
        }
    }

    /// <summary>
    /// The type is checked only for ZPackage, and every other T is read as a List&lt;string&gt;,
    /// unlike Valheim, which reads each argument by the handler's declared parameter type.
    /// </summary>
    private static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        int count = pkg.ReadInt();
        var list = new List<string>();
        for (int i = 0; i < count; i++) list.Add(pkg.ReadString());
        return list;
    }
}

public class ZNet : MonoBehaviour
{
    public enum Mode { Host, Dedicated, Client }

    public static ZNet instance;
    // Set by the start before the world begins.
    public static Mode s_mode = Mode.Host;
    public static int s_port;

    private const int Hello = 1;
    private const int Rpc = 2;
    private bool m_isServer;
    private long m_uid;
    private long m_serverUid;
    private TcpListener m_listener;
    private ZNetPeer m_serverPeer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // Work from the sockets and local calls, run on the game loop.
    private readonly ConcurrentQueue<Action> m_incoming = new ConcurrentQueue<Action>();

    private void Awake()
    {
        instance = this;
        m_isServer = s_mode != Mode.Client;
        m_uid = new System.Random().Next(1, int.MaxValue) * 1000L + 1;
        new ZRoutedRpc(m_isServer);
        if (m_isServer && s_port > 0) Listen();
        if (!m_isServer) Connect();
    }

    public bool IsServer() => m_isServer;

    public static long GetUID() => instance.m_uid;

    public long GetServerPeerID() => m_isServer ? m_uid : m_serverUid;

    // A world with sockets runs in real time, so that the other side keeps up.
    public bool IsNetworked() => m_listener != null || m_serverPeer != null;

    private void Update()
    {
        while (m_incoming.TryDequeue(out Action work)) work();
    }

    // The server hands each new player the world's keys.
    public void OnNewConnection(ZNetPeer peer)
    {
        Terminal.Show("Player " + peer.m_uid + " joined.");
        if (ZoneSystem.instance != null) ZoneSystem.instance.SendGlobalKeys(peer.m_uid);
    }

    internal void Route(long sender, long target, string method, byte[] payload)
    {
        if (target == m_uid || (target == ZRoutedRpc.Everybody && sender != m_uid))
            m_incoming.Enqueue(() => ZRoutedRpc.instance.Deliver(sender, method, payload));
        if (target == m_uid) return;
        var pkg = new ZPackage();
        pkg.Write(Rpc);
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(method);
        pkg.Write(payload);
        if (!m_isServer)
        {
            if (sender == m_uid) Send(m_serverPeer, pkg);
            return;
        }
        foreach (ZNetPeer peer in m_peers.ToList())
            if (peer.m_uid != sender && (target == ZRoutedRpc.Everybody || target == peer.m_uid)) Send(peer, pkg);
    }

    private void Send(ZNetPeer peer, ZPackage pkg)
    {
        try
        {
            peer?.Send(pkg);
        }
        catch (Exception e)
        {
            Terminal.Show("Connection lost: " + e.Message);
        }
    }

    private void Listen()
    {
        m_listener = new TcpListener(IPAddress.Loopback, s_port);
        m_listener.Start();
        Terminal.Show("Server listening on 127.0.0.1:" + s_port);
        new Thread(() =>
        {
            while (true)
            {
                TcpClient socket;
                try
                {
                    socket = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                var peer = new ZNetPeer { m_socket = socket, m_stream = socket.GetStream() };
                ZPackage hello = peer.Receive();
                if (hello == null || hello.ReadInt() != Hello) continue;
                peer.m_uid = hello.ReadLong();
                var reply = new ZPackage();
                reply.Write(Hello);
                reply.Write(m_uid);
                peer.Send(reply);
                m_incoming.Enqueue(() =>
                {
                    m_peers.Add(peer);
                    OnNewConnection(peer);
                });
                StartReading(peer);
            }
        }) { IsBackground = true }.Start();
    }

    // A client keeps trying for a while, so it can start together with its server.
    private void Connect()
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                var socket = new TcpClient();
                socket.Connect(IPAddress.Loopback, s_port);
                m_serverPeer = new ZNetPeer { m_socket = socket, m_stream = socket.GetStream() };
                break;
            }
            catch (SocketException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
        var hello = new ZPackage();
        hello.Write(Hello);
        hello.Write(m_uid);
        m_serverPeer.Send(hello);
        ZPackage reply = m_serverPeer.Receive();
        reply.ReadInt();
        m_serverUid = m_serverPeer.m_uid = reply.ReadLong();
        Terminal.Show("Connected to 127.0.0.1:" + s_port);
        StartReading(m_serverPeer);
    }

    private void StartReading(ZNetPeer peer)
    {
        new Thread(() =>
        {
            while (true)
            {
                ZPackage pkg;
                try
                {
                    pkg = peer.Receive();
                }
                catch (Exception)
                {
                    pkg = null;
                }
                if (pkg == null)
                {
                    m_incoming.Enqueue(() =>
                    {
                        m_peers.Remove(peer);
                        Terminal.Show(peer == m_serverPeer ? "Disconnected from the server." : "Player " + peer.m_uid + " left.");
                    });
                    return;
                }
                if (pkg.ReadInt() != Rpc) continue;
                long sender = pkg.ReadLong();
                long target = pkg.ReadLong();
                string method = pkg.ReadString();
                byte[] payload = pkg.ReadByteArray();
                m_incoming.Enqueue(() => Route(sender, target, method, payload));
            }
        }) { IsBackground = true }.Start();
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        m_serverPeer?.m_socket.Close();
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    // Each key is "name value"; the server keeps them and sends them to every client.
    private List<string> m_globalKeys = new List<string>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance.Register<List<string>>("GlobalKeys", RPC_GlobalKeys);
    }

    public bool GetGlobalKey(string name, out string value)
    {
        string key = m_globalKeys.FirstOrDefault(k => KeyName(k) == name.ToLowerInvariant());
        value = key != null && key.Length > name.Length ? key.Substring(name.Length + 1) : "";
        return key != null;
    }

    /// <summary>
    /// On a client this changes only the local list, because Changed broadcasts from the server
    /// alone; in Valheim a client's SetGlobalKey is sent to the server as a routed RPC.
    /// </summary>
    public void SetGlobalKey(string keyAndValue)
    {
        string name = KeyName(keyAndValue);
        m_globalKeys.RemoveAll(k => KeyName(k) == name);
        int space = keyAndValue.IndexOf(' ');
        m_globalKeys.Add(space < 0 ? name : name + keyAndValue.Substring(space));
        Changed();
    }

    public void RemoveGlobalKey(string name)
    {
        if (m_globalKeys.RemoveAll(k => KeyName(k) == name.ToLowerInvariant()) > 0) Changed();
    }

    public void SendGlobalKeys(long peer) => ZRoutedRpc.instance.InvokeRoutedRPC(peer, "GlobalKeys", new List<string>(m_globalKeys));

    private void Changed()
    {
        if (ZNet.instance != null && ZNet.instance.IsServer()) SendGlobalKeys(ZRoutedRpc.Everybody);
    }

    private static string KeyName(string key)
    {
        int space = key.IndexOf(' ');
        return (space < 0 ? key : key.Substring(0, space)).ToLowerInvariant();
    }

    private void RPC_GlobalKeys(long sender, List<string> keys)
    {
        m_globalKeys = keys;
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_words[key] = value;

    /// <summary>
    /// A $word with no entry is left unchanged in this stub, whereas Valheim's Localization shows
    /// an unknown word in square brackets.
    /// </summary>
    public string Localize(string text) =>
        text == null ? "" : Regex.Replace(text, @"\$[A-Za-z0-9_]+", m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}
