/*
 * Tests the map-sync plug-in against a MapServer on the other end of the connection. Load starts
 * the plug-ins and loads the map data, and Join also runs 0.1 s so that hello, welcome, rate,
 * radius and ready go across. Each test then drives time with Host.Run or Engine.Frame and reads,
 * through world.Got, what the server received, by message type: 1 hello, 3 explored page, 4 pin, 6
 * ping, 7 status and 8 chat report. Several tests hold the server on world 8 to keep the client
 * unwelcomed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SyncedWebMap;
using UnityEngine;
using Xunit;

public class MapTests : PluginTest
{
    readonly MapWorld world;
    /// <summary>
    /// Set by Load; the tests read the Web section from the config of index 2.
    /// </summary>
    List<BaseUnityPlugin> plugins;
    /// <summary>
    /// Static because Harmony calls the Breaks transpiler as a static method.
    /// </summary>
    static bool breaking;

    public MapTests() { world = new MapWorld(); }

    void Load()
    {
        plugins = Host.Load();
        // Runs after Host.Load, so the plug-ins' patches are in place for this load.
        world.Map.LoadMapData();
    }

    /// <summary>Loads, then lets hello, welcome, rate, radius and ready go across.</summary>
    void Join()
    {
        Load();
        Host.Run(0.1f);
    }

    void ServerPin(MapServer server, string name, long revision, bool deleted = false)
    {
        server.Send(Wire.PinMessage(new MapPin { Id = "s1", Name = name, Type = 1, X = 10, Revision = revision, Deleted = deleted }));
        // Gives the client time to receive and apply the pin.
        Host.Run(0.1f);
    }

    static IEnumerable<CodeInstruction> Breaks(IEnumerable<CodeInstruction> code) => breaking ? throw new InvalidOperationException("test") : code;

    [Fact]
    public void M1_Load_binds_the_rate_and_reloads_a_changed_config_file_within_a_second()
    {
        Load();
        string file = plugins[2].Config.ConfigFilePath;
        Assert.Contains("[Web]", File.ReadAllText(file));
        File.WriteAllText(file, File.ReadAllText(file).Replace("MapUpdatesPerSecond = 0", "MapUpdatesPerSecond = 12"));
        // A write time a minute ahead marks the file as changed, and the 1.1 s run covers the
        // one-second reload.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
        Host.Run(1.1f);
        Assert.Equal(12, plugins[2].Config.Bind("Web", "MapUpdatesPerSecond", 0, null).Value);
    }

    [Fact]
    public void M1_When_one_patch_fails_all_are_undone_and_an_error_is_logged()
    {
        Harmony own = new("test.breaks");
        own.Patch(AccessTools.Method(typeof(Minimap), "GetMapData"), transpiler: new HarmonyMethod(typeof(MapTests), nameof(Breaks)));
        // This is set only after the test's own patch is in place. When the plug-in then patches
        // GetMapData, Harmony runs Breaks again on that method, and the throw fails the plug-in's
        // patch.
        breaking = true;
        try { Load(); }
        finally { breaking = false; own.UnpatchSelf(); }
        Assert.Contains("Map hooks incompatible", Log);
        Assert.False(Patched(SyncedWebMap.Plugin.Id));
    }

    [Fact]
    public void M2_Hello_repeats_every_2_s_until_a_welcome_for_this_world_and_map()
    {
        world.Server.m_world = 8;
        Load();
        Host.Run(4.1f);
        // Hellos go out at 0, 2 and 4 s, and none is welcomed while the server sits on world 8.
        Assert.Equal(3, world.Got(1).Count);
        world.Server.Send(Wire.Message(2, w => { w.Write(7L); w.Write(256); w.Write(16f); w.Write(300f); w.Write(new byte[4096]); }));
        world.Server.m_world = 7;
        world.Server.m_radius = 50;
        Host.Run(2);
        // Neither the hand-built welcome above nor the server's reply carrying radius 50 lets any
        // status (type 7) go up.
        Assert.Empty(world.Got(7));
        world.Server.m_radius = 300;
        Host.Run(2.5f);
        Assert.NotEmpty(world.Got(7));
        // Hellos at 6 and 8 s bring the count to five; the reply with radius 300 to the one at 8 s
        // is accepted, and the hellos stop.
        Assert.Equal(5, world.Got(1).Count);
    }

    [Fact]
    public void M3_Server_pages_are_explored_two_a_tick_and_new_local_pixels_go_up()
    {
        Join();
        MapState pages = new(256, 16);
        for (int p = 0; p < 3; p++)
        {
            // Byte {1} marks only pixel 0 of each of pages 0, 1 and 2.
            pages.Merge(p, new byte[] { 1 });
            world.Server.Send(Wire.PageMessage(pages, p));
        }
        int applied = world.Map.m_fogTexture.applyCount;
        Engine.Frame();
        // The first frame applies two of the three pages with one fog upload, and the second frame
        // applies the third.
        Assert.Equal((2, applied + 1), (MapWorld.Count(world.Map.m_explored), world.Map.m_fogTexture.applyCount));
        Engine.Frame();
        Assert.Equal(3, MapWorld.Count(world.Map.m_explored));
        world.Map.m_explored[5] = true;
        world.Map.m_exploredOthers[4 * 8192 + 9] = true;
        Host.Run(1);
        // Page 0 goes up holding pixel 0 from the server and local pixel 5. Pixel 9 of page 4,
        // explored by others, lands in byte 1, bit 1 of that 1024-byte page.
        Assert.Equal((1 << 5) | 1, world.Server.m_explored[0]);
        Assert.Equal(1 << 1, world.Server.m_explored[4 * 1024 + 1]);
        // Only pages 0 and 4 have new pixels, so only they are uploaded.
        Assert.Equal(new[] { 0, 4 }, world.Got(3).Select(r => r.ReadInt32()).Order());
    }

    [Fact]
    public void M4_Shared_pins_go_up_with_ids_kept_across_restarts_and_duplicates_are_removed()
    {
        Load();
        for (int i = 0; i < 2; i++) world.Map.AddPin(new Vector3(8, 0, 8), Minimap.PinType.Icon1, "Cairn", true, false, 0, default);
        Host.Run(0.7f);
        // The two identical Cairn pins have become one.
        Assert.Equal("Cairn", world.MapPins());
        world.Map.AddPin(new Vector3(40, 0, 40), Minimap.PinType.Icon0, "Camp", true, false, 0, default);
        world.Map.AddPin(new Vector3(0, 0, 8), Minimap.PinType.Bed, "Bed", true, false, 0, default);
        while (world.PinsGot().Count < 2) Engine.Frame();
        byte[] save = world.Map.GetMapData();
        List<MapPin> sent = world.PinsGot();
        // Bed is not among the shared pins that go up.
        Assert.Equal(new[] { "Cairn", "Camp" }, sent.Select(p => p.Name));
        Assert.True(File.Exists(Path.Combine(Config, "SyncedWebMap", "client", "7", "1001", "pins.bin")));

        // Destroying the first plug-in's object and connecting anew, with the earlier save
        // restored, stands for a restart.
        UnityEngine.Object.Destroy(plugins[0].gameObject);
        world.Connect();
        world.Map.m_mapData = save;
        Join();
        Host.Run(0.6f);
        // After the restart only Camp goes up again, with the id it had before; Cairn is not sent
        // again.
        Assert.Equal(sent[1].Id, Assert.Single(world.PinsGot()).Id);
    }

    [Fact]
    public void M4_Server_pins_are_applied_by_revision_and_confirmed_pins_stay_out_of_the_save()
    {
        Join();
        ServerPin(world.Server, "Trader", 2);
        ServerPin(world.Server, "Old", 1);
        // Old, at revision 1, is ignored because s1 already holds Trader at revision 2.
        Assert.Equal("Trader", world.MapPins());
        ServerPin(world.Server, "Market", 3);
        world.Map.AddPin(new Vector3(40, 0, 40), Minimap.PinType.Icon0, "Camp", true, false, 0, default);
        world.Map.AddPin(new Vector3(0, 0, 8), Minimap.PinType.Bed, "Bed", true, false, 0, default);
        Host.Run(0.6f);
        // By now the server has echoed Camp back with its next revision, which confirms it.
        world.Map.m_mapData = world.Map.GetMapData();
        Assert.Equal("Market, Camp, Bed", world.MapPins());
        ServerPin(world.Server, "Market", 4, true);
        // A deleted Market with a higher revision takes the pin off the map.
        Assert.Equal("Camp, Bed", world.MapPins());
        world.Map.LoadMapData();
        // Reloading the save brings back only Bed: the confirmed Camp and the server's pins were
        // kept out of it.
        Assert.Equal("Bed", world.MapPins());
    }

    [Fact]
    public void M5_Status_goes_up_at_the_server_rate_or_at_the_configured_one()
    {
        world.Player.m_health = 80; world.Player.m_bodyArmor = 12;
        Join();
        int PerTwoSeconds()
        {
            int before = world.Got(7).Count;
            Host.Run(2);
            return world.Got(7).Count - before;
        }
        // The server's rate of 4 per second gives about 8 statuses in 2 s.
        Assert.InRange(PerTwoSeconds(), 7, 8);
        foreach (int rate in new[] { 10, 40 }) world.Server.Send(Wire.Message(9, w => w.Write(rate)));
        world.Server.Send(Wire.Message(9, w => { w.Write(2); w.Write((byte)0); }));
        // Only the rate of 10 holds, because 40 and the rate message with a trailing byte leave it
        // unchanged: about 20 statuses in 2 s.
        Assert.InRange(PerTwoSeconds(), 18, 20);
        plugins[2].Config.Bind("Web", "MapUpdatesPerSecond", 0, null).Value = 1;
        // A configured rate of 1 overrides the server's rate.
        Assert.InRange(PerTwoSeconds(), 2, 3);
        BinaryReader status = world.Got(7).Last();
        // Health, maximum health, armour, and an empty ship id while on foot.
        Assert.Equal((80f, 100f, 12f, ""), (status.ReadSingle(), status.ReadSingle(), status.ReadSingle(), status.ReadString()));
        Ship ship = new GameObject("Longship", typeof(ZNetView)).AddComponent<Ship>();
        ship.GetComponent<ZNetView>().m_zdo = new ZDO { m_uid = new ZDOID(1001, 77) };
        ship.transform.position = new Vector3(500, 0, -200);
        ship.transform.eulerAngles = new Vector3(0, 90, 0);
        world.Player.m_ship = ship;
        Host.Run(1);
        status = world.Got(7).Last();
        // Skips the three floats: health, maximum and armour.
        status.ReadBytes(12);
        // On a ship, the status adds the ship's id as text, then its x, its z and its yaw.
        Assert.Equal(("1001:77", 500f, -200f, 90f), (status.ReadString(), status.ReadSingle(), status.ReadSingle(), status.ReadSingle()));
    }

    [Fact]
    public void M6_A_map_ping_goes_up_only_while_welcomed()
    {
        world.Server.m_world = 8;
        Load();
        Host.Run(0.1f);
        // The client is not welcomed yet, so this ping is dropped.
        world.Chat.SendPing(new Vector3(1, 2, 3));
        world.Server.m_world = 7;
        // With the server now on world 7, the next hello is welcomed.
        Host.Run(2);
        world.Chat.SendPing(new Vector3(4, 5, 6));
        Host.Run(0.1f);
        BinaryReader ping = Assert.Single(world.Got(6));
        // The ping carries only x and z.
        Assert.Equal((4f, 6f), (ping.ReadSingle(), ping.ReadSingle()));
    }

    [Fact]
    public void M7_Normal_and_shout_chat_go_to_each_target_and_are_reported_once_cut_at_512()
    {
        world.Chat.SendText(Talker.Type.Normal, "early");
        Join();
        world.Chat.SendText(Talker.Type.Shout, new string('a', 600));
        world.Chat.SendText(Talker.Type.Whisper, "psst");
        Host.Run(0.1f);
        // Each text reaches both targets whether it was sent before or after joining, and the
        // 600-character shout goes out whole.
        Assert.Equal(new[] { "early", "early", new string('a', 600), new string('a', 600), "psst", "psst" },
            world.Routed.m_delivered.Select(d => (string)d.parameters[3]));
        // Only the shout is reported, cut to 512 characters. "early" was sent before the plug-ins
        // loaded, and the whisper is not reported.
        BinaryReader report = Assert.Single(world.Got(8));
        Assert.Equal(((int)Talker.Type.Shout, new string('a', 512)), (report.ReadInt32(), report.ReadString()));
    }

    [Fact]
    public void M7_In_world_normal_chat_from_beyond_the_speakers_distance_is_dropped()
    {
        Join();
        foreach ((long speaker, Talker.Type type, string text) in new[] { (2002L, Talker.Type.Normal, "near"), (3003L, Talker.Type.Normal, "far"), (3003L, Talker.Type.Shout, "shout") })
            world.Chat.AddInworldText(null, speaker, Vector3.zero, type, new UserInfo(), text);
        // The near speaker's normal text is anchored to its object, the far speaker's normal text
        // is dropped, and the shout is kept with no anchor.
        Assert.Equal(new[] { ("near", world.Near.gameObject), ("shout", null) }, world.Chat.m_worldTexts.Select(t => (t.text, t.anchor)));
    }

    [Fact]
    public void M8_Explore_radius_is_raised_on_a_boat_replaced_on_foot_and_always_restored()
    {
        world.Server.m_playerRadius = 200;
        Join();
        int Explored(Vector3 at)
        {
            world.Player.transform.position = at;
            int before = MapWorld.Count(world.Map.m_explored);
            world.Map.UpdateExplore(0, world.Player);
            return MapWorld.Count(world.Map.m_explored) - before;
        }
        // Discs of radius 12 and 18 pixels: 200 and 300 over a pixel size of 16.
        Assert.Equal(441, Explored(new Vector3(-1000, 0, -1000)));
        world.Player.m_ship = new GameObject("Boat").AddComponent<Ship>();
        // On a boat the radius of 300 applies, and the disc at the far corner is all new ground,
        // so all 1009 pixels count.
        Assert.Equal(1009, Explored(new Vector3(1000, 0, 1000)));
        Assert.Throws<NullReferenceException>(() => world.Map.UpdateExplore(0, null));
        // The explore radius is back at 100 even though the call threw.
        Assert.Equal(100, world.Map.m_exploreRadius);
    }

    [Fact]
    public void M9_A_map_table_read_while_welcomed_is_explored_into_the_fog_instead_of_the_games_merge()
    {
        Load();
        // Before the welcome, the table goes through the game's merge and marks pixel 1 as
        // explored by others.
        Assert.True(world.Map.AddSharedMapData(MapWorld.Table(65536, 1)));
        Host.Run(0.1f);
        int applied = world.Map.m_fogTexture.applyCount;
        Assert.True(world.Map.AddSharedMapData(MapWorld.Table(65536, 2)));
        // The table built with 100 instead of 65536 is refused and marks nothing.
        Assert.False(world.Map.AddSharedMapData(MapWorld.Table(100, 4)));
        Assert.Equal(new[] { false, true, false }, new[] { 1, 2, 4 }.Select(i => world.Map.m_explored[i]));
        Assert.Equal(new[] { true, false, false }, new[] { 1, 2, 4 }.Select(i => world.Map.m_exploredOthers[i]));
        // The welcomed read refreshes the fog texture exactly once.
        Assert.Equal(applied + 1, world.Map.m_fogTexture.applyCount);
    }

    [Fact]
    public void M10_Shutdown_or_a_new_connection_takes_the_servers_pins_off_the_map()
    {
        Join();
        ServerPin(world.Server, "Trader", 1);
        world.Net.Shutdown();
        // Shutdown takes the server's pins off the map.
        Assert.Equal("", world.MapPins());
        world.Connect();
        world.Map.LoadMapData();
        Host.Run(0.1f);
        MapServer old = world.Server;
        ServerPin(old, "Trader", 1);
        Assert.Equal("Trader", world.MapPins());
        world.Connect();
        Host.Run(0.1f);
        // A pin from the replaced server is ignored, and the new connection has already cleared
        // Trader.
        ServerPin(old, "Stale", 2);
        Assert.Equal("", world.MapPins());
    }
}
