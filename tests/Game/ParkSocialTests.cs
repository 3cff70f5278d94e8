using System.Text.Json.Nodes;
using App.Region;
using Canvas;
using MapData;
using Microsoft.Xna.Framework;
using Xunit;
using static Tests.Game.MapPeopleTests;

namespace Tests.Game;

// Park and social jobs with another player on the game-server stand-in: the walk, typed keys, notes, the name, blocks and
// refusals, the queue for a crowded map, the ban screen's timer and the request dialog's countdown (jobs 5, 6, 7, 16, 18, 20).
[Collection("Game")]
public class ParkSocialTests
{
	static ParkSocialTests() => SocialJobsTests.Listen();

	internal static GameSession Player(string token)
	{
		var s = new GameSession(Harness.Url, "token", token + Guid.NewGuid().ToString("N"));
		Assert.NotNull(SessionGapsTests.Take(s, m => m.Kind == "welcome"));
		return s;
	}

	[Fact]
	public void TheStartTileAndAClickedWalkReachTheServerAndAnotherPlayerSeesThemThere()
	{
		using var h = new Harness().Frame().Connect();
		Assert.Equal("player" + h.Session.GetPlayerId(), h.Get<string>("nickname"));
		var walker = h.Get<PathMover>("walker");
		var (x, y) = (walker.TileX, walker.TileY);
		h.Frame();
		var start = SocialJobsTests.Sent(h, "moveTo");
		Assert.Equal((x, y), ((int)start["x"], (int)start["y"]));
		var vp = h.Game.GraphicsDevice.Viewport;
		h.Call("HandleLeftClick", new Vector2(vp.Width / 2 + 96, vp.Height / 2 + 48));
		h.Frame();
		var to = SocialJobsTests.Sent(h, "moveTo");
		Assert.Equal((x + 3, y + 2), ((int)to["x"], (int)to["y"]));
		using var other = Player("walk");
		var me = Next(other, "entities").Payload.GetProperty("list").EnumerateArray().Single(e => e.GetProperty("id").GetInt32() == h.Session.GetPlayerId());
		Assert.Equal((x + 3, y + 2), (me.GetProperty("x").GetInt32(), me.GetProperty("y").GetInt32()));
	}

	[Fact]
	public void TypedLettersGoOnlyIntoTheChatFieldOrTheCaptchaAndTheCaptchaCountsDown()
	{
		using var f = new FrameHarness().Enter();
		Assert.True(f.Until(() => f.H.Get<System.Collections.IList>("jobs").Count > 0));
		f.H.Call("OpenInput");
		foreach (char c in "sdfga") f.Key(c);
		Assert.Equal("sdfga", f.H.Get<string>("inputText"));
		Assert.Null(f.Sent("changeJob", 10));
		Assert.Equal("UpperA", f.H.Get<object>("currentMode").ToString());
		f.H.Call("ClearInput");
		// The keyboard walk (labs) walks on D and switches no job.
		f.H.Call("SetFeatureEnabled", "keyboardWalk", true);
		var walker = f.H.Get<PathMover>("walker");
		int x = walker.TileX;
		f.Key('d', 0, 20);
		Assert.True(f.Until(() => walker.TileX > x && !walker.IsMoving));
		Assert.Null(f.Sent("changeJob", 10));
		f.H.Call("SetFeatureEnabled", "keyboardWalk", false);
		f.Push("captcha", new JsonObject { ["image"] = "", ["secs"] = 60, ["length"] = 4 });
		Assert.True(f.Until(() => f.H.Get<bool>("isFetching")));
		foreach (char c in "a1s2") f.Key(c);
		Assert.Equal("12", f.H.Get<string>("captchaInput"));
		Assert.Null(f.Sent("changeJob", 10));
		Assert.Equal("UpperA", f.H.Get<object>("currentMode").ToString());
		Assert.InRange(f.H.Get<float>("captchaSecondsLeft"), 0f, 59.9f);
		// Out of time: the answer is no longer sent.
		f.H.Set("captchaSecondsLeft", 0.05f);
		f.Frames(3);
		Assert.Equal(0f, f.H.Get<float>("captchaSecondsLeft"));
		foreach (char c in "34\r") f.H.Call("HandleCaptchaChar", c);
		Assert.Null(f.Sent("captcha", 10));
	}

