/*
 * Builds a test world for the synced web map plug-in: three players, a minimap, chat, a routed RPC
 * with two peers, and a ZNet carrying a world id. The ZNet gets a paired ZRpc connection whose far
 * end is a MapServer that records each message it receives. Play sends a map page and a pin from
 * the server, then moves, pins, boards a ship, pings, chats, reads a map table, saves and shuts
 * down, printing the effect of each step. Got reads the recorded messages back by their first
 * byte. The labels printed with each type are 1 for hello, 4 for pins, 6 for pings, 7 for status
 * and 8 for chat. Pins and pages use Wire's layouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyncedWebMap;
using UnityEngine;

/// <summary>
/// Part 003's world: the local player (id 1001), two other players on the network, a 256 x 256
/// map, chat, and a connection to a stand-in map server for the world.
/// </summary>
public sealed class MapWorld
{
    /// <summary>
    /// The RPC name is the plug-in's Id plus ".v1". The same string is given to the server end in
    /// Connect.
    /// </summary>
    public const string Rpc = SyncedWebMap.Plugin.Id + ".v1";
    public readonly Player Player, Near, Far;
    public readonly Minimap Map;
    public readonly ZNet Net;
    public readonly Chat Chat;
    /// <summary>
    /// Made per world and installed as ZRoutedRpc.instance in the constructor. Play clears
    /// m_delivered to list the deliveries of one chat line.
    /// </summary>
    public readonly ZRoutedRpc Routed = new();
    public MapServer Server;

    /// <summary>
    /// The world id ends up in Net.m_worldUID, and Connect passes it to the MapServer.
    /// </summary>
    public MapWorld(long world = 7)
    {
        // The local player stands at the origin, Bjorn 5 units away on x and Sigrid 100 units
        // away. The in-world text step prints what becomes of the near and far speakers' texts.
        Player = Player.m_localPlayer = NewPlayer("Ragnar", 1001, Vector3.zero);
        Near = NewPlayer("Bjorn", 2002, new Vector3(5, 0, 0));
        Far = NewPlayer("Sigrid", 3003, new Vector3(100, 0, 0));
        Map = new GameObject("Minimap").AddComponent<Minimap>();
        Chat = new GameObject("Chat").AddComponent<Chat>();
        // The peer ids match the two other players' m_playerID values.
        ZRoutedRpc.instance = Routed; Routed.m_peers.AddRange(new long[] { 2002, 3003 });
        Net = new GameObject("ZNet").AddComponent<ZNet>();
        Net.m_worldUID = world;
        // Must come after Net is created, since Connect sets Net.m_serverPeer and reads
        // Net.m_worldUID.
        Connect();
    }

    static Player NewPlayer(string name, long id, Vector3 at)
    {
        Player player = new GameObject(name).AddComponent<Player>();
        player.gameObject.AddComponent<Talker>();
        player.m_playerID = id; player.transform.position = at;
        return player;
    }

    /// <summary>A new connection to a new stand-in server.</summary>
    public void Connect()
    {
        (ZRpc client, ZRpc server) = ZRpc.Pair();
        // Replaces both the server peer and Server, so messages recorded by an earlier server are
        // no longer reachable through Got.
        Net.m_serverPeer = new ZNetPeer(client);
        Server = new MapServer(server, Rpc, Net.m_worldUID);
    }

    /// <summary>The messages of one type that the server received, each read from after its type byte.</summary>
    public List<BinaryReader> Got(byte type) =>
        Server.m_received.Where(m => m[0] == type).Select(m => new BinaryReader(new MemoryStream(m, 1, m.Length - 1))).ToList();

    /// <summary>
    /// Parses each type-4 body with Wire.ReadPin, which reads the fields in the order PinMessage
    /// writes them.
    /// </summary>
    public List<MapPin> PinsGot() => Got(4).Select(Wire.ReadPin).ToList();

    /// <summary>
    /// Lists map pins in m_pins order, marking those whose m_save is false.
    /// </summary>
    public string MapPins() => string.Join(", ", Map.m_pins.Select(p => p.m_name + (p.m_save ? "" : " (unsaved)")));

    /// <summary>What a map table holds: a format number, then one bool a pixel.</summary>
    public static byte[] Table(int pixels, params int[] explored)
    {
        ZPackage pkg = new();
        // Example: Table(4, 1) writes 1, then 4, then false, true, false, false.
        pkg.Write(1); pkg.Write(pixels);
        for (int i = 0; i < pixels; i++) pkg.Write(explored.Contains(i));
        return pkg.GetArray();
    }

    /// <summary>
    /// Counts the set bits of the bit array.
    /// </summary>
    public static int Count(System.Collections.BitArray bits) => bits.Cast<bool>().Count(b => b);

    public static void Play(string config)
    {
        Host.Start(config);
        MapWorld world = new();
        Minimap map = world.Map;
        Host.Load();
        Console.WriteLine("== 003 Synced Web Map ==");
        // Loads the minimap's map data once before any frame runs.
        map.LoadMapData();
        Host.Run(0.2f);
        // 256 x 256 is 65536 pixels. (65536 + 8191) / 8192 gives 8 pages, so the state holds 8192
        // bytes.
        MapState page = new(256, 16);
        // Byte 0xFF in page 0 sets pixels 0 to 7, which are x 0 to 7 on row y 0.
        page.Merge(0, new byte[] { 0xFF });
        world.Server.Send(Wire.PageMessage(page, 0));
        world.Server.Send(Wire.PinMessage(new MapPin { Id = "server-pin", Name = "Trader", Type = 1, X = 100, Z = 50, Revision = 3 }));
        Host.Run(0.2f);
        // Counts the type-1 messages the server got during the two runs so far.
        Console.WriteLine($"Joined with {world.Got(1).Count} hello; the server's page explored {Count(map.m_explored)} pixels; map pins: {world.MapPins()}");
        map.UpdateExplore(0, world.Player);
        int statuses = world.Got(7).Count;
        // One Icon0 pin and one Bed pin, so the list of pins the server got shows which of the two
        // the plug-in sends.
        map.AddPin(new Vector3(40, 0, 40), Minimap.PinType.Icon0, "Camp", true, false, 0, default);
        map.AddPin(new Vector3(0, 0, 8), Minimap.PinType.Bed, "Bed", true, false, 0, default);
        Host.Run(1f);
        // Run(1f) was 50 frames. The server's count is the popcount of every byte it recorded as
        // explored.
        Console.WriteLine($"Explored on foot: {Count(map.m_explored)} pixels, of which the server got the {world.Server.m_explored.Sum(b => System.Numerics.BitOperations.PopCount(b))} it did not send");
        Console.WriteLine("Pins the server got: " + string.Join(", ", world.PinsGot().Select(p => $"{p.Name} rev {p.Revision}")));
        Console.WriteLine($"Status messages in that second: {world.Got(7).Count - statuses}");
        Ship ship = new GameObject("Longship", typeof(ZNetView)).AddComponent<Ship>();
        // Gives the ship a ZDO whose id is (1001, 77).
        ship.GetComponent<ZNetView>().m_zdo = new ZDO { m_uid = new ZDOID(1001, 77) };
        ship.transform.position = new Vector3(500, 0, -200); ship.transform.eulerAngles = new Vector3(0, 90, 0);
        // Puts the player on the ship and at the ship's position (500, 0, -200), with a yaw of 90.
        world.Player.m_ship = ship; world.Player.transform.position = ship.transform.position;
        Host.Run(0.3f);
        BinaryReader status = world.Got(7).Last();
        // BinaryReader reads in sequence, so the reads must follow the writer's field order:
        // health, max health, armour, boat name, two coordinates, heading.
        Console.WriteLine($"Status on a boat: health {status.ReadSingle()}/{status.ReadSingle()}, armour {status.ReadSingle()}, boat {status.ReadString()} at {status.ReadSingle()}, {status.ReadSingle()} heading {status.ReadSingle()}");
        int before = Count(map.m_explored);
        map.UpdateExplore(0, world.Player);
        Console.WriteLine($"Explored from the boat with the server radius: {Count(map.m_explored) - before} pixels; the game's radius is still {map.m_exploreRadius}");
        world.Chat.SendPing(new Vector3(12, 0, 34));
        // Cleared after the ping, so the delivery list printed next holds only the chat line's
        // targets.
        world.Routed.m_delivered.Clear();
        world.Chat.SendText(Talker.Type.Normal, "Hail!");
        Host.Run(0.1f);
        BinaryReader ping = world.Got(6).Last(), chat = world.Got(8).Last();
        Console.WriteLine($"Ping sent: {ping.ReadSingle()}, {ping.ReadSingle()}; chat reported: type {chat.ReadInt32()} \"{chat.ReadString()}\", delivered to {string.Join(", ", world.Routed.m_delivered.Select(d => d.target))}");
        // With the player back at the origin, Bjorn is 5 units away and Sigrid 100.
        world.Player.transform.position = Vector3.zero;
        world.Chat.AddInworldText(null, 2002, world.Near.transform.position, Talker.Type.Normal, new UserInfo(), "Near words");
        world.Chat.AddInworldText(null, 3003, world.Far.transform.position, Talker.Type.Normal, new UserInfo(), "Far words");
        Console.WriteLine("In-world texts: " + string.Join(", ", world.Chat.m_worldTexts.Select(t => $"\"{t.text}\" on {t.anchor?.name}")));
        before = Count(map.m_explored);
        // The table has 65536 pixels and marks pixels 0, 300 (x 44, y 1) and 65535 (x 255, y 255).
        // Pixel 0 is among those the server's page already set.
        map.AddSharedMapData(Table(256 * 256, 0, 300, 65535));
        Console.WriteLine($"Map table read: {Count(map.m_explored) - before} new pixels in the fog, {Count(map.m_exploredOthers)} in the game's own merge");
        byte[] save = map.GetMapData();
        Console.WriteLine("Map pins after the save: " + world.MapPins());
        world.Net.Shutdown();
        Console.WriteLine("Map pins after shutdown: " + world.MapPins());
        // Puts the saved bytes back so LoadMapData reads the pins that were saved before shutdown.
        map.m_mapData = save;
        map.LoadMapData();
        Console.WriteLine("Pins the save held: " + world.MapPins());
    }
}
