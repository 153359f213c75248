using System.Collections.Generic;
using UnityEngine;

namespace ConveyorBelts;

/// The riders in one package, so they can be rebuilt from it alone.
///
/// Each keeps its id, its place on the way, whether it turned, whether it
/// was moving, where it came from when known, and its item data.
internal static class Snapshot
{
  /// <summary>
  /// Read refuses any package whose version differs.
  /// </summary>
  private const int Version = 1;
  private const byte Turned = 1;
  private const byte HasFrom = 2;
  private const byte Moving = 4;
  /// <summary>
  /// Saved so items are read back in the same format they were written in.
  /// </summary>
  internal const byte ItemFormat = 109;

  internal static byte[] Write(long stamp,
    List<Runs.Record> records)
  {
    var pkg = new ZPackage();
    pkg.Write(Version);
    pkg.Write(stamp);
    pkg.Write(ItemFormat);

    pkg.Write(records.Count);
    foreach (var record in records)
    {
      pkg.Write(record.Id);
      // Place is kept to thousandths in a ushort, so 1.2345 is stored as 1235 and any value is
      // clamped to 0..65.535.
      pkg.Write((ushort)Mathf.Clamp(
        Mathf.RoundToInt(record.Place * 1000f), 0, ushort.MaxValue));
      // Only path 1 survives as the turned flag; any other path reads back as 0.
      bool turned = record.Path == 1;
      bool hasFrom = !record.From.IsNone();
      pkg.Write((byte)((turned ? Turned : 0) |
        (hasFrom ? HasFrom : 0) |
        (record.Moving ? Moving : 0)));
      // The sender is written only when known, and read only when its flag is set.
      if (hasFrom) pkg.Write(record.From);
      record.Data.Save(pkg);
    }
    return pkg.GetArray();
  }

  internal static bool Read(byte[] data, out long stamp,
    List<Runs.Record> records)
  {
    stamp = 0;
    records.Clear();
    // Too short to hold even the version.
    if (data == null || data.Length < 4) return false;

    var pkg = new ZPackage(data);
    if (pkg.ReadInt() != Version) return false;
    stamp = pkg.ReadLong();
    var format = (global::Version.Item)pkg.ReadByte();

    int count = pkg.ReadInt();
    for (int i = 0; i < count; i++)
    {
      var record = new Runs.Record
      {
        Id = pkg.ReadInt(),
        Place = pkg.ReadUShort() / 1000f
      };
      byte flags = pkg.ReadByte();
      record.Path = (flags & Turned) != 0 ? 1 : 0;
      record.Moving = (flags & Moving) != 0;
      record.From = (flags & HasFrom) != 0 ? pkg.ReadZDOID() : default;
      record.Data = new ItemDrop.ItemData();
      // Item data must be read in exactly the order it was written, since ids, places and flags
      // are interleaved with it.
      record.Prefab = ItemDrop.ItemData.Load(pkg, record.Data, format);
      records.Add(record);
    }
    return true;
  }
}
