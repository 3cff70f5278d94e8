using global::MapData;
using Xunit;
using static Tests.MapData.Bin;

namespace Tests.MapData;

/// <summary>
/// Tests in this collection run one at a time, because they share the static MapPaths.RootFolder
/// and the TileCache.
/// </summary>
[Collection("MapData")]
public class MapFileTests
{
	/// <summary>
	/// A 3x2 map in format major version 2. Each chunk is (tag, flag, payload). An unknown chunk
	/// with flag 0, like ZZZZ here, only adds a message, while flag 2 makes the read fail.
	/// </summary>
	static byte[] JmmMap() => Jmm(2,
		Info(3, 2, "Park"),
		("TILE", 1, Bytes(b => { b.Write(new byte[3]); for (ushort i = 0; i < 6; i++) b.H((ushort)(100 + i), (ushort)(200 + i)); })),
		("ATTR", 0, new byte[] { 9, 0, 1, 2, 3, 4, 5 }),
		("PTAG", 0, Bytes(b => { b.Write((byte)0); for (uint i = 0; i < 6; i++) b.U(i * 10); })),
		("OBJ ", 0, Bytes(b =>
		{
			b.U(2);
			// The second record puts x = 9 outside the 3-wide map, so only the first object is
			// expected back.
			b.H(0, 301, 0, 2, 1, unchecked((ushort)-4), 5, 64); b.U(0x10); b.Write((byte)2); b.Write((byte)1); b.U(77);
			b.H(0, 302, 0, 9, 0, 0, 0, 0); b.U(0); b.Write((byte)0); b.Write((byte)0);
		})),
		("RSRC", 0, Bytes(b => { b.H(1); b.S16("M"); b.Write((byte)0); b.U(0, 500, 0, 1000); })),
		("RGN ", 0, Bytes(b =>
		{
			b.U(2);
			b.U(9); b.Write((byte)4); b.Write((byte)0); b.H(0); b.S16("r"); b.H(1); b.U(0, 0, 1, 0);
			b.U(5); b.Write((byte)0); b.Write((byte)0); b.H(0); b.S16("p"); b.H(1); b.U(1, 1, 2, 1);
		})),
		("ZZZZ", 0, new byte[] { 1, 2 }));

	[Fact]
	public void ReadsJmmMapThroughEveryEntryPoint()
	{
		var dir = Dir();
		var path = Put(Path.Combine(dir, "Map00001.jmm"), JmmMap());
		Assert.True(MapDataFile.IsValidFile(path));
		var lvl = MapDataFile.Read(path, out var segs, out var msgs);
		Assert.Equal((3, 2, "Park", 42u), (lvl.Width, lvl.Height, lvl.Title, lvl.Revision));
		var c = lvl.GetCells();
		// Cells are stored row by row, so c[x, y] takes entry y*3 + x. For c[2, 1] that is 5,
		// which gives tile pair 105/205, attribute 5 and tag 50.
		Assert.Equal(new FrameRect(0, 0, 101, 201, 1, 10), c[1, 0]);
		Assert.Equal(new FrameRect(301, 0, 105, 205, 5, 50), c[2, 1]);
		var objs = lvl.Objects.GetIndicesAndRecords().ToList();
		Assert.Single(objs);
		Assert.Equal((2, 1, 77u, (short)-4, (byte)1), (objs[0].Item1, objs[0].Item2, objs[0].Item3.Extra, objs[0].Item3.OffsetX, objs[0].Item3.Variant));
		Assert.True(lvl.IsRevealed(1, 0));
		Assert.False(lvl.IsRevealed(2, 0) || lvl.IsRevealed(0, 1));
		// The region with leading value 5 comes back as a path: that value followed by its four
		// coordinates.
		Assert.Equal(new uint[] { 5, 1, 1, 2, 1 }, Assert.Single(lvl.Paths));
		Assert.Equal(("M", 1000u), (segs[0].Name, segs[0].ObjectCount));
		Assert.Contains(msgs, m => m.Contains("ZZZZ"));
		Assert.Equal(("M", 20u), MapDataFile.ResolveOffset(segs, 20, true));

		// Only Map00001.jmm exists, so a load by the .rmm name has to find the .jmm.
		Assert.Equal("Park", TileCache.LoadMap(Path.Combine(dir, "Map00001.rmm")).Title);
		// Only the cell holding the surviving object comes back. Its key is "map:x:y".
		var cell = Assert.Single(MapLoader.LoadMapCells(dir, "00001"));
		Assert.Equal(("00001:2:1", 301u), (cell.Key, cell.FileId));
	}

