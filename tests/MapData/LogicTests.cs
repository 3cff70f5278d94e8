using System.Globalization;
using global::MapData;
using Navigation;
using Xunit;
using static Tests.MapData.Bin;

namespace Tests.MapData;

[Collection("MapData")]
public class LogicTests
{
	[Fact]
	public void MoverWalksAPathAroundABlockedCell()
	{
		// 5x4 cells, all open (OriginX != 0) but cell (3,2): half-columns 6 and 7 of row 2 are blocked.
		var level = new Level(5, 4);
		for (int x = 0; x < 5; x++)
			for (int y = 0; y < 4; y++)
				level.SetCell(x, y, new FrameRect(0, 0, 0, 0, x == 3 && y == 2 ? 0u : 1u, 0));
		var grid = new PathGrid(level);
		// Each cell becomes two half-columns, so 5 cells give width 10. Rows stay 4.
		Assert.Equal((10, 4), (grid.Width, grid.Height));
		Assert.True(grid.Covers(6, 2) && grid.Covers(2, 2) && !grid.Covers(5, 2));
		var mover = new PathMover();
		mover.Place(4, 2);
		mover.MoveToTile(9, 2, grid);
		var seen = new List<(int, int)>();
		// At most 200 steps of 0.05 s, so a mover that never arrives fails instead of looping
		// forever.
		for (int i = 0; i < 200 && (mover.IsMoving || !mover.IsAtTarget(-1, -1)); i++)
		{
			mover.Advance(0.05f, grid, 0, 0);
			seen.Add((mover.TileX, mover.TileY));
		}
		Assert.Equal((9, 2), (mover.TileX, mover.TileY));
		Assert.DoesNotContain(seen, t => grid.Covers(t.Item1, t.Item2));
		// Some step leaves row 2, so the path goes around the blocked cell.
		Assert.Contains(seen, t => t.Item2 != 2);
		Assert.False(mover.IsMoving);

		// With no map loaded (null) the mover still walks to its target.
		var free = new PathMover();
		free.MoveToTile(2, 0);
		// With a null grid, a single 1 s advance reaches (2,0).
		free.Advance(1f, null, 0, 0);
		Assert.Equal((2, 0), (free.TileX, free.TileY));
	}

	[Fact]
	public void LocalizerLoadsJsonAndTranslates()
	{
		var dir = Dir();
		// The loader accepts the line comment and trailing comma. The entry with an empty value is
		// not counted, so 2 load.
		File.WriteAllText(Path.Combine(dir, "en.json"), "{\n // comment\n \"안녕\": \"Hello\",\n \"{0}개\": \"{0} items\",\n \"빈\": \"\",\n}");
		try
		{
			Assert.Equal(2, Localizer.LoadLanguageFolder(dir));
			// A region tag selects the "en" pack.
			Localizer.CurrentLanguage = "en-US";
			Assert.Equal("Hello", Localizer.Translate("안녕"));
			// An empty translation falls back to the key.
			Assert.Equal("빈", Localizer.Translate("빈"));
			Assert.Equal("3 items", Localizer.TranslateFormat("{0}개", 3));
			// Key marks the argument to be translated before it is formatted in.
			Assert.Equal("Hello items", Localizer.TranslateFormat("{0}개", Localizer.Key("안녕")));
			Assert.Equal("안녕", Localizer.Localize("ko").Translate("안녕"));
		}
		finally { Localizer.CurrentLanguage = "ko"; }
		// The source language returns keys unchanged.
		Assert.Equal("안녕", Localizer.Translate("안녕"));
		Assert.Equal("Hello", Localizer.Localize("EN_gb").Translate("안녕"));
		Assert.Equal("ja", Localizer.DetectLanguage(new CultureInfo("ja-JP")));
		Assert.Equal("ko", Localizer.DetectLanguage(new CultureInfo("ko-KR")));
		// A culture without a pack falls back to "en".
		Assert.Equal("en", Localizer.DetectLanguage(new CultureInfo("fr-FR")));
	}

	[Fact]
	public void EnvelopeParsesAndWriterSerializes()
	{
		Assert.True(Envelope.TryParse("{\"s\":5,\"t\":\"chat\",\"d\":{\"n\":3,\"big\":9000000000,\"x\":\"1.5\",\"txt\":\"hi\",\"f\":\"true\",\"z\":null}}", out var e));
		// "x" and "f" are strings, yet they read as a number and a flag.
		Assert.Equal((5L, "chat", 3, 9000000000L, 1.5, "hi", true), (e.Sequence, e.Kind, e.GetInt("n"), e.GetLong("big"), e.GetDouble("x"), e.GetText("txt"), e.GetFlag("f")));
		// 9000000000 does not fit an int, so GetInt returns the default 7. A JSON null counts as
		// no value.
		Assert.Equal((7, false, true), (e.GetInt("big", 7), e.HasValue("z"), e.HasValue("n")));
		// No "t" means no kind, and parsing fails.
		Assert.False(Envelope.TryParse("{\"s\":1,\"d\":{}}", out _));
		Assert.False(Envelope.TryParse("not json", out _));

		var text = EnvelopeWriter.Serialize("move", w => { w.WriteNumber("x", 3); w.WriteString("m", "a"); });
		Assert.Equal("{\"t\":\"move\",\"d\":{\"x\":3,\"m\":\"a\"}}", text);
		Assert.Equal("{\"t\":\"ping\",\"d\":{}}", EnvelopeWriter.Serialize("ping"));
		Assert.True(Envelope.TryParse(System.Text.Encoding.UTF8.GetBytes(text), out var back));
		// Serialize writes no "s", so the sequence reads as 0.
		Assert.Equal((0L, "move", 3, "a"), (back.Sequence, back.Kind, back.GetInt("x"), back.GetText("m")));
	}

