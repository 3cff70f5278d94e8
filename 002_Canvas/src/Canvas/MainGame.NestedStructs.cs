/*
 * Private nested types for MainGame: an input state enum, a per-sprite draw record with texture
 * and transform, and a quad of five coordinate pairs with a flag byte.
 */
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Canvas;

public partial class MainGame : Game
{
	/// <summary>
	/// Values are implicit and paired per letter, so each Upper member is even and the Lower member
	/// after it is odd, from UpperA = 0 to LowerG = 13.
	/// </summary>
	private enum InputState
	{
		UpperA,
		LowerA,
		UpperB,
		LowerB,
		UpperC,
		LowerC,
		UpperD,
		LowerD,
		UpperE,
		LowerE,
		UpperF,
		LowerF,
		UpperG,
		LowerG,
	}

	private struct DrawItem
	{
		public int Id;
		public int Layer;
		public AtlasFrame Sprite;
		public float Rotation;
		public bool FlipX;
		public bool FlipY;
		public int Width;
		public int Height;
		public AtlasEntryInfo Material;
		public Texture2D Texture;
		public Matrix Transform;
	}

	private struct QuadPoints
	{
		public float P1X;
		public float P1Y;
		public float P2X;
		public float P2Y;
		public float P3X;
		public float P3Y;
		public float P4X;
		public float P4Y;
		public float P5X;
		public float P5Y;
		public byte Flags;
	}
}
