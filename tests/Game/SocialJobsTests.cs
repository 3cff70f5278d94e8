using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using App.Region;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Program jobs 28-38 (clubs, family, billboard, nickname, awards, voice, settings, account, language), each through the
// game's own entry method against the stand-ins.
[Collection("Game")]
public class SocialJobsTests
{
	/// <summary>
	/// The shared queue must exist before any test here calls Clear or Sent.
	/// </summary>
	static SocialJobsTests() => Listen();
	/// <summary>
	/// ??= keeps a queue another class already created, so classes in the "Game" collection share
	/// one queue and drop no messages.
	/// </summary>
	internal static void Listen() => GameServer.Received ??= new ConcurrentQueue<(int, string, JsonObject)>();

	// The next message of that kind the stand-in took from this game's player (null if none came in time).
	internal static JsonObject Sent(Harness h, string kind, int ms = 5000)
	{
		// The queue holds messages from every player on the server, so only this game's player
		// counts.
		int me = h.Session.GetPlayerId();
		// The queue is polled every 10 ms until the deadline. Each non-matching message is
		// dequeued and thrown away, so calls must ask for kinds in the order they are sent. A
		// message with no data gives an empty object, so null means only that nothing arrived in
		// time.
		for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(10))
			while (GameServer.Received.TryDequeue(out var m))
				if (m.Player == me && m.Kind == kind) return m.Data ?? new JsonObject();
		return null;
	}

	/// <summary>
	/// The queue is cleared after connecting so login traffic cannot satisfy a later Sent.
	/// </summary>
	static Harness Open() { var h = new Harness().Connect(); GameServer.Received.Clear(); return h; }
	/// <summary>
	/// [^1] is the newest log entry. This throws if the log is empty.
	/// </summary>
	static string LastNote(Harness h) => h.Get<LogBuffer>("messageLog").Entries()[^1].Message;
	/// <summary>
	/// One call per character, the way key input arrives.
	/// </summary>
	static void Type(Harness h, string method, string text) { foreach (char c in text) h.Call(method, c); }

	[Fact]
	public void ClubNpcOpensThePanelWithOwnAndPopularClubsAndAnOwnClubOpensItsManager()
	{
		using var h = new Harness().Frame().Connect();
		// The player id in the name keeps this club apart from clubs made by other players on the
		// same server.
		string name = "club" + h.Session.GetPlayerId();
		h.Session.CreateClub(name);
		MapPeopleTests.ClickNpc(h, 102);
		Assert.True(h.Pump(() => h.Get<bool>("isClubPanelOpen") && h.Get<List<(long, string, int)>>("popularClubs").Any(c => c.Item2 == name)));
		var own = h.Get<List<(long, string, int, bool, string)>>("clubs").Single(c => c.Item2 == name);
		// The creator's own row carries the owner role text.
		Assert.Equal("방장", own.Item5);
		h.Session.OpenClub(own.Item1);
		Assert.True(h.Pump(() => h.Get<bool>("isClubManagerOpen") && h.Get<long>("clubId") == own.Item1));
		// A negative closure time means no closure is scheduled. SubmitClubTimer must raise it to
		// zero or more.
		Assert.True(h.Get<bool>("isClubOwner") && h.Get<string>("clubName") == name && h.Get<float>("clubClosureTime") < 0);
		// The club manager window's own actions: appoint by nickname (trimmed), make private, schedule the closure.
		using var peer = ItemJobsTests.Peer();
		// The surrounding spaces check that the nickname is trimmed before the lookup.
		h.Call("AppointByNickname", " player" + peer.GetPlayerId() + " ");
		Assert.True(h.Pump(() => h.Get<List<(long, string)>>("subManagers").Any(s => s.Item1 == peer.GetPlayerId())));
		h.Call("SetFlag", false);
		Assert.True(h.Pump(() => !h.Get<bool>("isClubPublic")));
		h.Call("SubmitClubTimer");
		Assert.True(h.Pump(() => h.Get<float>("clubClosureTime") >= 0));
		h.Call("CloseClubPanel");
		// Closing the club panel also closes the manager window.
		Assert.False(h.Get<bool>("isClubPanelOpen") || h.Get<bool>("isClubManagerOpen"));
	}

	[Fact]
	public void FamilyNpcOpensThePanelThatProposesToTheTrimmedNameAndRefusesWithoutMarriage()
	{
		using var h = new Harness().Frame().Connect();
		// The queue is cleared before the click so the first refreshFamily found is the one the
		// NPC panel sends.
		GameServer.Received.Clear();
		MapPeopleTests.ClickNpc(h, 8);
		Assert.True(h.Pump(() => h.Get<bool>("isFamilyOpen")));
		Assert.NotNull(Sent(h, "refreshFamily"));
		h.Call("ProposeMarriage", "  bob ");
		// The proposal carries the name trimmed. The refresh after it must be read next, because
		// Sent discards what it skips.
		Assert.Equal("bob", (string)Sent(h, "propose")["name"]);
		Assert.NotNull(Sent(h, "refreshFamily"));
		h.Call("DivorceSpouse");
		Assert.Contains("결혼한 상태가 아니에요", LastNote(h));
		// A name of only spaces sends nothing. The 300 ms wait keeps the test short since no
		// message is expected.
		h.Call("ProposeMarriage", " ");
		Assert.Null(Sent(h, "propose", 300));
	}

	[Fact]
	public void BillboardTapOpensItsBoardAndCouponBroadcastsOneLine()
	{
		using var h = new Harness().Frame().Connect();
		// A click on the map's billboard (the stand-in's item of kind "e", frame set 52) opens that board.
		var scene = h.Get<ItemRenderer>("activeScene");
		Assert.True(h.Pump(() => scene.Items().Any(i => i.Kind == "e" && i.FrameSet == 52)));
		var board = scene.Items().First(i => i.Kind == "e");
		// The centre of the board's first frame is mapped through the camera matrix to the screen
		// point that gets clicked.
		h.Call("HandleLeftClick", Vector2.Transform(scene.GetFrameBounds(board, 0).Value.Center.ToVector2(), (Matrix)h.Call("GetCameraMatrix")));
		Assert.True(h.Pump(() => h.Get<bool>("boardStateLoaded")));
		Assert.Equal(board.Id.ToString(), h.Get<string>("openBoardId"));

		// Using a broadcast coupon (the stand-in's def 90): the server's answer opens the panel; sending takes the coupon.
		GameServer.Received.Clear();
		h.Session.Purchase(90, "", 1);
		var bag = h.Get<ItemStore>("inventory");
		Assert.True(h.Pump(() => bag.Items.Any(i => i.DefId == 90)));
		h.Session.UseItem(bag.Items.First(i => i.DefId == 90).Id);
		Assert.True(h.Pump(() => h.Get<bool>("isBroadcastOpen")));
		// Leading, repeated and trailing whitespace plus a newline. The sent line has them
		// collapsed and is prefixed by the coupon command.
		Type(h, "HandleBroadcastChar", " hi   there\n");
		h.Call("SendBroadcast");
		Assert.Equal("/방송쿠폰 hi there", (string)Sent(h, "chat")["text"]);
		// The panel closes as soon as the line is sent, without waiting for the coupon to be
		// taken.
		Assert.False(h.Get<bool>("isBroadcastOpen"));
		Assert.True(h.Pump(() => !bag.Items.Any(i => i.DefId == 90)));
	}

	[Fact]
	public void NicknameIsTakenOnlyWhenTheStandInAcceptsAndDecorationShopAsksForItsList()
	{
		// A new guest (started with a birth date) is asked for a nickname by the server; another player on the map sees it.
		using var peer = ItemJobsTests.Peer();
		using var h = new Harness();
		h.Set("birthDate", "1990-01-01");
		h.Connect();
		Assert.True(h.Pump(() => h.Get<bool>("isBusy3")));
		// "x" plus Enter sends no check. The field keeps "x", so the next keys make "xyz".
		Type(h, "HandleNicknameKey", "x\r");
		Assert.Null(Sent(h, "checkNickname", 300));
		Type(h, "HandleNicknameKey", "yz\r");
		Assert.True(h.Pump(() => !h.Get<bool>("isBusy3")));
		Assert.Equal("xyz", h.Get<string>("nickname"));
		// The peer must see this player's entity under the new name.
		Assert.NotNull(SessionGapsTests.Take(peer, m => m.Kind == "entity" && m.GetInt("id") == h.Session.GetPlayerId() && m.GetText("name") == "xyz"));

		h.Call("OpenShop");
		Assert.True(h.Get<bool>("isShopVisible"));
		Assert.NotNull(Sent(h, "requestNameShop"));
		// The list loads; a guest is sent to account registration and no purchase goes out.
		var rows = h.Get<System.Collections.IList>("shopItems");
		// The list is ready once there are three rows and a 30-day option. The purchase below uses
		// that 30.
		Assert.True(h.Pump(() => h.Get<bool>("hasPendingPurchase") && rows.Count == 3 && h.Get<int>("longDays") == 30));
		h.Call("TryPurchaseDecoration", rows[0], 7, 30);
		Assert.Null(Sent(h, "purchaseStart", 300));
		// A guest gets the pending flag for registration instead of a purchaseStart message.
		Assert.True(h.Get<bool>("isPurchasePending2"));
	}

	[Fact]
	public void AwardsOpenOwnThenAnothers()
	{
		using var h = Open();
		h.Call("OpenAwards");
		Assert.NotNull(Sent(h, "requestOwnAwards"));
		Assert.True(h.Get<bool>("awardsOpen"));
		h.Call("ResetSelection", h.Session.GetPlayerId());
		Assert.True(h.Pump(() => h.Get<string>("ownerName") == "player" + h.Session.GetPlayerId()));
	}

	[Fact]
	public void VoiceFramesGoThroughTheSessionAndPhotoAttachIsRefusedHere()
	{
		using var h = Open();
		// MuteSource is static and shared, so it is swapped here and restored afterwards.
		var saved = Canvas.MainGame.MuteSource;
		Canvas.MainGame.MuteSource = new MacInterop.VoiceSession();
		// The finally disables the swapped session before putting the old one back, so it stops
		// producing frames.
		try
		{
			h.Call("UpdateVoiceChat");
			Canvas.MainGame.MuteSource.DataReceived(new byte[] { 1, 2, 3 });
			Assert.NotNull(Sent(h, "audio"));
		}
		finally { Canvas.MainGame.MuteSource.SetEnabled(false); Canvas.MainGame.MuteSource = saved; }

		h.Call("AttachSessionImage");
		Assert.Contains("사진 첨부를 지원하지 않아요", LastNote(h));
		Assert.Null(Sent(h, "attachImage", 300));
	}

	[Fact]
	public void SettingsToggleTellsTheServerSlidersClampAndLogoutEndsTheSession()
	{
		using var h = Open();
		h.Call("ApplyToggleSetting", "notify", false);
		Assert.True((bool)Sent(h, "setOption")["on"]);
		h.Call("ApplySliderSetting", "uiScale", 3f);
		// 3 is above the slider's range and is clamped to 1.30.
		Assert.Equal(1.30f, h.Get<float>("uiScale"));

		// Without a pending logout, ConfirmLink leaves the session alone. After the logout
		// command, it ends it.
		h.Call("ConfirmLink");
		Assert.True(h.Get<bool>("isLoggedIn"));
		h.Call("RunCommand", "logout", "");
		h.Call("ConfirmLink");
		Assert.False(h.Get<bool>("isLoggedIn"));
	}

	[Fact]
	public void AccountDeleteReturnsToTheLoginScreenWhereANewStartIsANewPlayer()
	{
		using var h = Open();
		int before = h.Session.GetPlayerId();
		using var pal = ParkSocialTests.Player("pal");
		h.Session.SendFriendRequest(pal.GetPlayerId());
		// The request id comes from the "request" message pal receives.
		pal.RespondToRequest(MapPeopleTests.Next(pal, "request").Payload.GetProperty("id").GetInt64(), true);
		var friends = h.Get<FriendList>("renderer").Friends;
		Assert.True(h.Pump(() => friends.Count == 1));
		// This drains pal's friends message from the accept, so the next one read is the one sent
		// after the deletion.
		MapPeopleTests.Next(pal, "friends");
		h.Session.DeleteAccount();
		Assert.Equal(0, MapPeopleTests.Next(pal, "friends").Payload.GetProperty("list").GetArrayLength()); // the friend's list without the deleted account
		Assert.True(h.Pump(() => h.Get<string>("deleteResultMessage") != null));
		Assert.Contains("계정이 삭제되었어요", h.Get<string>("deleteResultMessage"));
		Assert.False(h.Get<bool>("isLoggedIn"));
		Assert.Null(h.Session);
		Assert.True(h.Get<bool>("isMenuOpen2"));
		// The login screen keeps the server address, so the birth date typed next connects to the
		// same server.
		Assert.Equal(Harness.Url, h.Get<string>("serverUrl"));
		foreach (char c in "19900101\r") h.Call("HandleTextInput", c);
		Assert.True(h.Pump(() => h.Get<bool>("isLoggedIn")));
		Assert.NotEqual(before, h.Session.GetPlayerId());
		// The same FriendList instance is reused and emptied for the new player.
		Assert.True(h.Pump(() => friends.Count == 0)); // the new login's own friends: none
	}

	[Fact]
	public void LanguagePickerSwitchesTheLocalizerAndFetchesThePack()
	{
		using var h = Open();
		// Removing the marker makes the pack count as not installed, so it must be fetched.
		File.Delete(Path.Combine(Harness.Root, "data", "lang.done")); // no pack installed yet
		// CurrentLanguage is static and is restored in the finally so other tests keep Korean.
		string before = global::MapData.Localizer.CurrentLanguage;
		try
		{
			h.Call("LoadLanguageManifest");
			h.Call("ApplyPanelChange", "ja");
			Assert.Equal("ja", h.Get<string>("currentLanguage"));
			Assert.Equal("ja", global::MapData.Localizer.CurrentLanguage);
			var packs = h.Get<Apartments.Models.LanguagePackUpdater>("connection");
			Assert.True(h.Pump(() => packs.IsInstalled("ja")));
		}
		finally { global::MapData.Localizer.CurrentLanguage = before; }
	}
}
