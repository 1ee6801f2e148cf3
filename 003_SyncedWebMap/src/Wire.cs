using System;
using System.IO;

namespace SyncedWebMap {
  /// <summary>
  /// The map protocol's messages: a type byte, then the fields that type carries.
  /// </summary>
  public static class Wire {
    public static byte[] Message(byte type, Action<BinaryWriter> write) {
      using (var stream = new MemoryStream()) {
        using (var w = new BinaryWriter(stream)) { w.Write(type); write(w); }
        return stream.ToArray();
      }
    }

    /// <summary>
    /// Type 3: page index, length, then the page's bytes.
    /// </summary>
    public static byte[] PageMessage(MapState state, int page) {
      byte[] data = state.Page(page);
      return Message(3, delegate(BinaryWriter w) { w.Write(page); w.Write(data.Length); w.Write(data); });
    }

    /// <summary>
    /// Type 4: a pin's fields, in the order ReadPin reads them.
    /// </summary>
    public static byte[] PinMessage(MapPin pin) {
      return Message(4, delegate(BinaryWriter w) {
        w.Write(pin.Id); w.Write(pin.Name); w.Write(pin.Type); w.Write(pin.X); w.Write(pin.Y); w.Write(pin.Z);
        w.Write(pin.Checked); w.Write(pin.Deleted); w.Write(pin.Revision); });
    }

    /// <summary>
    /// Reads what PinMessage writes after the type byte.
    /// </summary>
    public static MapPin ReadPin(BinaryReader r) {
      return new MapPin { Id = r.ReadString(), Name = r.ReadString(), Type = r.ReadInt32(), X = r.ReadSingle(), Y = r.ReadSingle(),
        Z = r.ReadSingle(), Checked = r.ReadBoolean(), Deleted = r.ReadBoolean(), Revision = r.ReadInt64() };
    }
  }
}
