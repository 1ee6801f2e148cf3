// Stand-in for the game server's side of the map protocol, the other end of a client's ZRpc: it
// welcomes a hello with its world and the client's map size, sends its rate, radius and ready, ORs
// in the pages it gets, confirms each pin by sending it back with its next revision, and keeps
// every message it received.
using System;
using System.Collections.Generic;
using System.IO;

public sealed class MapServer
{
    readonly ZRpc rpc;
    readonly string method;
    public long m_world;
    public float m_radius = 300, m_playerRadius;
    public int m_rate = 4;
    public readonly List<byte[]> m_received = new();
    /// <summary>The explored bits that clients uploaded, page after page.</summary>
    public byte[] m_explored = Array.Empty<byte>();

    public MapServer(ZRpc rpc, string method, long world)
    {
        this.rpc = rpc; this.method = method; m_world = world;
        rpc.Register<ZPackage>(method, (from, pkg) => Receive(pkg.GetArray()));
    }

    public void Send(byte[] message) => rpc.Invoke(method, new ZPackage(message));

    void Send(byte type, Action<BinaryWriter> write)
    {
        MemoryStream stream = new();
        using (BinaryWriter w = new(stream)) { w.Write(type); write(w); }
        Send(stream.ToArray());
    }

    void Receive(byte[] message)
    {
        m_received.Add(message);
        BinaryReader r = new(new MemoryStream(message, 1, message.Length - 1));
        switch (message[0])
        {
            case 1:
                r.ReadInt32(); int size = r.ReadInt32(); float pixel = r.ReadSingle();
                Send(2, w => { w.Write(m_world); w.Write(size); w.Write(pixel); w.Write(m_radius); });
                Send(9, w => w.Write(m_rate));
                Send(10, w => { w.Write(m_radius); w.Write(m_playerRadius); });
                Send(5, w => { });
                break;
            case 3:
                int page = r.ReadInt32(); byte[] bits = r.ReadBytes(r.ReadInt32());
                if (m_explored.Length < (page + 1) * bits.Length) Array.Resize(ref m_explored, (page + 1) * bits.Length);
                for (int i = 0; i < bits.Length; i++) m_explored[page * bits.Length + i] |= bits[i];
                break;
            case 4:
                // A pin message ends with its revision.
                byte[] reply = (byte[])message.Clone();
                BitConverter.TryWriteBytes(reply.AsSpan(reply.Length - 8), BitConverter.ToInt64(message, message.Length - 8) + 1);
                Send(reply);
                break;
        }
    }
}
