using System.Collections;
using App.Region;
using Canvas;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Jobs 32, 34, 35 and 37 through the game's own entry points: the billboard bid with a photo from the picker, the newcomer
// quests and the awards a praise earns, the HUD's mic and photo buttons with the photo bubble, the ad consent.
[Collection("Game")]
public class MediaQuestTests
{
	static MediaQuestTests() => SocialJobsTests.Listen();

	// MacInterop.PhotoPicker, which the start makes on macOS, asks osascript to choose a file: stubs/osascript goes first on
	// PATH and answers with a picture written here; the picker and the voice session are put back after.
	sealed class Picker : IDisposable
	{
		readonly string path = Environment.GetEnvironmentVariable("PATH");
		readonly ISnapshotSource house = MainGame.ActiveHouse;
		readonly IVisibility voice = MainGame.MuteSource;
		public Picker()
		{
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "osascript"))) dir = dir.Parent;
			Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs", "osascript") + ":" + path);
			string png = Path.Combine(Harness.Root, "photo.png");
			var rgba = new byte[16 * 16 * 4];
			for (int i = 0; i < rgba.Length; i++) rgba[i] = (byte)(i % 4 == 3 ? 255 : i * 7);
			using (var file = File.Create(png)) new StbImageWriteSharp.ImageWriter().WritePng(rgba, 16, 16, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file);
			Environment.SetEnvironmentVariable("OSASCRIPT_CHOOSE_FILE", png);
			MainGame.ActiveHouse = new MacInterop.PhotoPicker();
		}
		public void Dispose()
		{
			Environment.SetEnvironmentVariable("PATH", path);
			Environment.SetEnvironmentVariable("OSASCRIPT_CHOOSE_FILE", null);
			if (MainGame.MuteSource is { } v && v != voice) v.SetEnabled(false);
			(MainGame.ActiveHouse, MainGame.MuteSource) = (house, voice);
		}
	}

	static Point Center((float X, float Y, float W, float H) b) => new((int)(b.X + b.W / 2), (int)(b.Y + b.H / 2));
	static string LastNote(Harness h) => h.Get<LogBuffer>("messageLog").Entries()[^1].Message;

	[Fact]
	public void MicAndPhotoButtonsTakeClicksAndTheSentPhotoShowsAsABubbleThatOpensTheViewerAndExpires()
	{
		using var picker = new Picker();
		using var f = new FrameHarness(_ => MainGame.MuteSource = new MacInterop.VoiceSession()).Enter();
		var voice = MainGame.MuteSource;
		var walker = f.H.Get<global::MapData.PathMover>("walker");
		// The start applied its settings with voice left off; the mic button toggles it and does not walk.
		Assert.False(voice.IsEnabled());
		var mic = Center(((float, float, float, float))f.H.Call("GetVoiceBounds", f.Viewport));
		f.Click(mic.X, mic.Y);
		Assert.True(voice.IsEnabled());
		f.Click(mic.X, mic.Y);
		Assert.False(voice.IsEnabled());
		Assert.Equal("보이스톡 꺼짐", LastNote(f.H));
		Assert.Null(walker.TargetWorldPosition);
		// Applying a settings change (here: the microphone off) sets the microphone flag and leaves voice off.
		f.H.Call("ApplyToggleSetting", "micOff", true);
		Assert.False(voice.IsEnabled());
		Assert.False(voice.GetVisible());

		// The photo button: the picker's file goes out as the session's image; the stand-in shows it to the map.
		var photo = Center(((float, float, float, float))f.H.Call("GetPhotoBounds", f.Viewport));
		f.Click(photo.X, photo.Y);
		Assert.NotNull(f.Sent("attachImage"));
		var bubbles = f.H.Get<IDictionary>("rooms");
		int me = f.H.Session.GetPlayerId();
		object bubble = null;
		// It is drawn above the player, and its time (30 s) runs down.
		Assert.True(f.Until(() => (bubble = bubbles[me]) != null && Harness.GetOn<Rectangle>(bubble, "sourceRect") != Rectangle.Empty && Harness.GetOn<float>(bubble, "scale") < 30f));
		// The pointer over it brightens it (its hover flag); a click opens the viewer.
		var at = Harness.GetOn<Rectangle>(bubble, "sourceRect").Center;
		f.Move(at.X, at.Y);
		Assert.True(f.Until(() => Harness.GetOn<bool>(bubble, "isFlipped"), 60));
		f.Click(at.X, at.Y);
		Assert.True((bool)f.H.Call("IsViewerOpen"));
		// With no photo saver here, a tap anywhere closes the viewer.
		f.Click(f.Viewport.Width / 2, f.Viewport.Height / 2);
		Assert.False((bool)f.H.Call("IsViewerOpen"));
		// Its time running out removes it.
		bubble.GetType().GetField("scale").SetValue(bubble, 0.05f);
		Assert.True(f.Until(() => bubbles.Count == 0, 30));
	}

	[Fact]
	public void QuestsComeWithTheLoginCountWhatIsSaidAndAPraiseEarnsTheOtherPlayerItsAward()
	{
		using var f = new FrameHarness().Enter();
		var h = f.H;
		var quests = h.Get<IList>("chatLines2");
		Assert.True(f.Until(() => h.Get<bool>("questsLoaded") && quests.Count > 0));
		Assert.All(quests.Cast<object>(), q => Assert.Equal(0, Harness.GetOn<int>(q, "selectedIndex")));
		// None begun: the newcomer tutorial starts from the quest hint.
		Assert.True(f.Until(() => h.Get<int>("tutorialStep") == 0));
		// Its first step, a tap on the floor, walks and moves it on.
		f.Click(f.Viewport.Width * 3 / 4, f.Viewport.Height / 3);
		Assert.True(f.Until(() => h.Get<int>("tutorialStep") == 1));
		object Quest(string code) => quests.Cast<object>().Single(q => Harness.GetOn<string>(q, "title") == code);
		// What the player says counts toward the chat quest.
		for (int i = 0; i < 2; i++) h.Call("SubmitInputText", "hi");
		Assert.True(f.Until(() => Harness.GetOn<int>(Quest("chat"), "selectedIndex") == 2));
		Assert.False(Harness.GetOn<bool>(Quest("chat"), "isVisible"));

		// The praise on another player's card: their award counts it, and their awards open; the praise quest is done.
		using var peer = ItemJobsTests.Peer();
		h.Set("detailOpen", true);
		h.Set("selectedId", peer.GetPlayerId());
		h.Call("IgnoreMatch", peer.GetPlayerId());
		Assert.Equal(peer.GetPlayerId(), (int)f.Sent("sendPraise")["player"]);
		Assert.True(f.Until(() => h.Get<bool>("awardsOpen") && h.Get<string>("ownerName") == "player" + peer.GetPlayerId()));
		Assert.False(h.Get<bool>("detailOpen"));
		var award = h.Get<IList>("awardEntries").Cast<object>().Single();
		Assert.Equal("praise", Harness.GetOn<string>(award, "tooltip"));
		Assert.Equal(1, Harness.GetOn<int>(award, "width"));
		Assert.True(f.Until(() => Harness.GetOn<bool>(Quest("praise"), "isVisible")));
		h.Set("awardsOpen", false);

		// The banner (새내기 과제 1/4) opens the list, which draws.
		var banner = typeof(MainGame).GetMethod("TryGetQuestBanner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		object[] args = { f.Viewport, null, null };
		Assert.True(f.Until(() => (bool)banner.Invoke(f.Game, args)));
		Assert.Equal("새내기 과제 1/4", args[2]);
		f.Click((Rectangle)args[1]);
		Assert.True(h.Get<bool>("isQuestPanelOpen"));
		f.Frames(3);
	}

	[Fact]
	public void ABidWithAPickedPhotoGoesUpOnTheEmptyBoardAndTheNextBidsCompeteAboveTheStatedMinimum()
	{
		using var picker = new Picker();
		using var f = new FrameHarness().Enter();
		var h = f.H;
		// On the Market's board (the Park's stays empty for SocialJobsTests' tap), with another player there.
		using var peer = ItemJobsTests.Peer();
		peer.TravelTo("00104");
		h.Session.TravelTo("00104");
		ItemRenderer scene = null;
		Assert.True(f.Until(() => (scene = h.Get<ItemRenderer>("activeScene")).Items().Any(i => i.Kind == "e" && i.FrameSet == 52 && i.Id == 1_000_104)));
		var board = scene.Items().First(i => i.Id == 1_000_104);
		void Open()
		{
			h.Call("OpenBoard", board.Id.ToString());
			Assert.True(f.Until(() => h.Get<bool>("boardStateLoaded")));
			f.Frames(2);
		}
		// The panel's photo area and bid button, laid out as DrawBillboardPanel does.
		Rectangle Panel() => h.Get<Rectangle>("billboardPanelRect");
		Point PhotoArea() { var p = Panel(); int w = p.Width - f.Px(32f); return new(p.X + f.Px(16f) + w / 2, p.Y + f.Px(44f) + f.Px(20f) + f.Px(44f) + f.Px(4f) + f.Px(18f) + f.Px(26f) + w * 73 / 132 / 2); }
		Point BidButton() { var p = Panel(); int half = (p.Width - f.Px(32f) - f.Px(10f)) / 2; return new(p.X + f.Px(16f) + half + f.Px(10f) + half / 2, p.Bottom - f.Px(38f) - f.Px(12f) + f.Px(38f) / 2); }
		Point CloseButton() { var p = Panel(); int half = (p.Width - f.Px(32f) - f.Px(10f)) / 2; return new(p.X + f.Px(16f) + half / 2, p.Bottom - f.Px(38f) - f.Px(12f) + f.Px(38f) / 2); }
		void Bid()
		{
			f.Click(PhotoArea().X, PhotoArea().Y);
			Assert.True(f.Until(() => h.Get<string>("photoPath") != null));
			f.Click(BidButton().X, BidButton().Y);
		}

		Open();
		Assert.True(h.Get<bool>("bidGoesLiveNow")); // nothing up: a bid goes up at once
		long money = h.Get<long>("Balance");
		Bid();
		var placed = f.Sent("placeBid");
		Assert.Equal(1000L, (long)placed["bid"]);
		Assert.NotEmpty((string)placed["photo"]);
		string myName = "player" + h.Session.GetPlayerId();
		Assert.True(f.Until(() => h.Get<bool>("boardStateLoaded") && h.Get<string>("currentAdName") == myName));
		Assert.False(h.Get<bool>("bidGoesLiveNow"));
		Assert.True(h.Get<long>("auctionEndUnix") > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
		Assert.True(f.Until(() => h.Get<long>("Balance") == money - 1000));
		Assert.True(f.Until(() => h.Get<IDictionary>("cacheSlots").Contains(board.Id.ToString())));
		// The other player on the map gets it too.
		Assert.True(f.Until(() => { while (peer.TryTake(out var m)) if (m.Kind == "billboard") return m.GetText("board") == board.Id.ToString() && m.GetText("img") == (string)placed["photo"]; return false; }));

		// While it is up, bids are for the next turn: another player's 1,000 tops the board, the stated minimum rises
		// above it, and outbidding it gives their money back.
		peer.PlaceBid(board.Id.ToString(), 1000, "x", "");
		Assert.True(f.Until(() => { while (peer.TryTake(out var m)) if (m.Kind == "boardResult") return m.GetInt("ok") == 1; return false; }));
		Open();
		Assert.Equal(1000L, h.Get<long>("topBid"));
		Assert.Equal("player" + peer.GetPlayerId(), h.Get<string>("topBidderName"));
		Assert.False(h.Get<bool>("isTopBidMine"));
		long need = h.Get<long>("minBid");
		Assert.True(need > 1000);
		Assert.Equal(need, h.Get<long>("draftBid"));
		Bid();
		Assert.Equal(need, (long)f.Sent("placeBid")["bid"]);
		Assert.True(f.Until(() => h.Get<bool>("boardStateLoaded") && h.Get<bool>("isTopBidMine") && h.Get<long>("topBid") == need));

		// With the panel closed, walked up to the board (taps on the floor toward it), a tap on it shows its ad in the viewer
		// (viewedBoardId; DrawBillboardViewer keeps it while the board's picture is there) instead of the panel.
		f.Click(CloseButton().X, CloseButton().Y);
		Assert.Equal("", h.Get<string>("openBoardId"));
		var walker = h.Get<global::MapData.PathMover>("walker");
		Point At() => Vector2.Transform(scene.GetFrameBounds(board, 0).Value.Center.ToVector2(), (Matrix)h.Call("GetCameraMatrix")).ToPoint();
		for (int i = 0; i < 10 && At().Y < f.Viewport.Height / 6; i++) { f.Click(Math.Max(At().X, f.Viewport.Width / 4), f.Viewport.Height / 5); Assert.True(f.Until(() => !walker.IsMoving)); }
		f.Click(At().X, At().Y);
		f.Frames(3);
		Assert.Equal(board.Id.ToString(), h.Get<string>("viewedBoardId"));
		Assert.Equal("", h.Get<string>("openBoardId"));

		// The viewer's 입찰하기 (beside 닫기 under the picture, laid out as DrawBillboardViewer does) closes it and opens the
		// board's panel with the next turn's state: the running ad's name (지금 광고) and the deadline.
		var icon = Harness.GetOn<Microsoft.Xna.Framework.Graphics.Texture2D>(h.Get<IDictionary>("cacheSlots")[board.Id.ToString()], "icon");
		var v = f.Viewport;
		int bw = f.Px(140f), ih = (int)(icon.Height * Math.Min(3f, Math.Min((float)(v.Width - f.Px(40f)) / icon.Width, (float)(v.Height - f.Px(140f)) / icon.Height)));
		f.Click((v.Width - bw * 2 - f.Px(12f)) / 2 + bw + f.Px(12f) + bw / 2, (v.Height - ih) / 2 - f.Px(30f) + ih + f.Px(36f) + f.Px(40f) / 2);
		Assert.Equal("", h.Get<string>("viewedBoardId"));
		Assert.Equal(board.Id.ToString(), (string)f.Sent("requestBoard")["id"]);
		Assert.True(f.Until(() => h.Get<string>("openBoardId") == board.Id.ToString() && h.Get<bool>("boardStateLoaded")));
		Assert.Equal(myName, h.Get<string>("currentAdName"));
		Assert.True(h.Get<long>("adUntilUnix") > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
		Assert.True(h.Get<long>("auctionEndUnix") > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
		Assert.False(h.Get<bool>("bidGoesLiveNow"));
		Assert.Equal(need, h.Get<long>("topBid"));
	}

	[Fact]
	public void AdConsentTogglesAreKeptAndAnsweredByTheServer()
	{
		using var h = new Harness().Connect();
		h.Call("ApplyToggleSetting", "pushAd", true);
		Assert.True(h.Pump(() => h.Get<bool>("adNotifyEnabled")));
		h.Call("ApplyToggleSetting", "pushNight", true);
		Assert.True(h.Pump(() => h.Get<bool>("nightNotifyEnabled")));
		// Ads off turns the night notifications off with them.
		h.Call("ApplyToggleSetting", "pushAd", false);
		Assert.True(h.Pump(() => !h.Get<bool>("adNotifyEnabled") && !h.Get<bool>("nightNotifyEnabled")));
	}
}