	[Fact]
	public void AReplyInAThreadShowsAfterTheNoteItAnswersAndLeadsTheInbox()
	{
		using var h = new Harness().Connect();
		using var peer = Player("pen");
		int id = peer.GetPlayerId();
		peer.SendPeerMessage(1, h.Session.GetPlayerId(), "first");
		var inbox = h.Get<MessageInbox>("conversations");
		Assert.True(h.Pump(() => inbox.GetByPeer(id).Count == 1));
		h.Set("currentThreadId", (long)id);
		h.Get<TextEditor>("bodyInput").SetText("reply");
		h.Call("SendPeerRequest");
		Assert.True(h.Pump(() => inbox.GetByPeer(id).Count == 2));
		Assert.Equal(new[] { "first", "reply" }, inbox.GetByPeer(id).Select(m => m.Body));
		Assert.Equal("reply", inbox.GetOnePerPeer().Single(m => m.PeerNumber == id).Body);
	}

	[Fact]
	public void ABlockedPlayersChatAndNotesStopTheCardShowsTheBlockAndARefusedRequestNeverComes()
	{
		using var h = new Harness().Frame().Connect();
		using var peer = Player("rude");
		int id = peer.GetPlayerId();
		var people = h.Get<Dictionary<int, AtlasEntryInfo>>("avatarById");
		Assert.True(h.Pump(() => people.ContainsKey(id)));
		h.Call("HandleRightClick", Screen(h, people[id]));
		Assert.True(h.Get<bool>("detailOpen"));
		h.Call("SetMatchPinned", id, true);
		h.Set("detailOpen", false);
		h.Call("HandleRightClick", Screen(h, people[id]));
		Assert.False(h.Get<bool>("detailHidden"));
		Assert.True(h.Pump(() => h.Get<bool>("detailHidden")));
		peer.SendChat("blocked line");
		peer.SendPeerMessage(1, h.Session.GetPlayerId(), "blocked note");
		Assert.False(Next(peer, "mailSent").GetFlag("ok"));
		Assert.False(h.Pump(() => h.Get<LogBuffer>("messageLog").Entries().Any(e => e.Message.Contains("blocked line")), 500, true));

		using var asker = Player("ask");
		h.Call("OpenBlockPanel");
		h.Call("SetBlockOption", "blockFriend", true);
		Assert.NotNull(SocialJobsTests.Sent(h, "setBlockOption"));
		asker.SendFriendRequest(h.Session.GetPlayerId());
		Assert.False(h.Pump(() => h.Get<StatRecord>("activePanel") != null, 500));
		h.Call("SetBlockOption", "blockFriend", false);
		Assert.NotNull(SocialJobsTests.Sent(h, "setBlockOption"));
		h.Call("CloseBlockPanel");
		asker.SendFriendRequest(h.Session.GetPlayerId());
		Assert.True(h.Pump(() => h.Get<StatRecord>("activePanel") != null));
		// The dialog's "30초 후 자동 거절": the seconds run with the frames and at zero the request is refused.
		var request = h.Get<StatRecord>("activePanel");
		Assert.Equal(30f, request.Weight);
		h.Frame();
		Assert.InRange(request.Weight, 0f, 29.99f);
		request.Weight = 0.01f;
		h.Frame();
		Assert.Null(h.Get<StatRecord>("activePanel"));
		Assert.False((bool)SocialJobsTests.Sent(h, "respondToRequest")["accept"]);
	}

	[Fact]
	public void ACrowdedMapQueuesAndTheLineMovesInWhenAPlaceFrees()
	{
		using var h = new Harness().Frame().Connect();
		using var first = Player("harbor");
		first.TravelTo("00105");
		Assert.NotNull(SessionGapsTests.Take(first, m => m.Kind == "map" && m.GetText("map") == "00105"));
		h.Session.TravelTo("00105");
		Assert.True(h.Pump(() => h.Get<bool>("isInCutscene") && h.Get<string>("queuePlace") == "Harbor"));
		Assert.Equal(0, h.Get<int>("queuePosition"));
		h.Session.KeepWaiting(); // 그냥 기다릴래요
		Assert.True(h.Pump(() => h.Get<int>("queuePosition") == 1));
		// Another map meanwhile: the world shows again with the banner's place in line.
		h.Session.TravelTo("00104");
		Assert.True(h.Pump(() => !h.Get<bool>("isInCutscene") && h.Get<string>("scriptPath") == "00104"));
		Assert.Equal(1, h.Get<int>("queuePosition"));
		first.TravelTo("00103");
		Assert.True(h.Pump(() => h.Get<string>("scriptPath") == "00105" && h.Get<int>("queuePosition") == 0));
	}