	[Fact]
	public void StyleSpecParsesColoursGradientsAndAnimation()
	{
		Assert.True(StyleSpec.Parse("color: linear-gradient(to right, red, #00f 80%); border: none; border-width: 2px; animation: hue 2s reverse", out var s, out var err), err);
		// "to right" is 90 degrees. 0.5turn below is 180.
		Assert.Equal(90f, s.Color.Angle);
		Assert.Equal(new[] { new StyleSpec.ColorStop(0f, 0xFF0000FF), new StyleSpec.ColorStop(0.8f, 0x0000FFFF) }, s.Color.Stops);
		// 0.4 is halfway between the stops at 0 and 0.8, so red and blue mix to 0x800080.
		Assert.Equal(0x800080FFu, s.Color.SampleAt(0.4f, false));
		// Past the last stop, its colour holds.
		Assert.Equal(0x0000FFFFu, s.Color.SampleAt(0.9f, false));
		Assert.Equal((true, 2, StyleSpec.AnimationKind.Hue, 2f, true), (s.BorderNone, s.BorderWidth, s.Animation, s.AnimationSeconds, s.AnimationReverse));
		Assert.True(StyleSpec.Parse("color: linear-gradient(0.5turn, red, blue)", out var turn, out _));
		Assert.Equal(180f, turn.Color.Angle);
		// ToString output must parse back to the same text.
		Assert.True(StyleSpec.Parse(s.ToString(), out var again, out _));
		Assert.Equal(s.ToString(), again.ToString());

		Assert.True(StyleSpec.TryParseColor("hsl(120, 100%, 50%)", out var green));
		Assert.True(StyleSpec.TryParseColor("#abc", out var abc));
		Assert.Equal((0x00FF00FFu, 0xAABBCCFFu), (green, abc));
		Assert.Equal(0x00FF00FFu, StyleSpec.ShiftHue(0xFF0000FF, 120));
		Assert.Equal(0x808080FFu, StyleSpec.Blend(0x000000FF, 0xFFFFFFFF, 0.5f));

		Assert.False(StyleSpec.Parse("size: 3", out _, out err));
		Assert.Contains("size", err);
		// Each of these must fail: a 100ms animation, a gradient with one colour, and a border
		// width of 4px.
		Assert.False(StyleSpec.Parse("animation: flow 100ms", out _, out _));
		Assert.False(StyleSpec.Parse("color: linear-gradient(red)", out _, out _));
		Assert.False(StyleSpec.Parse("border-width: 4px", out _, out _));
	}

	[Fact]
	public void PaletteStateSavesAndReloads()
	{
		var p = new PaletteState();
		p.SetState(7, false);
		p.SetSlot(0, 3);
		p.SetSlot(19, 999);
		p.SetColor(2, 0x12, 0x34, 0x56);
		p.SetOffsets(2, 150, 40);
		p.SetColor(5, 255, 255, 255);
		var saved = p.GetStateString();
		// The format is key,active|20 slots;20 colour entries. Entry 2 is colour 123456 plus
		// offsets 150 and 40 in hex (96, 28). Unset entries stay empty.
		Assert.Equal("7,0|3" + string.Concat(Enumerable.Repeat(",0", 18)) + ",999;,,1234569628,,,ffffff" + new string(',', 14), saved);

		var q = new PaletteState();
		q.LoadState(saved);
		Assert.Equal(saved, q.GetStateString());
		Assert.Equal((7, false, 3, 999), (q.StateKey(), q.IsActive(), q.GetSlot(0), q.GetSlot(19)));
		Assert.Equal(((byte)0x12, (byte)0x34, (byte)0x56), q.GetColor(2));
		Assert.Equal((150, 40), q.GetOffsets(2));
		q.ClearSlot(2);
		Assert.Null(q.GetColor(2));
		Assert.DoesNotContain("123456", q.GetStateString());

		// An unreadable string resets to the default state.
		q.LoadState("junk");
		Assert.Equal(new PaletteState().GetStateString(), q.GetStateString());
	}
}
