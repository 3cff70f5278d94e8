// Stand-in for the game's Street content pack: writes the smallest blank data the start reads, in MapData's formats.
// Three walkable maps M/Map00103-00105 (.jmm, and the .rmm PackLoader.Open looks up) of one flat placeholder tile,
// the pack M/_/tile.lst, M/_/obj.lst, M/_/T/Tile00001.irs, M/A/tile.gpd, M/A/obj.gpd, an empty C/chr.gpc, and map items' packs.
using System.IO.Compression;
using System.Text;

static class BlankStreet
{
	const int W = 32, H = 64;

	static byte[] Bytes(Action<BinaryWriter> a) { var m = new MemoryStream(); using (var w = new BinaryWriter(m)) a(w); return m.ToArray(); }
	static void S8(this BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.ASCII.GetBytes(s)); }
	static byte[] Cells(int pad, Action<BinaryWriter> cell) => Bytes(w => { w.Write(new byte[pad]); for (int i = 0; i < W * H; i++) cell(w); });
	static void Chunk(BinaryWriter w, string tag, byte[] body)
	{
		var m = new MemoryStream();
		using (var z = new ZLibStream(m, CompressionLevel.Optimal)) z.Write(body);
		byte[] stored = m.ToArray();
		w.Write(Encoding.ASCII.GetBytes(tag)); w.Write((byte)1); w.Write(body.Length); w.Write(stored.Length); w.Write(0); w.Write(stored);
	}
	static byte[] Lst(params string[] names) => Bytes(w => { w.S8("RedMoon Lst File"); w.S8(""); w.Write(0); w.Write(names.Length); for (int i = 0; i < names.Length; i++) { w.S8(names[i]); w.Write(i + 1); w.Write(i + 1); } });

	public static void Write(string street)
	{
		if (Directory.Exists(street)) Directory.Delete(street, true);
		void Put(string rel, byte[] data) { string p = Path.Combine(street, rel); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllBytes(p, data); }
		foreach (string map in new[] { "00103", "00104", "00105" })
		{
			Put($"M/Map{map}.jmm", Bytes(w =>
			{
				w.S8("JoyTalk MapData 2.0"); w.Write((ushort)2); w.Write((ushort)0); w.Write(3);
				Chunk(w, "INFO", Bytes(b => { b.Write((ushort)W); b.Write((ushort)H); b.Write(new byte[8]); b.Write(1); b.Write((ushort)4); b.Write(Encoding.ASCII.GetBytes("Park")); }));
				Chunk(w, "TILE", Cells(3, b => { b.Write((ushort)1); b.Write((ushort)0); }));
				Chunk(w, "ATTR", Cells(1, b => b.Write((byte)1)));
			}));
			Put($"M/Map{map}.rmm", Bytes(w =>
			{
				w.S8("RedMoon MapData 1.0"); w.Write(W); w.Write(H); w.S8("Park"); w.Write(1); w.Write(0);
				for (int i = 0; i < W * H; i++) w.Write(new byte[] { 0, 0, 0x40, 0, 0, 0, 1, 0 });
			}));
		}
		Put("M/_/tile.lst", Lst("tile"));
		Put("M/_/obj.lst", Lst());
		// One 64x32 frame of a flat RGB565 colour: per row op 1 (pixels), op 3 (next row); op 0 ends.
		byte[] frame = Bytes(f => { for (int y = 0; y < 32; y++) { f.Write((byte)1); f.Write(64); for (int x = 0; x < 64; x++) f.Write((ushort)0x4C49); f.Write((byte)3); } f.Write((byte)0); });
		Put("M/_/T/Tile00001.irs", Bytes(w => { w.Write(Encoding.ASCII.GetBytes("Resource File\0")); w.Write(0); w.Write(1); w.Write(26); w.Write(32 + frame.Length); w.Write(0L); w.Write(64); w.Write(32); w.Write(new byte[16]); w.Write(frame); }));
		// CSMI 2.0: tile id 1 = one pattern cropping (0,0)-(64,32) of tile.lst label 1.
		Put("M/A/tile.gpd", Bytes(w =>
		{
			w.Write(1); w.S8("CSMI File 2.0"); w.Write(1); w.Write(0L); w.S8("tile.gpd"); w.Write(0L); w.S8(""); w.S8("");
			w.Write(1); w.Write(1); foreach (int v in new[] { 0, 0, 64, 32, 0, 0, 0, 0, 0, 0, 1, 1 }) w.Write(v); w.Write(0); w.Write(0);
		}));
		Put("M/A/obj.gpd", new byte[4]);
		Put("C/chr.gpc", new byte[4]);
		// Blank placeholder sprite packs for map items (ItemRenderer.GetAtlas(kind) reads <kind>/<kind>.gpc): the billboard (kind "e",
		// frame set 52) and the starting item's art ("jm", def 1), each one frame of the tile above (<kind>/_/tile.lst, <kind>/tile/).
		foreach (var (kind, set) in new[] { ("e", 52), ("jm", 1) })
		{
			Put($"{kind}/{kind}.gpc", Bytes(w =>
			{
				w.Write(1); w.S8("CSMI File 2.0"); w.Write(set); w.Write(0L); w.S8(kind); w.Write(0L); w.S8(""); w.S8("tile");
				w.Write(1); w.Write(1); foreach (int v in new[] { 0, 0, 64, 32, 0, 0, 0, 0, 0, 0, 1, 1 }) w.Write(v); w.Write(1); w.Write(1); w.Write((ushort)0); w.Write(0);
			}));
			Put($"{kind}/_/tile.lst", Lst("tile"));
			Put($"{kind}/tile/tile00001.irs", File.ReadAllBytes(Path.Combine(street, "M/_/T/Tile00001.irs")));
		}
	}
}
