using System.Collections.Generic;
using System.IO;

namespace SyncedWebMap {
  /// <summary>
  /// The saved table from a local pin's import id to the pin id it was synced under, so that a pin
  /// keeps its id across sessions.
  /// </summary>
  public sealed class ClientPinIds {
    readonly string path;
    readonly Dictionary<string, string> ids = new Dictionary<string, string>();
    bool changed;

    public ClientPinIds(string path) {
      this.path = path;
      if (!File.Exists(path)) return;
      try {
        using (var r = new BinaryReader(File.OpenRead(path)))
          for (int n = r.ReadInt32(); n > 0; n--) ids[r.ReadString()] = r.ReadString();
      }
      // An unreadable table starts empty and is written anew.
      catch (IOException) { ids.Clear(); }
    }

    /// <summary>
    /// The remembered id, else the import id itself.
    /// </summary>
    public string Find(string importId) {
      string id;
      return ids.TryGetValue(importId, out id) ? id : importId;
    }

    public void Remember(string importId, string id) {
      string known;
      if (ids.TryGetValue(importId, out known) && known == id) return;
      ids[importId] = id; changed = true;
    }

    /// <summary>
    /// Writes the table, folders included, when something changed since the last save.
    /// </summary>
    public void Save() {
      if (!changed) return;
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      using (var w = new BinaryWriter(File.Create(path))) {
        w.Write(ids.Count);
        foreach (KeyValuePair<string, string> pair in ids) { w.Write(pair.Key); w.Write(pair.Value); }
      }
      changed = false;
    }
  }
}
