/*
 * Holds one record with name, layout and tag strings, a rectangle, origin, layer, kind, mode and
 * linked ids as public fields. The constructor fills all but IsSolid, Tint, Alpha, Priority and
 * Variant, which keep their defaults until assigned.
 */
using System.Collections.Generic;

namespace MapData;

public sealed class Descriptor
{
	public string Name;

	public string Layout;

	public string Tags;

	public uint Id;

	public uint Frame;

	public uint Left;

	public uint Top;

	public uint Right;

	public uint Bottom;

	public uint SizeY;

	public uint PivotX;

	public int OriginX;

	public int OriginY;

	public int Layer;

	public uint Kind;

	public uint Mode;

	public bool IsSolid;

	public int Tint;

	public int Alpha;

	public int Priority;

	public int Variant;

	public List<uint> Links;

	public Descriptor(uint id, uint frame, string name, string layout, string tags, uint left, uint top, uint right, uint bottom, uint sizeY, uint pivotX, int originX, int originY, int layer, uint kind, uint mode, List<uint> links)
	{
		Id = id;
		Frame = frame;
		Name = name;
		Layout = layout;
		Tags = tags;
		Left = left;
		Top = top;
		Right = right;
		Bottom = bottom;
		SizeY = sizeY;
		PivotX = pivotX;
		OriginX = originX;
		OriginY = originY;
		Layer = layer;
		Kind = kind;
		Mode = mode;
		Links = links;
	}

	/// <summary>
	/// The copy is shallow, so it shares the Links list with the source and adding to one list
	/// changes both.
	/// </summary>
	public object Clone()
	{
		return MemberwiseClone();
	}
}
