using System.Text;
using global::MapData;
using Xunit;
using static Tests.MapData.Bin;

namespace Tests.MapData;

[Collection("MapData")]
public class SpriteTests
{
	static readonly byte[] Red = { 0, 0, 255, 255 };
	static readonly byte[] RedTinted = { 0, 38, 76, 255 }; // gray 76 of pure red, tinted by (255, 128, 0)

	[Fact]
	public void LayeredSpritesComeFromPackLoaderSpriteArchiveAndResourceCache()
	{
		var root = Dir();
		MapPaths.RootFolder = root;
		TileCache.ClearCache();
		// One id (50) with two layers on line 0: frame 0 and frame 1, both cropping label 1's 1x1 red tile.
		var gpd = Csmi((50, "s", "", "spr", new[] { new Pat(0, 0, 1, 1, 0, 1), new Pat(0, 0, 1, 1, 0, 1) }, new ushort[] { 1 }));
		var lst = Lst(("a", 1, 3, 0));
		var irs = Irs(0, new ushort[] { 0xF800 });
		// The same list, labels and sheet are laid out under all four folder schemes, one per
		// entry point below.
		foreach (var (list, labels, sheet) in new[] { ("S/list.gpc", "S/_/spr.lst", "S/spr/spr00003.irs"), ("C/chr.gpc", "C/_/spr.lst", "C/spr/spr00003.irs"),
			("M/A/obj.gpd", "M/_/obj.lst", "M/_/O/Obj00003.irs"), ("M/A/tile.gpd", "M/_/tile.lst", "M/_/T/Tile00003.irs") })
		{
			Put(Path.Combine(root, list), gpd);
			Put(Path.Combine(root, labels), lst);
			Put(Path.Combine(root, sheet), irs);
		}

		var archive = SpriteArchive.Open("S", "list.gpc");
		Assert.True(archive.HasSprite(50));
		Assert.Equal(0, archive.FindFirstSprite(50));
		// The first layer comes back plain red and the second comes back tinted.
		var s = archive.Render(50, 0, ((byte)255, (byte)128, (byte)0));
		Assert.Equal(new[] { Red, RedTinted }, s.Select(x => x.Data));
		Assert.Equal((1, 1, 1f, 1), (s[1].PixelWidth, s[1].PixelHeight, s[1].Zoom, s[1].Padding));

		var palette = new PaletteState();
		palette.SetColor(1, 255, 128, 0);
		// Palette slot 1 set to the same colour must match the explicit tint.
		var r = ResourceCache.Create().RenderFrames(50, 0, false, palette);
		Assert.Equal(new[] { Red, RedTinted }, r.Select(x => x.Data));

		var pack = PackLoader.Create();
		Assert.True(pack.HasTile(50));
		// Passing true here yields both layers untinted.
		var layers = pack.GetLayers(50, 0, true);
		Assert.Equal(new[] { Red, Red }, layers.Select(x => x.Data));
		Assert.Equal(5, layers[1].Padding); // rows 4 - layer 0 + frame 1
		// A map segment numbering pack M's tiles from 1000: global tile 1050 is M's 50, with two layers.
		pack.SetSegments(new List<MapSegment> { new MapSegment { Name = "M", TileOffset = 1000, TileCount = 100 } });
		Assert.Equal(2, pack.CountFrames(1050, 0));

		var px = (byte[])Red.Clone();
		// Each channel is the grey of 76 scaled by the tint: R 76*255/255 = 76, G 76*128/255 = 38,
		// B 0. Stored as B,G,R that is 0,38,76.
		ImageEffects.ApplyHueSaturation(px, 1, 1, 255, 128, 0, 100, 100);
		Assert.Equal(RedTinted, px);
	}

	static byte[] Jcr(params byte[][] entries) => Bytes(b =>
	{
		// The layout is the fixed header string, a ushort entry count, one ushort length per
		// entry, then the payloads in the same order.
		b.Write(Encoding.ASCII.GetBytes("Welmeza #$@(RAW! #!#(!# #!TS")); b.H((ushort)entries.Length);
		foreach (var e in entries) b.H((ushort)e.Length);
		foreach (var e in entries) b.Write(e);
	});

	// Entry 0: 3x1 grey palette (index 0 is the 255,0,255 key), pixel 0 then a run of two 200s.
	// Entry 1: 1x1 with a two-colour palette stored B,G,R.
	static readonly byte[][] JcrEntries = { new byte[] { 3, 0, 1, 0, 0, 0, 0xFF, 0xFE, 200, 2, 0 }, new byte[] { 1, 0, 1, 0, 1, 2, 0, 0, 0, 30, 20, 10, 1 } };

	[Fact]
	public void ReadsJcrWithColourKeyAndRoundTripsJhd()
	{
		var dir = Dir();
		var sheet = JcrLoader.Load(Put(Path.Combine(dir, "a.jcr"), Jcr(JcrEntries)));
		Assert.Equal(2, sheet.CountFrames(0));
		// The colour-keyed index 0 comes out as fully transparent zeros.
		Assert.Equal(new byte[] { 0, 0, 0, 0, 200, 200, 200, 255, 200, 200, 200, 255 }, sheet.GetFrame(0, 0).Pixels());
		Assert.Equal(new byte[] { 10, 20, 30, 255 }, sheet.GetFrame(0, 1).Pixels());

		var path = Path.Combine(dir, "town", "house.png");
		// The .jhd sits beside the image path with only its extension changed. OpenFrame is given
		// the image path.
		Put(Path.ChangeExtension(path, ".jhd"), FrameArchive.PackArchive(path, new[] { (7, 2, 2, 1, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, new byte[] { 1, 0 }) }));
		var f = FrameArchive.OpenFrame(path, 7);
		// ScaledWidth is width 2 divided by scale 2.
		Assert.Equal((2, 2, 1, 1), (f.Scale(), f.Width(), f.Height(), f.ScaledWidth()));
		// The two 4-byte pixels come back in swapped order.
		Assert.Equal(new byte[] { 5, 6, 7, 8, 1, 2, 3, 4 }, f.Pixels());
		Assert.Null(FrameArchive.OpenFrame(path, 8));
	}

	[Fact]
	public void FrameReadersRejectBadHeadersAndTruncation()
	{
		var dir = Dir();
		var jcr = Jcr(JcrEntries);
		// Cutting 15 bytes off the payloads must make the load fail.
		Assert.Null(JcrLoader.Load(Put(Path.Combine(dir, "cut.jcr"), jcr[..^15])));
		jcr[0] = (byte)'X';
		Assert.Null(JcrLoader.Load(Put(Path.Combine(dir, "bad.jcr"), jcr)));
		var path = Path.Combine(dir, "bad.png");
		var jhd = FrameArchive.PackArchive(path, new[] { (1, 1, 1, 1, new byte[4], new byte[1]) });
		// One changed header byte must make OpenFrame return null.
		jhd[3] = 2;
		Put(Path.ChangeExtension(path, ".jhd"), jhd);
		Assert.Null(FrameArchive.OpenFrame(path, 1));
	}
}