	[Fact]
	public void ReadsLegacyRmmMap()
	{
		var dir = Dir();
		Put(Path.Combine(dir, "Map00002.rmm"), Rmm(2, 1, new byte[] { 0xD0, 18, 0xC0, 1, 16, 0, 1, 0 }, new byte[] { 0xE0, 18, 0, 0, 0, 0, 0, 6 }));
		// Only the .rmm exists, so the .jmm name resolves to it.
		var lvl = TileCache.LoadMap(Path.Combine(dir, "Map00002.jmm"));
		Assert.Equal(("공원", 3u), (lvl.Title, lvl.Revision));
		Assert.Equal(new uint[] { 4, 1, 2, 3, 4 }, Assert.Single(lvl.Paths));
		Assert.Equal(new FrameRect(301, 0, 7, 0, 1, 2), lvl.GetCells()[0, 0]);
		Assert.Equal(new FrameRect(302, 3, 0, 0, 0, 0), lvl.GetCells()[1, 0]);
		Assert.Equal(2, lvl.Objects.GetIndicesAndRecords().Count());
		var cell = Assert.Single(MapLoader.LoadMapCells(dir, "00002"));
		Assert.Equal((0, 0, 301u), (cell.TileX, cell.TileY, cell.FileId));
	}

	[Fact]
	public void ReadsIrsSheetLstAndCsmiIndexes()
	{
		var root = Dir();
		MapPaths.RootFolder = root;
		// The cache is static and would otherwise keep sheets from an earlier root.
		TileCache.ClearCache();
		// The header word packs scale 2 from bit 16 upward.
		var irs = Irs(2u << 16 | 72u << 8, new ushort[] { 0xF800, 0x07E0 }, new ushort[] { 0x001F, 0xFFFF });
		var sheet = TileCache.LoadResource(Put(Path.Combine(root, "a.irs"), irs));
		Assert.Equal((2, 1), (sheet.GetScale(), sheet.CountTiles()));
		var t = sheet.GetTile(0);
		Assert.True(t.IsValid());
		Assert.Equal((2, 2), (t.Width, t.Height));
		// The 565 colours expand to B,G,R,A. For example 0xF800 becomes 0,0,255,255 and 0xFFFF
		// becomes opaque white.
		Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 255, 0, 255, 255, 0, 0, 255, 255, 255, 255, 255 }, t.Pixels);
		Put(Path.Combine(root, "M", "_", "T", "Tile00004.irs"), irs);
		Put(Path.Combine(root, "M", "_", "O", "Obj00004.irs"), irs);
		// Both calls must return the one cached instance.
		Assert.Same(TileCache.LoadTile("M", 4), TileCache.GetTile(4));
		Assert.NotNull(TileCache.LoadObject("M", 4));
		Assert.Null(TileCache.LoadTile("M", 5));

		var lst = TileCache.LoadLstIndex(Put(Path.Combine(root, "a.lst"), Lst(("a", 5, 5, 0), ("b", 7, 1, 3))));
		Assert.Equal(2, lst.GetCount());
		Assert.Equal((5u, 0u), (lst.Find(5).Row, lst.Find(5).Column));
		Assert.Equal(("b", 1u, 3u), (lst.Find(7).Text, lst.Find(7).Row, lst.Find(7).Column));

		var csmi = Put(Path.Combine(root, "list.gpd"), Csmi(
			(50, "obj.gpd", "", "t", new[] { new Pat(1, 2, 3, 4, 2, 11), new Pat(0, 0, 1, 1, 0, 12) }, new ushort[] { 7, 8 }),
			(60, "", new string('d', 300), "u", new[] { new Pat(0, 0, 1, 1, 0, 13) }, new ushort[0])));
		var reg = TileCache.LoadCsmiFile(csmi);
		Assert.Equal(new uint[] { 50, 60 }, reg.GetKeys().OrderBy(k => k));
		var d = reg.GetDescriptor(50, 0);
		Assert.Equal((0u, 1u, 2u, 3u, 4u, 2u, 4, 50u, "t"), (d.Frame, d.Left, d.Top, d.Right, d.Bottom, d.Kind, d.OriginY, d.Mode, d.Tags));
		Assert.Equal(new uint[] { 12 }, reg.GetDescriptor(50, 1).Links);
		Assert.Equal(new uint[] { 12 }, reg.GetIndexes(50)[0].GetGroupIds(1));
		Assert.Equal(new uint[] { 7, 8 }, reg.GetIndexes(50)[1].GetIds());
		// An entry with an empty name takes the file's name instead.
		Assert.Equal(("list.gpd", 300), (reg.GetDescriptor(60, 0).Name, reg.GetDescriptor(60, 0).Layout.Length));
		// An entry with no ids still yields index 0 holding id 0.
		Assert.Equal(new uint[] { 0 }, reg.GetIndexAt(60, 0).GetIds());
	}

	[Fact]
	public void MapReadersRejectBadHeaderVersionAndTruncation()
	{
		var dir = Dir();
		var map = JmmMap();
		// Every rejection must return null with exactly one message.
		string Read(byte[] data, string name)
		{
			var p = Put(Path.Combine(dir, name), data);
			Assert.Null(MapDataFile.Read(p, out _, out var msgs));
			return Assert.Single(msgs);
		}
		// The clone leaves the shared map intact for the checks that follow.
		var bad = (byte[])map.Clone();
		bad[1] = (byte)'X';
		Assert.Equal("jmm 헤더가 아닙니다", Read(bad, "bad.jmm"));
		Assert.False(MapDataFile.IsValidFile(Path.Combine(dir, "bad.jmm")));
		Assert.Contains("major", Read(Jmm(3, Info(1, 1, "")), "v3.jmm"));
		// Losing even the last byte must fail the read.
		Read(map[..^1], "cut.jmm");
		Assert.Contains("ZZZZ", Read(Jmm(2, Info(1, 1, ""), ("ZZZZ", 2, new byte[0])), "req.jmm"));
		Read(Jmm(2, ("TILE", 0, new byte[8])), "noinfo.jmm");

		// A .jmm that fails to read falls back to the .rmm of the same name.
		Put(Path.Combine(dir, "Map00003.jmm"), Jmm(3, Info(1, 1, "")));
		Put(Path.Combine(dir, "Map00003.rmm"), Rmm(1, 1, new byte[8]));
		Assert.Equal("공원", TileCache.LoadMap(Path.Combine(dir, "Map00003.jmm")).Title);

		var rmm = Rmm(2, 1, new byte[8], new byte[8]);
		Assert.Null(TileCache.LoadLegacyMap(Put(Path.Combine(dir, "cut.rmm"), rmm[..^1])));
		rmm[5] = (byte)'X';
		Assert.Null(TileCache.LoadLegacyMap(Put(Path.Combine(dir, "bad.rmm"), rmm)));
	}

	[Fact]
	public void IndexAndSheetReadersRejectBadHeaders()
	{
		var dir = Dir();
		// Flipping bit 0x20 alters one header byte, and each reader must then return null.
		byte[] Spoil(byte[] b, int at) { b[at] ^= 0x20; return b; }
		Assert.Null(TileCache.LoadResource(Put(Path.Combine(dir, "a.irs"), Spoil(Irs(0, new ushort[] { 1 }), 0))));
		Assert.Null(TileCache.LoadLstIndex(Put(Path.Combine(dir, "a.lst"), Spoil(Lst(("a", 1, 1, 0)), 1))));
		Assert.Null(TileCache.LoadCsmiFile(Put(Path.Combine(dir, "a.gpd"), Spoil(Csmi((1, "", "", "", new Pat[0], new ushort[0])), 5))));
	}
}
