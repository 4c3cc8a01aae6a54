// Stand-in for the game's own types: its connections over TCP on loopback, its object database, prefabs, build menu and translations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream stream = new();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new(stream);
        reader = new(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        stream.Write(data);
        stream.Position = 0;
    }

    public void Write(string data) => writer.Write(data);
    public void Write(int data) => writer.Write(data);
    public string ReadString() => reader.ReadString();
    public int ReadInt() => reader.ReadInt32();
    public byte[] GetArray() => stream.ToArray();
}

// Each call goes to the other end as one frame: the method's name, then the package's length and bytes.
public class ZRpc
{
    readonly Stream stream;
    readonly Dictionary<string, Action<ZRpc, ZPackage>> functions = new();

    public ZRpc(Stream stream) => this.stream = stream;

    public void Register<T>(string name, Action<ZRpc, T> function) where T : ZPackage =>
        functions[name] = (rpc, package) => function(rpc, (T)package);

    public void Invoke(string method, params object[] parameters)
    {
        byte[] data = ((ZPackage)parameters[0]).GetArray();
        lock (stream)
        {
            BinaryWriter writer = new(stream);
            writer.Write(method);
            writer.Write(data.Length);
            writer.Write(data);
        }
    }

    // Runs each call that arrives until the connection closes; a call with no handler is passed over.
    internal void Receive()
    {
        BinaryReader reader = new(stream);
        while (true)
        {
            string method = reader.ReadString();
            ZPackage package = new(reader.ReadBytes(reader.ReadInt32()));
            if (functions.TryGetValue(method, out Action<ZRpc, ZPackage>? function)) function(this, package);
        }
    }
}

public class ZNetPeer
{
    public readonly TcpClient m_socket;
    public readonly ZRpc m_rpc;
    readonly string address;

    public ZNetPeer(TcpClient socket)
    {
        m_socket = socket;
        m_rpc = new(socket.GetStream());
        address = socket.Client.RemoteEndPoint!.ToString()!;
    }

    public override string ToString() => address;
}

public class ZNet
{
    public static ZNet instance = null!;

    readonly bool server;
    readonly List<ZNetPeer> peers = new();
    TcpListener? listener;

    public ZNet(bool server)
    {
        this.server = server;
        instance = this;
    }

    public bool IsServer() => server;

    // Port 0 picks a free port; the port listened on is returned.
    public int StartServer(int port)
    {
        TcpListener tcpListener = listener = new(IPAddress.Loopback, port);
        tcpListener.Start();
        Run(() => { while (true) Accept(tcpListener.AcceptTcpClient()); });
        return ((IPEndPoint)tcpListener.LocalEndpoint).Port;
    }

    public void Connect(string host, int port) => Accept(new(host, port));

    // The peer's calls are read only once OnNewConnection is done, so the handlers that it registers are there
    // for the first call.
    void Accept(TcpClient socket)
    {
        ZNetPeer peer = new(socket);
        lock (peers) peers.Add(peer);
        Debug.Log($"peer {peer} connected");
        OnNewConnection(peer);
        Run(() => peer.m_rpc.Receive(), () => Disconnect(peer));
    }

    static void Run(Action loop, Action? closed = null) => new Thread(() =>
    {
        try
        {
            loop();
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException)
        {
        }
        closed?.Invoke();
    }) { IsBackground = true }.Start();

    /// <summary>
    /// Empty here; the game's own method registers its calls on the peer and starts its handshake,
    /// so in this stub only the patches on it act.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
    }

    public void Disconnect(ZNetPeer peer)
    {
        lock (peers)
            if (!peers.Remove(peer)) return;
        peer.m_socket.Close();
        Debug.Log($"peer {peer} dropped");
    }

    public List<ZNetPeer> GetPeers()
    {
        lock (peers) return peers.ToList();
    }

    public ZNetPeer? GetPeer(ZRpc rpc) => GetPeers().FirstOrDefault(peer => peer.m_rpc == rpc);

    public void Shutdown()
    {
        listener?.Stop();
        foreach (ZNetPeer peer in GetPeers()) Disconnect(peer);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance = null!;

    // The game's own items that the plug-in's recipes and pieces name.
    static readonly string[] GameItems =
    {
        "FineWood", "Bronze", "SwordBronze", "BowFineWood", "LeatherScraps", "SledgeStagbreaker", "SpearBronze", "Iron",
        "Obsidian", "TrophyTheElder", "BlackMetal", "TrophyGoblinKing", "YggdrasilWood", "Wood", "ElderBark", "Mushroom",
        "Blueberries", "MushroomYellow", "Pukeberries", "BoneFragments", "SurtlingCore", "Stone", "Coal"
    };

    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        m_items.AddRange(GameItems.Select(name => new GameObject(name)));
        // The hammer's build menu.
        GameObject hammer = new("Hammer");
        hammer.AddComponent<PieceTable>();
        m_items.Add(hammer);
    }

    /// <summary>
    /// Searches m_items as it stands, so an item is found as soon as it is added; the game looks
    /// the name up in a table that its UpdateRegisters fills from m_items.
    /// </summary>
    public GameObject? GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance = null!;

    public List<GameObject> m_prefabs = new();

    void Awake() => instance = this;
}

/// <summary>
/// Items and stations are a GameObject and a name here; in the game they are ItemDrop and
/// CraftingStation components.
/// </summary>
public class Recipe
{
    public GameObject m_item = null!;
    public string m_craftingStation = "";
    public int m_minStationLevel;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class Piece : MonoBehaviour
{
    /// <summary>
    /// Only Misc exists here; the game's enum has more categories, with Misc first at 0.
    /// </summary>
    public enum PieceCategory
    {
        Misc
    }

    public PieceCategory m_category;
    public string m_craftingStation = "";
    public Requirement[] m_resources = Array.Empty<Requirement>();

    public class Requirement
    {
        public GameObject m_resItem = null!;
        public int m_amount;
        public int m_amountPerLevel;
        public bool m_recover;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class Localization
{
    public static readonly Localization instance = new();

    readonly Dictionary<string, string> words = new();
    string language = "English";

    public string GetSelectedLanguage() => language;

    public void SetLanguage(string language) => this.language = language;

    public void AddWord(string key, string word) => words[key] = word;

    // Each $key in the text becomes its word; a key with no word stays as it is.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => words.GetValueOrDefault(match.Groups[1].Value, match.Value));
}
