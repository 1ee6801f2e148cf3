using System;

namespace SyncedWebMap {
  /// <summary>
  /// The explored bits of a Size by Size map, in pages of 1024 bytes: bit b of page p is pixel
  /// p * 8192 + b, and pixel i is x i % Size, y i / Size.
  /// </summary>
  public sealed class MapState {
    public const int PageBytes = 1024;
    public readonly int Size;
    readonly byte[] bits;

    public MapState(int size, float pixelSize) {
      if (size <= 0 || !Finite(pixelSize) || pixelSize <= 0f) throw new ArgumentOutOfRangeException(nameof(size));
      Size = size;
      bits = new byte[((long)size * size + PageBytes * 8 - 1) / (PageBytes * 8) * PageBytes];
    }

    public int PageCount { get { return bits.Length / PageBytes; } }

    /// <summary>
    /// A copy of the page's bytes.
    /// </summary>
    public byte[] Page(int index) {
      byte[] page = new byte[PageBytes];
      Buffer.BlockCopy(bits, index * PageBytes, page, 0, PageBytes);
      return page;
    }

    /// <summary>
    /// ORs the bytes into the page.
    /// </summary>
    public void Merge(int index, byte[] data) {
      if (index < 0 || index >= PageCount || data.Length > PageBytes) throw new ArgumentOutOfRangeException(nameof(index));
      for (int i = 0; i < data.Length; i++) bits[index * PageBytes + i] |= data[i];
    }

    public static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

    /// <summary>
    /// The pin types that a player places by hand.
    /// </summary>
    public static bool SharedType(int type) {
      return type >= (int)Minimap.PinType.Icon0 && type <= (int)Minimap.PinType.Icon4;
    }

    /// <summary>
    /// Throws for a pin that breaks what the client keeps: an id, a name of at most 100
    /// characters, a shared type, finite coordinates and a revision of 0 or more.
    /// </summary>
    public static void Validate(MapPin pin) {
      if (string.IsNullOrEmpty(pin.Id) || pin.Name == null || pin.Name.Length > 100 || !SharedType(pin.Type) ||
          !Finite(pin.X) || !Finite(pin.Y) || !Finite(pin.Z) || pin.Revision < 0)
        throw new ArgumentException("Invalid pin " + pin.Id);
    }
  }
}