	[Fact]
	public void AReportedPlayerReconnectsToTheBanScreenWhoseTimeLeftCountsDownThenLogsInAgain()
	{
		GameServer.BanSecs = 5; // the stand-in's hour, shortened
		using var h = new Harness();
		h.Set("accountToken", "banned" + Guid.NewGuid().ToString("N"));
		h.Frame().Set("termsStage", 1); // past the login screen the game's own way (as FrameHarness.Enter): no menu stays open
		h.Call("ResumeLogin");
		Assert.True(h.Pump(() => h.Get<bool>("isLoggedIn") && h.Get<bool>("isReady")));
		using var reporter = Player("report");
		reporter.Report(h.Session.GetPlayerId(), "욕설");
		Assert.True(h.Pump(() => h.Session.IsBanned(), 10000));
		Assert.False(h.Get<bool>("isReady"));
		Assert.Equal("욕설", h.Session.GetBanReason());
		double left = h.Session.GetBanSecondsLeft();
		Assert.InRange(left, 1, 5);
		Thread.Sleep(1100);
		Assert.InRange(h.Session.GetBanSecondsLeft(), 0, left - 1);
		// With the labs' idle draw skip on (its default) and no input, each frame is still drawn, so the seconds count
		// down on screen: past the second of drawing that the ban's message gave, a frame still ends in a draw.
		Assert.True((bool)h.Call("IsFeatureEnabled", "idleDrawSkip"));
		Assert.True(h.Pump(() => h.Get<float>("elapsedTime") - h.Get<float>("lastInputTime") > 1.1f, frames: true));
		for (int i = 0; i < 5; i++)
		{
			long drawn = h.Get<long>("drawEndTicks");
			Assert.NotEqual(drawn, h.Frame().Get<long>("drawEndTicks"));
		}
		// The seconds run out: the game logs in again by itself, the ban is over and the park shows.
		Assert.True(h.Pump(() => !h.Session.IsBanned() && h.Get<bool>("isReady"), 10000, frames: true));
		GameServer.BanSecs = 3600;
	}

	[Fact]
	public void AClickOnThePanelsButtonOverTheChatToggleGoesToThePanelOnly()
	{
		using var f = new FrameHarness().Enter();
		Assert.True(f.Until(() => f.H.Get<System.Collections.IList>("jobs").Count > 0));
		var v = f.Viewport;
		var (tx, ty, tw, th) = ((float, float, float, float))f.H.Call("GetChatToggleBounds", v);
		var at = new Point((int)tx + f.Px(6), (int)(ty + th / 2));
		// The job panel (DrawJobPanel: width 254, height 208 + 26, 닫기 at 12 from its left and 36 above its bottom, 26 high)
		// moved so that its 닫기 lies on the chat's toggle.
		int pw = Math.Min(f.Px(254), v.Width - f.Px(16)), ph = Math.Min(f.Px(208) + f.Px(26), v.Height - f.Px(24));
		var layout = f.H.Call("GetPanelLayout", "job");
		layout.GetType().GetField("first").SetValue(layout, new Vector2(at.X - f.Px(12) - f.Px(6) - (v.Width - pw) / 2, at.Y + f.Px(23) - ph - (v.Height - ph) / 2));
		f.H.Set("currentMode", Enum.Parse(f.H.Get<object>("currentMode").GetType(), "UpperE"));
		f.Frames(3);
		bool collapsed = f.H.Get<bool>("isChatCollapsed");
		f.Click(at.X, at.Y);
		Assert.Equal("UpperA", f.H.Get<object>("currentMode").ToString());
		Assert.Equal(collapsed, f.H.Get<bool>("isChatCollapsed"));
	}

	[Fact]
	public void AClickOnTheClubManagerOpensNoClubOfTheListUnderIt()
	{
		using var f = new FrameHarness().Enter();
		string name = "top" + f.H.Session.GetPlayerId();
		f.H.Session.CreateClub(name + "a");
		f.H.Session.CreateClub(name + "b");
		f.Push("clubPanel", new JsonObject()); // the club NPC's answer
		var clubs = f.H.Get<List<(long, string, int, bool, string)>>("clubs");
		Assert.True(f.Until(() => f.H.Get<bool>("isClubPanelOpen") && clubs.Count == 2));
		f.H.Session.OpenClub(clubs[0].Item1);
		Assert.True(f.Until(() => f.H.Get<bool>("isClubManagerOpen")));
		f.Frames(3);
		// The first row of DrawClubPanel's own club list (16 in from the panel, 134 down, 24 high), under the manager.
		var panel = f.H.Get<Rectangle>("clubPanelBounds");
		var at = new Point(panel.X + f.Px(16) + f.Px(20), panel.Y + f.Px(134) + f.Px(12));
		Assert.True(f.H.Get<Rectangle>("clubManagerBounds").Contains(at));
		GameServer.Received.Clear();
		f.Click(at.X, at.Y);
		Assert.Null(f.Sent("openClub", 20));
		Assert.True(f.H.Get<bool>("isClubManagerOpen"));
	}
}
