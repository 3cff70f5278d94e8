/*
 * Holds one segment record as public mutable fields, with no behaviour or validation of its own.
 */
namespace MapData {

public sealed class SegmentRecord
{
  public uint FirstId;
  public uint LastId;
  public short OffsetX;
  public short OffsetY;
  public short Width;
  public uint Flags;
  public byte Kind;
  public byte Variant;
  public uint Extra;
}
}
