// Stand-in for the game's map, network and chat: the minimap with its explored bits, fog, pins and
// saved data; the server connection (two connected ends of a ZRpc, messages delivered on the next
// frame); routed calls; chat; ships and their network views. Not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Splatform
{
    public struct PlatformUserID { }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, Shout, Ping, Boss, Player }
    public enum MapFormat { Initial = 1 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_checked, m_save;
        public long m_ownerID;
    }

    public static Minimap instance;
    public GameObject m_pinPrefab;
    public bool m_open;
    public int m_textureSize = 256;
    public float m_pixelSize = 16, m_exploreRadius = 100;
    /// <summary>The map as the player's profile saved it, read by LoadMapData.</summary>
    public byte[] m_mapData;
    public BitArray m_explored, m_exploredOthers;
    public Texture2D m_fogTexture;
    public List<PinData> m_pins = new();

    void Awake()
    {
        instance = this;
        m_pinPrefab = new GameObject("Pin", typeof(RectTransform));
        m_pinPrefab.SetActive(false);
        InventoryGui.Child<Image>("Checked", m_pinPrefab.transform, 16);
    }

    public static bool IsOpen() => instance && instance.m_open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadMapData()
    {
        m_explored = new BitArray(m_textureSize * m_textureSize); m_exploredOthers = new BitArray(m_explored.Count);
        m_fogTexture = new Texture2D(); m_pins.Clear();
        if (m_mapData == null) return;
        ZPackage pkg = new(m_mapData);
        List<bool> explored = ReadExploredArray(pkg, (MapFormat)pkg.ReadInt());
        for (int i = 0; i < explored.Count; i++) m_explored[i] = explored[i];
        for (int n = pkg.ReadInt(); n > 0; n--)
            AddPin(new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()), (PinType)pkg.ReadInt(), pkg.ReadString(), true, pkg.ReadBool(), 0, default);
    }

    /// <summary>The explored bits and the pins to save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetMapData()
    {
        ZPackage pkg = new();
        pkg.Write((int)MapFormat.Initial); pkg.Write(m_explored.Count);
        foreach (bool bit in m_explored) pkg.Write(bit);
        List<PinData> saved = m_pins.FindAll(p => p.m_save);
        pkg.Write(saved.Count);
        foreach (PinData p in saved)
        {
            pkg.Write(p.m_pos.x); pkg.Write(p.m_pos.y); pkg.Write(p.m_pos.z);
            pkg.Write((int)p.m_type); pkg.Write(p.m_name); pkg.Write(p.m_checked);
        }
        return pkg.GetArray();
    }

    List<bool> ReadExploredArray(ZPackage pkg, MapFormat version)
    {
        List<bool> bits = new();
        for (int n = pkg.ReadInt(); n > 0; n--) bits.Add(pkg.ReadBool());
        return bits;
    }

    bool Explore(int x, int y)
    {
        if (m_explored[y * m_textureSize + x]) return false;
        // Only the bit is set and the fog texture's pixels are left as they are, whereas the game
        // also clears the fog pixel of each explored spot.
        m_explored[y * m_textureSize + x] = true;
        return true;
    }

    /// <summary>Explores every pixel within m_exploreRadius of the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        Vector3 at = player.transform.position;
        // dt is ignored here, so every call explores at once; the game's UpdateExplore counts time
        // towards an interval instead of exploring on each call.
        int r = (int)(m_exploreRadius / m_pixelSize), cx = (int)(at.x / m_pixelSize) + m_textureSize / 2, cy = (int)(at.z / m_pixelSize) + m_textureSize / 2;
        bool changed = false;
        for (int y = Math.Max(0, cy - r); y <= Math.Min(m_textureSize - 1, cy + r); y++)
            for (int x = Math.Max(0, cx - r); x <= Math.Min(m_textureSize - 1, cx + r); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) changed |= Explore(x, y);
        if (changed) m_fogTexture.Apply();
    }

    /// <summary>A map table's exploration, merged into what others explored.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSharedMapData(byte[] dataArray)
    {
        ZPackage pkg = new(dataArray);
        List<bool> bits = ReadExploredArray(pkg, (MapFormat)pkg.ReadInt());
        if (bits.Count != m_exploredOthers.Count) return false;
        bool changed = false;
        for (int i = 0; i < bits.Count; i++) if (bits[i] && !m_exploredOthers[i]) changed = m_exploredOthers[i] = true;
        return changed;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        PinData pin = new() { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class ZPackage
{
    readonly MemoryStream stream = new();
    readonly BinaryReader reader;
    readonly BinaryWriter writer;
    public ZPackage() { reader = new BinaryReader(stream); writer = new BinaryWriter(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data); stream.Position = 0; }
    public int Size() => (int)stream.Length;
    public byte[] GetArray() => stream.ToArray();
    public void Write(int value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public int ReadInt() => reader.ReadInt32();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
}

/// <summary>One end of a connection. Invoke reaches the handler registered under that name on the other end, on the next frame.</summary>
public class ZRpc
{
    ZRpc other;
    readonly Dictionary<string, Action<ZRpc, object>> handlers = new();

    public static (ZRpc client, ZRpc server) Pair()
    {
        ZRpc client = new(), server = new();
        client.other = server; server.other = client;
        return (client, server);
    }

    public void Register<T>(string name, Action<ZRpc, T> handler) => handlers[name] = (rpc, value) => handler(rpc, (T)value);
    public void Unregister(string name) => handlers.Remove(name);

    public void Invoke(string method, params object[] parameters)
    {
        ZRpc to = other;
        // Only the first parameter is delivered, and a package is copied so that the handler reads
        // it from its start; the game's ZRpc sends all parameters over its connection.
        object value = parameters[0] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[0];
        Engine.NextFrame(() => { if (to.handlers.TryGetValue(method, out var handler)) handler(to, value); });
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
    public bool IsReady() => m_rpc != null;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;
    public bool m_isServer;
    public ZNetPeer m_serverPeer;
    void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public ZNetPeer GetServerPeer() => m_serverPeer;
    public long GetWorldUID() => m_worldUID;

    /// <summary>
    /// Only the server peer is cleared here, whereas the game's shutdown also closes its
    /// connections.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() => m_serverPeer = null;
}

/// <summary>Routed calls: each reaches every target it names, and is kept as delivered.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    public readonly List<long> m_peers = new();
    public readonly List<(long target, string method, object[] parameters)> m_delivered = new();

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        foreach (long target in targetPeerID == Everybody ? m_peers : new List<long> { targetPeerID })
            m_delivered.Add((target, methodName, parameters));
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO { public ZDOID m_uid; }

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class Ship : MonoBehaviour
{
    /// <summary>The ship the local player is aboard.</summary>
    public static Ship GetLocalShip() => Player.m_localPlayer ? Player.m_localPlayer.m_ship : null;
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
    public float m_normalDistance = 15;
}

public class UserInfo { }

public class Chat : MonoBehaviour
{
    public delegate void SendChatMessageRPCHandler(long target, bool privilege);
    public static Chat instance;
    /// <summary>The in-world texts shown, each with the object it is anchored to.</summary>
    public readonly List<(GameObject anchor, string text)> m_worldTexts = new();
    void Awake() => instance = this;

    /// <summary>The game's own send: one routed call to everybody.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text)
    {
        GetChatMessageData(text, true, out UserInfo user, out string message);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", Player.m_localPlayer.GetHeadPoint(), (int)type, user, message);
    }

    /// <summary>Calls the handler for each target the network has; every one is permitted here.</summary>
    public static void CheckPermissionsAndSendChatMessageRPCsAsync(SendChatMessageRPCHandler handler)
    {
        foreach (long target in ZRoutedRpc.instance.m_peers.ToArray()) handler(target, true);
    }

    public static void GetChatMessageData(string text, bool privilege, out UserInfo user, out string message)
    {
        // The user info is left empty here, whereas the game fills it in with the sender's
        // identity.
        user = new UserInfo(); message = text;
    }

    /// <summary>
    /// Only the anchor and text are kept, and sender, position, type and user are ignored, whereas
    /// the game shows the text in the world as a floating label.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text) =>
        m_worldTexts.Add((go, text));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPing(Vector3 position) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", position, (int)Talker.Type.Ping, new UserInfo(), "");
}
