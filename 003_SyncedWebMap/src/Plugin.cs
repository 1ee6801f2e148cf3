/*
 * Keeps a Valheim client's explored fog and shared map pins in sync with a server over one named
 * RPC, and also forwards the player's stats, boat position, pings and public chat. Update runs
 * Tick every frame, which reloads config and, on non-server peers only, runs ClientTick.
 * ClientTick sends a hello every two seconds until a welcome creates clientState and pinIds; after
 * that it drains the queued incoming pages and pins into the Minimap, scans local exploration once
 * the server reports ready, and throttles uploads. ReceiveClient only validates and queues data,
 * so the map itself is only changed inside ClientTick. Harmony patches hook map load and save, the
 * exploration radius, table reads, chat and shutdown, and ClearClient resets all per-connection
 * state whenever the map or connection changes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Linq;
using UnityEngine;

namespace SyncedWebMap {
  /// <summary>
  /// Wire and bookkeeping form of one shared pin. Deleted marks a removal that still travels as a
  /// pin, and Revision orders updates so older copies can be ignored; 0 means the pin was read
  /// locally and no copy has come back from the server yet.
  /// </summary>
  public sealed class MapPin {
    public string Id, Name;

    public int Type;

    public float X, Y, Z;

    public bool Checked;

    public bool Deleted;

    public long Revision;

    /// <summary>
    /// Every field is a value type or a string, so the shallow MemberwiseClone gives a copy whose
    /// changes don't reach the original.
    /// </summary>
    public MapPin Copy() { return (MapPin)MemberwiseClone(); }

    /// <summary>
    /// Compares content only, leaving out Id and Revision, so an echoed or unchanged pin counts as
    /// the same even when its revision differs; coordinates are compared exactly.
    /// </summary>
    public bool Same(MapPin b) {
      return b != null && Name == b.Name && Type == b.Type && X == b.X && Y == b.Y
        && Z == b.Z && Checked == b.Checked && Deleted == b.Deleted;
    }
  }

  [BepInPlugin(Id, "Synced Web Map", "0.1.0")]
  public sealed class Plugin : BaseUnityPlugin {
    public const string Id = "local.syncedwebmap";
    /// <summary>
    /// Both ends must register this exact name, so a protocol change would need a new suffix.
    /// </summary>
    const string RpcName = Id + ".v1";
    static readonly FieldInfo ExploredField = AccessTools.Field(typeof(Minimap), "m_explored");
    static readonly FieldInfo OthersField = AccessTools.Field(typeof(Minimap), "m_exploredOthers");
    static readonly FieldInfo PinsField = AccessTools.Field(typeof(Minimap), "m_pins");
    static readonly FieldInfo SizeField = AccessTools.Field(typeof(Minimap), "m_textureSize");
    static readonly FieldInfo PixelField = AccessTools.Field(typeof(Minimap), "m_pixelSize");
    static readonly FieldInfo FogField = AccessTools.Field(typeof(Minimap), "m_fogTexture");
    /// <summary>
    /// Bound once to the private Minimap.Explore(int x, int y); its bool result is ORed into a
    /// changed flag that decides whether the fog texture needs Apply.
    /// </summary>
    static readonly Func<Minimap, int, int, bool> ExplorePixel =
      (Func<Minimap, int, int, bool>)Delegate.CreateDelegate(typeof(Func<Minimap, int, int, bool>),
        AccessTools.Method(typeof(Minimap), "Explore", new Type[] { typeof(int), typeof(int) }));
    static Plugin instance;
    Harmony harmony;

    /// <summary>
    /// A value of 0 leaves the on-foot explore radius unchanged; only a type 10 message sets it
    /// above 0.
    /// </summary>
    float serverPlayerRadius;
    ConfigEntry<int> mapUpdatesPerSecond;
    float nextConfigCheck;
    DateTime configWriteTime;
    MapState clientState;
    /// <summary>
    /// welcomed is set by the type 2 welcome, readyReceived by type 5, and initialPins after the
    /// first ScanPins; ClearClient resets all three.
    /// </summary>
    bool welcomed, initialPins, readyReceived;
    /// <summary>
    /// Used for the stats interval when the local config is 0; a type 9 message replaces it, and
    /// ClearClient puts it back to 4.
    /// </summary>
    int serverUpdatesPerSecond = 4;
    float serverRadius, nextPins, nextHello, nextUpload, nextStats;
    /// <summary>
    /// Grows without bound and is reduced modulo PageCount, so local scanning cycles through every
    /// page in turn.
    /// </summary>
    int scanPage;
    ZRpc connection;
    Minimap loadedMap;
    ClientPinIds pinIds;
    /// <summary>
    /// Pages received but not yet applied, keyed by page index; a second copy of the same page is
    /// ORed into the queued one.
    /// </summary>
    readonly Dictionary<int, byte[]> incomingPages = new Dictionary<int, byte[]>();
    /// <summary>
    /// A set, so a page that changes several times before upload is sent once.
    /// </summary>
    readonly HashSet<int> outgoingPages = new HashSet<int>();
    readonly Dictionary<string, MapPin> incomingPins = new Dictionary<string, MapPin>();
    /// <summary>
    /// Pin id to its binding, holding both server-sourced and locally imported pins.
    /// </summary>
    readonly Dictionary<string, Binding> bindings = new Dictionary<string, Binding>();

    /// <summary>
    /// Binds the rate setting and records the config file time for change detection, then applies
    /// every patch in the assembly. If any patch fails, all patches are undone and the plugin is
    /// disabled, so the game never runs half-hooked.
    /// </summary>
    void Awake() {
      instance = this;
      mapUpdatesPerSecond = Config.Bind("Web", "MapUpdatesPerSecond", 0,
        new ConfigDescription("Updates per second: 0 uses 4 on the server or follows the server on clients. Values 1-30 override the rate; client overrides affect their own boat/stats uploads. Server rate controls web snapshots and browser polling. Save config to apply live within one second.",
          new AcceptableValueRange<int>(0, 30)));
      configWriteTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
      harmony = new Harmony(Id);
      try { harmony.PatchAll(typeof(Plugin).Assembly); }
      catch (Exception ex) {
        harmony.UnpatchSelf(); instance = null; enabled = false;
        Logger.LogError("Map hooks incompatible: " + ex.GetType().Name);
      }
    }

    /// <summary>
    /// The list held by the Minimap itself, so RemovePin changes it; ScanPins walks over a ToArray
    /// copy for that reason.
    /// </summary>
    List<Minimap.PinData> LocalPins { get { return (List<Minimap.PinData>)PinsField.GetValue(loadedMap); } }

    /// <summary>
    /// Guard logs any exception, so one failing frame doesn't stop later ticks.
    /// </summary>
    void Update() { Guard(Tick); }

    /// <summary>
    /// Local is the game pin, Last is the newest state the client agrees with, and Sent is an
    /// upload waiting for its echo; while Sent is set, ScanPins doesn't upload that pin again.
    /// </summary>
    sealed class Binding {
      public Minimap.PinData Local;
      public MapPin Last;
      public MapPin Sent;
    }

    [HarmonyPatch(typeof(Chat), "SendText")]
    static class PublicChat {
      /// <summary>
      /// Once welcomed, takes over Normal and Shout chat: it sends the routed ChatMessage RPC
      /// itself, reports the text to the server as message type 8, and returns false so the
      /// original SendText is skipped.
      /// </summary>
      static bool Prefix(Talker.Type __0, string __1) {
        if ((__0 != Talker.Type.Normal && __0 != Talker.Type.Shout) || instance == null ||
            !instance.welcomed || instance.connection == null || Player.m_localPlayer == null) return true;
        string text = __1;
        Talker.Type type = __0;
        Plugin owner = instance;
        ZRpc rpc = owner.connection;
        // The permission handler may run once per target, so this flag makes the type 8 report go
        // out only once per message.
        bool reported = false;
        Chat.CheckPermissionsAndSendChatMessageRPCsAsync(new Chat.SendChatMessageRPCHandler((long target, bool privilege) => {
          // The callback runs asynchronously, so it stops if the plugin, welcome or connection
          // changed after the message was queued.
          if (instance != owner || !owner.welcomed || owner.connection != rpc ||
              Player.m_localPlayer == null || ZRoutedRpc.instance == null) return;
          UserInfo author; string message;
          Chat.GetChatMessageData(text, privilege, out author, out message);
          ZRoutedRpc.instance.InvokeRoutedRPC(target, "ChatMessage", new object[] {
            Player.m_localPlayer.GetHeadPoint(), (int)type, author, message });
          if (!reported) {
            reported = true;
            Guard(delegate() { Send(rpc, Wire.Message(8, delegate(BinaryWriter w) {
              // Reported text is cut to 512 characters; for example a 600-character message sends
              // its first 512.
              w.Write((int)type); w.Write(message.Length > 512 ? message.Substring(0, 512) : message); })); });
          }
        }));
        return false;
      }
    }

    [HarmonyPatch(typeof(Chat), "AddInworldText")]
    static class NormalWorldText {
      /// <summary>
      /// For Normal talk, finds the speaking player by user id and hides the text when the local
      /// player is at or beyond that talker's normal distance. When no speaker is found, it
      /// measures from the given position using the local player's Talker.
      /// </summary>
      static bool Prefix(ref GameObject __0, long __1, Vector3 __2, Talker.Type __3) {
        if (__3 != Talker.Type.Normal || instance == null || !instance.welcomed ||
            Player.m_localPlayer == null) return true;
        Player owner = Player.GetAllPlayers().FirstOrDefault(delegate(Player p) { return p.GetZDOID().UserID == __1; });
        Talker talker = (owner != null ? owner : Player.m_localPlayer).GetComponent<Talker>();
        Vector3 source = owner != null ? owner.transform.position : __2;
        if (talker == null || Vector3.Distance(Player.m_localPlayer.transform.position, source) >= talker.m_normalDistance) return false;
        // Attaches the text to the speaker's object so it is placed at that player.
        if (owner != null) __0 = owner.gameObject;
        return true;
      }
    }

    [HarmonyPatch(typeof(Minimap), "LoadMapData")]
    static class MapLoaded {
      static void Postfix(Minimap __instance) {
        // A newly loaded map drops all sync state first; ClientTick then only runs while this
        // instance is still Minimap.instance.
        if (instance != null) { instance.ClearClient(); instance.loadedMap = __instance; }
      }
    }

    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    static class BoatExplore {
      /// <summary>
      /// On a boat the radius is raised to at least serverRadius; on foot it is set to
      /// serverPlayerRadius when that is above 0, which can also shrink it.
      /// </summary>
      static void Prefix(ref float ___m_exploreRadius, out float __state) {
        __state = ___m_exploreRadius;
        if (instance == null || !instance.welcomed) return;
        if (Ship.GetLocalShip() != null) ___m_exploreRadius = Mathf.Max(___m_exploreRadius, instance.serverRadius);
        else if (instance.serverPlayerRadius > 0f) ___m_exploreRadius = instance.serverPlayerRadius;
      }
      /// <summary>
      /// Restores the saved radius even if UpdateExplore throws, so the override lasts only for
      /// that call.
      /// </summary>
      static Exception Finalizer(ref float ___m_exploreRadius, float __state, Exception __exception) {
        ___m_exploreRadius = __state; return __exception;
      }
    }

    [HarmonyPatch(typeof(Minimap), "GetMapData")]
    static class MapSaved {
      /// <summary>
      /// Pins that came from the server (Revision above 0) are marked unsaved while GetMapData
      /// runs, so they stay out of the local map save; pins with revision 0 are still saved.
      /// </summary>
      static void Prefix(out List<Minimap.PinData> __state) {
        __state = new List<Minimap.PinData>();
        if (instance == null) return;
        foreach (Binding b in instance.bindings.Values) {
          if (b.Local != null && b.Last != null && b.Last.Revision > 0 && b.Local.m_save) {
            __state.Add(b.Local);
            b.Local.m_save = false;
          }
        }
      }
      /// <summary>
      /// Turns m_save back on for the collected pins even when saving fails.
      /// </summary>
      static Exception Finalizer(List<Minimap.PinData> __state, Exception __exception) {
        if (__state != null) foreach (Minimap.PinData p in __state) p.m_save = true;
        return __exception;
      }
    }

    [HarmonyPatch(typeof(Minimap), "AddSharedMapData")]
    static class TableRead {
      /// <summary>
      /// While welcomed, replaces the cartography table read: it reads the version and explored
      /// array through the private ReadExploredArray and applies only the explored bits. It always
      /// returns false, so the original never runs.
      /// </summary>
      static bool Prefix(Minimap __instance, byte[] __0, ref bool __result) {
        if (instance == null || !instance.welcomed) return true;
        try {
          ZPackage pkg = new ZPackage(__0);
          int version = pkg.ReadInt();
          MethodInfo read = AccessTools.Method(typeof(Minimap), "ReadExploredArray");
          var explored = (List<bool>)read.Invoke(__instance, new object[] { pkg,
            Enum.ToObject(read.GetParameters()[1].ParameterType, version) });
          // The array must hold one entry per pixel, Size by Size; any other length is ignored.
          if (explored == null || explored.Count != instance.clientState.Size * instance.clientState.Size) return false;
          bool changed = false;
          for (int i = 0; i < explored.Count; i++) if (explored[i])
            changed |= ExplorePixel(__instance, i % instance.clientState.Size, i / instance.clientState.Size);
          if (changed) ((Texture2D)FogField.GetValue(__instance)).Apply();
          __result = changed;
        }
        catch (Exception ex) {
          instance.Logger.LogWarning("Could not read table exploration: " + ex.GetType().Name);
        }
        return false;
      }
    }

    void Tick() {
      ZNet net = ZNet.instance;
      ReloadConfigIfChanged();
      // Config reload runs on every peer, but a server or a session with no network stops here.
      if (net == null) { return; }
      if (net.IsServer()) { return; }
      ClientTick(net);
    }

    void ReloadConfigIfChanged() {
      float now = Time.realtimeSinceStartup;
      // Checks the file time at most once per second.
      if (now >= nextConfigCheck) {
        nextConfigCheck = now + 1f;
        DateTime writeTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
        if (writeTime != configWriteTime && File.Exists(Config.ConfigFilePath)) {
          // nextStats is cleared so a new rate takes effect on the next tick.
          Config.Reload(); configWriteTime = writeTime; nextStats = 0f;
        }
      }
    }

    [HarmonyPatch(typeof(Chat), "SendPing")]
    static class PingSent {
      static void Postfix(Vector3 __0) {
        // Sends the ping's x and z as message type 6 once welcomed.
        Guard(delegate() { if (instance.welcomed && instance.connection != null)
            Send(instance.connection, Wire.Message(6, delegate(BinaryWriter w) {
              w.Write(__0.x); w.Write(__0.z); })); });
      }
    }

    static void Send(ZRpc rpc, byte[] bytes) { rpc.Invoke(RpcName, new object[]{new ZPackage(bytes)}); }

    void ClientTick(ZNet net) {
      // Runs only while the loaded map is the current Minimap and a local player exists.
      if (loadedMap == null || loadedMap != Minimap.instance || Player.m_localPlayer == null) return;
      ZNetPeer peer = net.GetServerPeer(); if (peer == null || !peer.IsReady()) return;
      // A new server RPC means a new session: state is cleared and the handler registered, routed
      // through Guard.
      if (connection != peer.m_rpc) { ClearClient(); connection = peer.m_rpc;
        connection.Register<ZPackage>(RpcName, delegate(ZRpc rpc, ZPackage pkg) {
          Guard(delegate() { ReceiveClient(rpc, pkg); }); }); }
      float now = Time.realtimeSinceStartup;
      if (!welcomed) { if (now >= nextHello) { nextHello = now + 2f;
        // Hello type 1 carries protocol 1 and the map texture and pixel size, which the welcome
        // must match.
        Send(connection, Wire.Message(1, delegate(BinaryWriter w) {
          w.Write(1);
          w.Write((int)SizeField.GetValue(loadedMap)); w.Write((float)PixelField.GetValue(loadedMap)); })); } return; }
      if (now >= nextStats) {
        // Interval is 1 / rate: with config 0 and a server rate of 4 that is 0.25 s, and with
        // config 10 it is 0.1 s.
        nextStats = now + 1f / (mapUpdatesPerSecond.Value == 0 ? serverUpdatesPerSecond : mapUpdatesPerSecond.Value);
        Player player = Player.m_localPlayer;
        Send(connection, Wire.Message(7, delegate(BinaryWriter w) {
          w.Write(player.GetHealth()); w.Write(player.GetMaxHealth()); w.Write(player.GetBodyArmor());
          Ship boat = Ship.GetLocalShip();
          ZNetView view = boat != null ? boat.GetComponent<ZNetView>() : null;
          bool visible = view != null && view.IsValid();
          // With no valid boat, an empty id and zero position and heading are sent.
          w.Write(visible ? view.GetZDO().m_uid.ToString() : "");
          w.Write(visible ? boat.transform.position.x : 0f);
          w.Write(visible ? boat.transform.position.z : 0f);
          w.Write(visible ? boat.transform.eulerAngles.y : 0f);
        }));
      }
      bool changed = false;
      // At most two pages per tick keeps per-frame work bounded; each set bit becomes pixel start
      // + i.
      for (int n = 0; n < 2 && incomingPages.Count > 0; n++) {
        int page = incomingPages.Keys.First(); byte[] data = incomingPages[page]; incomingPages.Remove(page);
        clientState.Merge(page, data);
        int start = page * MapState.PageBytes * 8;
        for (int i = 0; i < data.Length * 8; i++) if ((data[i / 8] & (1 << (i % 8))) != 0) {
          int pixel = start + i; changed |= ExplorePixel(loadedMap, pixel % clientState.Size, pixel / clientState.Size);
        }
      }
      if (changed) ((Texture2D)FogField.GetValue(loadedMap)).Apply();
      // At most 16 queued pins are applied per tick.
      for (int n = 0; n < 16 && incomingPins.Count > 0; n++) {
        string id = incomingPins.Keys.First(); MapPin pin = incomingPins[id]; incomingPins.Remove(id);
        ApplyPin(pin);
      }
      pinIds.Save();
      // Local scans wait for the ready message. The first pin scan also waits until the queued
      // pages and pins are drained, so server pins are bound before local pins are matched to
      // them.
      if (!readyReceived || (!initialPins && (incomingPages.Count > 0 || incomingPins.Count > 0))) return;
      var explored = (System.Collections.BitArray)ExploredField.GetValue(loadedMap);
      var others = (System.Collections.BitArray)OthersField.GetValue(loadedMap);
      for (int n = 0; n < 2; n++) {
        // Two pages per tick, round robin; bits explored by this player or by others are ORed into
        // the page, and added records whether any new bit appeared.
        int page = scanPage++ % clientState.PageCount; byte[] data = clientState.Page(page); bool added = false;
        int start = page * MapState.PageBytes * 8;
        for (int bit = 0; bit < data.Length * 8; bit++) if (explored[start + bit] || others[start + bit]) {
          byte old = data[bit / 8]; data[bit / 8] |= (byte)(1 << (bit % 8)); added |= old != data[bit / 8];
        }
        if (added) { clientState.Merge(page, data); outgoingPages.Add(page); }
      }
      // Up to four pages every 50 ms, so at most 80 pages per second.
      if (now >= nextUpload) { nextUpload = now + 0.05f;
        for (int n = 0; n < 4 && outgoingPages.Count > 0; n++) {
          int page = outgoingPages.First(); Send(connection, Wire.PageMessage(clientState, page)); outgoingPages.Remove(page);
        }
      }
      if (now >= nextPins) { nextPins = now + 0.5f; ScanPins(); }
    }

    void ReceiveClient(ZRpc rpc, ZPackage pkg) {
      // Ignores packages from an old connection and any larger than 4096 bytes.
      if (rpc != connection || pkg.Size() > 4096) return;
      using (var br = new BinaryReader(new MemoryStream(pkg.GetArray()))) {
        byte type = br.ReadByte();
        if (type == 2) {
          long world = br.ReadInt64(); int size = br.ReadInt32(); float pixel = br.ReadSingle(); float radius = br.ReadSingle();
          // The welcome must match this world and the map's texture and pixel size, and carry a
          // radius from 100 to 1000; otherwise it is ignored and the client keeps sending hellos.
          if (world != ZNet.instance.GetWorldUID() || size != (int)SizeField.GetValue(loadedMap) || pixel != (float)PixelField.GetValue(loadedMap) ||
              !MapState.Finite(radius) || radius < 100f || radius > 1000f) return;
          // Pin id memory is stored per world id and player id under the config folder.
          pinIds = new ClientPinIds(Path.Combine(new string[] { Paths.ConfigPath, "SyncedWebMap", "client",
            world.ToString(), Player.m_localPlayer.GetPlayerID().ToString(), "pins.bin" }));
          clientState = new MapState(size, pixel); serverRadius = radius; serverPlayerRadius = 0f; welcomed = true;
        } else if (!welcomed) return;
        else if (type == 9) {
          int rate = br.ReadInt32();
          // Rejects rates outside 1 to 30 and any trailing bytes.
          if (rate < 1 || rate > 30 || br.BaseStream.Position != br.BaseStream.Length) return;
          serverUpdatesPerSecond = rate; nextStats = 0f;
        }
        else if (type == 10) {
          float radius = br.ReadSingle(), player = br.ReadSingle();
          if (!MapState.Finite(radius) || radius < 100f || radius > 1000f || !MapState.Finite(player) ||
              player < 0f || player > 1000f || br.BaseStream.Position != br.BaseStream.Length) return;
          serverRadius = radius; serverPlayerRadius = player;
        }
        else if (type == 5) readyReceived = true;
        else if (type == 3) {
          int index = br.ReadInt32(), length = br.ReadInt32();
          // The index must name an existing page whose byte length matches the local page exactly.
          if (index < 0 || index >= clientState.PageCount || length != clientState.Page(index).Length) return;
          byte[] data = br.ReadBytes(length);
          if (data.Length != length) return;
          byte[] old;
          // ORing with a queued copy keeps the bits of both updates when two arrive before the
          // next drain.
          if (incomingPages.TryGetValue(index, out old)) for (int i = 0; i < length; i++) data[i] |= old[i];
          incomingPages[index] = data;
        }
        else if (type == 4) { MapPin pin = Wire.ReadPin(br);
          // Caps the queue at 10000 distinct ids; updates to an id already queued still replace
          // it.
          if (incomingPins.Count >= 10000 && !incomingPins.ContainsKey(pin.Id)) return;
          incomingPins[pin.Id] = pin; }
      }
    }
    static MapPin ReadLocal(string id, Minimap.PinData p, long revision) {
      // Names are limited to 100 characters and null becomes empty; the result is never marked
      // Deleted.
      return new MapPin { Id = id, Name = (p.m_name ?? "").Length > 100 ? p.m_name.Substring(0, 100) : p.m_name ?? "", Type = (int)p.m_type,
        X = p.m_pos.x, Y = p.m_pos.y, Z = p.m_pos.z, Checked = p.m_checked, Revision = revision };
    }

    /// <summary>
    /// Derives a repeatable id from the world id, type, x, z and name: the first 16 bytes of their
    /// SHA-256 hash, written as 32 hex digits. The same pin therefore maps to the same id across
    /// sessions; Y and checked state don't affect it.
    /// </summary>
    string ImportId(Minimap.PinData p) {
      using (var sha = SHA256.Create()) {
        byte[] fields = Wire.Message(0, delegate(BinaryWriter w) { w.Write(ZNet.instance.GetWorldUID()); w.Write((int)p.m_type); w.Write(p.m_pos.x); w.Write(p.m_pos.z); w.Write(p.m_name ?? ""); });
        byte[] hash = sha.ComputeHash(fields), id = new byte[16];
        Buffer.BlockCopy(hash, 0, id, 0, 16);
        return new Guid(id).ToString("N");
      }
    }

    void ScanPins() {
      List<Minimap.PinData> locals = LocalPins;
      var existing = new HashSet<Minimap.PinData>(locals);
      var bound = new HashSet<Minimap.PinData>(bindings.Values.Select(delegate(Binding b) { return b.Local; }));
      foreach (Minimap.PinData p in locals.ToArray()) {
        // Skips unsaved pins, types that aren't shared, and pins already bound.
        if (!p.m_save || !MapState.SharedType((int)p.m_type) || bound.Contains(p)) continue;
        // Before the first scan completes, a pin reuses the id recorded for its hash, so pins
        // synced in earlier sessions keep their ids; later new pins get fresh random ids.
        string imported = ImportId(p), id = initialPins ? Guid.NewGuid().ToString("N") : pinIds.Find(imported);
        // A local pin whose id is already bound duplicates a synced pin, so it is removed from the
        // map.
        if (bindings.ContainsKey(id)) { loadedMap.RemovePin(p); continue; }
        if (bindings.Count >= 10000) break;
        // Clears the owner and binds with revision 0, meaning not yet confirmed by the server.
        p.m_ownerID = 0; MapPin pin = ReadLocal(id, p, 0); pinIds.Remember(imported, id);
        bindings[id] = new Binding { Local = p, Last = pin };
      }
      initialPins = true;
      int budget = 16;
      // Upload pass, at most 16 pins per call; bindings waiting for an echo or already deleted are
      // skipped.
      foreach (var pair in bindings.ToArray()) {
        Binding b = pair.Value; if (b.Sent != null || b.Last.Deleted) continue;
        MapPin pin = ReadLocal(pair.Key, b.Local, b.Last.Revision); pin.Deleted = !existing.Contains(b.Local);
        // A pin that never reached the server and is now gone is just forgotten, without sending
        // anything.
        if (b.Last.Revision == 0 && pin.Deleted) { bindings.Remove(pair.Key); continue; }
        // Synced pins whose content hasn't changed since Last are not resent.
        if (b.Last.Revision != 0 && pin.Same(b.Last)) continue;
        // Records the hash of the pin's current fields, so a later session finds the same id.
        MapState.Validate(pin); pinIds.Remember(ImportId(b.Local), pair.Key); pinIds.Save();
        Send(connection, Wire.PinMessage(pin)); b.Sent = pin;
        if (--budget == 0) return;
      }
    }

    void ApplyPin(MapPin pin) {
      Binding b; bool deleted = pin.Deleted;
      // Unknown id: creates a binding and, unless the pin is a deletion, adds it to the map.
      if (!bindings.TryGetValue(pin.Id, out b)) { b = new Binding();
        bindings.Add(pin.Id, b);
        if (!deleted) b.Local = loadedMap.AddPin(new Vector3(pin.X, pin.Y, pin.Z), (Minimap.PinType)pin.Type, pin.Name, true, pin.Checked, 0L, new Splatform.PlatformUserID()); }
      else {
        // Older revisions are ignored, so late or reordered packets can't undo a newer state.
        if (b.Last != null && pin.Revision < b.Last.Revision) return;
        if (deleted) { if (b.Local != null) loadedMap.RemovePin(b.Local); }
        else if (b.Sent == null || !pin.Same(b.Sent)) {
          if (b.Local != null) loadedMap.RemovePin(b.Local);
          b.Local = loadedMap.AddPin(new Vector3(pin.X, pin.Y, pin.Z), (Minimap.PinType)pin.Type, pin.Name, true, pin.Checked, 0L, new Splatform.PlatformUserID());
        }
      }
      // Clearing Sent lets ScanPins compare the pin against this server state again.
      b.Last = pin; b.Sent = null;
      // Maps the current hash of the game pin to this id for later sessions.
      if (b.Local != null) pinIds.Remember(ImportId(b.Local), pin.Id);
    }

    void ClearClient() {
      // Removes only server-confirmed pins from the map; local pins with revision 0 stay.
      if (loadedMap != null) foreach (Binding b in bindings.Values)
        if (b.Local != null && b.Last != null && b.Last.Revision > 0) loadedMap.RemovePin(b.Local);
      if (connection != null) connection.Unregister(RpcName);
      connection = null; clientState = null; pinIds = null; welcomed = initialPins = readyReceived = false;
      // Zeroed timers make the next hello and stats go out at once.
      scanPage = 0; nextHello = nextStats = 0f; serverUpdatesPerSecond = 4;
      incomingPages.Clear(); outgoingPages.Clear(); incomingPins.Clear(); bindings.Clear();
    }

    void Stop() { ClearClient(); loadedMap = null; }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    static class Shutdown {
      static void Postfix() { Guard(delegate() { instance.Stop(); }); }
    }

    /// <summary>
    /// Clears state, then undoes all patches; instance becomes null so Guard makes any later hook
    /// do nothing.
    /// </summary>
    void OnDestroy() { Guard(Stop); if (harmony != null) harmony.UnpatchSelf(); instance = null; }

    static void Guard(Action action) {
      // Does nothing once the plugin is gone, which also covers patches that fire after shutdown.
      if (instance == null) return;
      try { action(); }
      catch (Exception ex) { instance.Logger.LogError("Map operation failed: " + ex.GetType().Name + " " + ex.Message); }
    }
  }
}
