using System.Collections;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using App.Region;
using Canvas;
using Concentus;
using Concentus.Enums;
using MacInterop;
using Xunit;

namespace Tests.Game;

// No sound card here: OpenAL Soft's null output, set before any test opens OpenAL (as tests/Support does).
static class NullAudio
{
	[System.Runtime.InteropServices.DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
	/// <summary>
	/// A module initializer runs before any test code in this assembly, so the variable is set
	/// before OpenAL first opens.
	/// </summary>
	[System.Runtime.CompilerServices.ModuleInitializer] internal static void Set() { if (OperatingSystem.IsLinux()) setenv("ALSOFT_DRIVERS", "null", 1); }
}

// The session's dispatch of the stand-in's replies: purchase/charge results, account link, junk dealer, trade, clubs,
// family, voice, photos, outskirts, pets, captcha.
[Collection("Game")]
public class SessionGapsTests
{
	static SessionGapsTests() => GameServer.Received ??= new ConcurrentQueue<(int, string, JsonObject)>();

	/// <summary>
	/// Ready once the inventory has arrived.
	/// </summary>
	static Harness Open(Harness h = null) { h = (h ?? new Harness()).Connect(); Assert.True(h.Pump(() => Bag(h).Items.Count > 0)); return h; }
	static ItemStore Bag(Harness h) => h.Get<ItemStore>("inventory");
	static void Push(Harness h, string kind, JsonObject d) => Harness.Server.Push(h.Session.GetPlayerId(), kind, d).Wait();
	static bool Has(object dictionary, int key) => ((IDictionary)dictionary).Contains(key);
	internal static global::MapData.Envelope? Take(GameSession s, Func<global::MapData.Envelope, bool> ok)
	{
		// Non-matching messages are dropped while searching.
		for (var end = DateTime.Now.AddSeconds(5); DateTime.Now < end; Thread.Sleep(10)) while (s.TryTake(out global::MapData.Envelope m)) if (ok(m)) return m;
		return null;
	}
	static void Fund(int player, long bn) { object p = ((IDictionary)Harness.GetOn<object>(Harness.Server, "players"))[player]; p.GetType().GetField("Money").SetValue(p, bn); }

	[Fact]
	public void PurchaseReplyEndsThePendingPurchaseAndAnUnansweredOneTimesOutInTheFrame()
	{
		using var h = Open(new Harness().Frame());
		MapPeopleTests.ClickNpc(h, 0, "npc2"); // the script NPC opens its shop
		Assert.True(h.Pump(() => h.Get<object>("currentMode").ToString() == "LowerF" && h.Get<IList>("catalogEntries").Count == 1));
		long listing = Harness.GetOn<long>(h.Get<IList>("catalogEntries")[0], "itemId");
		h.Call("OpenListing", listing);
		h.Call("BuyItem", listing, 1);
		Assert.NotEqual(0L, h.Get<long>("pendingPurchaseRequest"));
		// 9,900 is the 10,000 starting balance less 100 for the item, with the item now in the
		// bag.
		Assert.True(h.Pump(() => h.Get<long>("pendingPurchaseRequest") == 0L && h.Get<long>("Balance") == 9900 && Bag(h).Items.Any(i => i.DefId == 90)));
		h.Set("pendingPurchaseRequest", 99L);
		// Started 16,000 ms ago, past the purchase timeout. No reply will come, so only the frame
		// loop can clear it, hence frames: true.
		h.Set("purchaseStartedAt", Environment.TickCount64 - 16000);
		Assert.True(h.Pump(() => h.Get<long>("pendingPurchaseRequest") == 0L, frames: true));
	}

	[Fact]
	public void OnlyAnAccountWithATokenIsLinked()
	{
		using var guest = new Harness().Connect();
		Assert.True((bool)guest.Call("IsGuestAccount"));
		using var member = new Harness();
		member.Set("accountToken", "account-token");
		member.Connect();
		Assert.False((bool)member.Call("IsGuestAccount"));
	}

	[Fact]
	public void JunkDealerQuotesThePriceAndOnlyTheSaleSells()
	{
		using var h = Open();
		long id = Bag(h).Items.First().Id;
		h.Call("BeginSelling");
		h.Call("ToggleWatch", id);
		// 50 is the quoted sale; the item stays in the bag until the sale is sent.
		Assert.True(h.Pump(() => h.Get<long>("pendingSaleId") == 50));
		Assert.Contains(Bag(h).Items, i => i.Id == id);
		h.Call("SendWatchList");
		// After the sale the item is gone and the pending sale is -1.
		Assert.True(h.Pump(() => !Bag(h).Items.Any(i => i.Id == id) && h.Get<long>("pendingSaleId") == -1));
	}

	[Fact]
	public void AnAcceptedTradeRequestOpensTheTradeShowsTheOfferAndBothConfirmsExchange()
	{
		using var h = Open();
		using var peer = ItemJobsTests.Peer();
		long id = Bag(h).Items.First().Id;
		peer.SendTradeRequest(h.Session.GetPlayerId());
		Assert.True(h.Pump(() => h.Get<StatRecord>("activePanel")?.Caption == "player" + peer.GetPlayerId()));
		long ask = h.Get<StatRecord>("activePanel").Id;
		// A wrong request id is ignored and the panel stays.
		h.Call("ResolveOffer", ask + 1, true);
		Assert.NotNull(h.Get<StatRecord>("activePanel"));
		h.Call("ResolveOffer", ask, true);
		Assert.Null(h.Get<StatRecord>("activePanel"));
		Assert.True(h.Pump(() => h.Get<MatchState>("Session")?.PartnerId == peer.GetPlayerId()));
		Assert.Equal("UpperD", h.Get<object>("currentMode").ToString());
		h.Call("AddCompareItem", id);
		// The peer offers 300 BN and no items.
		peer.SendTradeOffer("", 300);
		Assert.True(h.Pump(() => h.Get<MatchState>("Session").MyItems.Count == 1 && h.Get<MatchState>("Session").PartnerBn == 300));
		h.Call("RequestCharge");
		Assert.True(h.Pump(() => h.Get<long>("chargeStartedAt") == 0L && h.Get<MatchState>("Session").MyLock));
		peer.RequestChargeInfo();
		// The exchange clears the trade, removes the item and leaves 10,000 + 300 = 10,300.
		Assert.True(h.Pump(() => h.Get<MatchState>("Session") == null && !Bag(h).Items.Any(i => i.Id == id) && h.Get<long>("Balance") == 10300));
	}

	[Fact]
	public void MarriageChildAndDivorceShowInTheFamily()
	{
		using var h = Open();
		using var peer = ItemJobsTests.Peer();
		Fund(h.Session.GetPlayerId(), 150000); // the proposer pays the 100,000 BN registration
		// The padded name must still match the peer.
		h.Call("ProposeMarriage", " player" + peer.GetPlayerId() + " ");
		peer.RespondToRequest(Take(peer, m => m.Kind == "request").Value.GetLong("id"), true);
		Assert.True(h.Pump(() => h.Get<object>("currentFamily") is { } f && Harness.GetOn<string>(f, "Description") == "player" + peer.GetPlayerId() && h.Get<long>("Balance") == 50000));
		h.Call("AddChild", "kid");
		Assert.True(h.Pump(() => Harness.GetOn<List<string>>(h.Get<object>("currentFamily"), "Tags").Contains("kid")));
		h.Call("DivorceSpouse");
		Assert.True(h.Pump(() => h.Get<object>("currentFamily") == null));
	}

	[Fact]
	public void AVoiceFrameFromAPlayerOnTheMapIsDecodedForThatPlayer()
	{
		// Restored in finally so later tests keep their own mute source.
		var before = MainGame.MuteSource;
		var voice = new VoiceSession();
		voice.SetEnabled(true);
		Assert.False(voice.IsPinned()); // no microphone here: listen only
		MainGame.MuteSource = voice;
		try
		{
			// An earlier game's Dispose may have shut MonoGame's sound down (the program has one game); start it again.
			typeof(Microsoft.Xna.Framework.Audio.SoundEffect).Assembly.GetType("Microsoft.Xna.Framework.Audio.OpenALSoundController")
				.GetMethod("EnsureInitialized", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
			using var h = Open();
			using var peer = ItemJobsTests.Peer();
			var packet = new byte[4000];
			// 960 samples at 48 kHz is one 20 ms mono frame.
			var tone = new short[960];
			for (int i = 0; i < tone.Length; i++) tone[i] = (short)(8000 * Math.Sin(i / 5.0));
			int n = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_VOIP).Encode(tone, 960, packet, packet.Length);
			peer.SendAudio(packet[..n]);
			Assert.True(h.Pump(() => Has(Harness.GetOn<object>(voice, "decoders"), peer.GetPlayerId())));
			// The tone peaks at 8,000; Opus is lossy, so the decoded peak is only required to fall
			// between 4,000 and 12,000.
			Assert.InRange(Harness.GetOn<short[]>(voice, "decodeBuffer").Take(960).Max(s => Math.Abs((int)s)), 4000, 12000);
		}
		finally { voice.SetEnabled(false); MainGame.MuteSource = before; }
	}

	[Fact]
	public void APhotoIsShownToThePlayersOnTheMap()
	{
		using var h = Open();
		using var peer = ItemJobsTests.Peer();
		peer.AttachImage("iVBORw0KGgo=", "", "", "");
		Assert.True(h.Pump(() => Has(h.Get<object>("rooms"), peer.GetPlayerId())));
	}

	[Fact]
	public void OutskirtsListTheHousesPlayersMovedIntoAndSendTheChosenOneAndPropertySaleNeedsABuyer()
	{
		using var h = Open();
		using var peer = ItemJobsTests.Peer();
		peer.MoveHouse();
		// Gives the peer's move time to reach the server before this player looks at the
		// outskirts.
		Thread.Sleep(200);
		h.Session.EnterBuilding(1);
		Assert.True(h.Pump(() => h.Get<bool>("isVisitActive") && h.Get<IList>("bubbles").Count > 0));
		h.Call("SetBoardTarget", (long)peer.GetPlayerId());
		Assert.Equal(peer.GetPlayerId(), (long)SocialJobsTests.Sent(h, "visitHouse")["id"]);
		Assert.False(h.Get<bool>("isVisitActive"));
		// The owner at their own house is offered the sale; handing it to the peer leaves only the peer's house listed.
		h.Session.MoveHouse();
		h.Session.EnterBuilding(1);
		Assert.True(h.Pump(() => h.Get<bool>("isVisitActive")));
		h.Call("SetBoardTarget", (long)h.Session.GetPlayerId());
		Assert.True(h.Pump(() => h.Get<bool>("isBuyerPickerOpen") && Has(h.Get<object>("avatarById"), peer.GetPlayerId())));
		Assert.Equal(1000, h.Get<long>("transferTax"));
		h.Call("ConfirmTransfer");
		// Confirming before a buyer is picked is refused with a message naming the buyer.
		Assert.Contains("구매자", h.Get<LogBuffer>("messageLog").Entries()[^1].Message);
		h.Call("SetSelectedTab", peer.GetPlayerId());
		Assert.False(h.Get<bool>("isBuyerPickerOpen"));
		h.Session.EnterBuilding(1);
		Assert.True(h.Pump(() => h.Get<bool>("isVisitActive")));
		// After the hand-over only the peer's house is listed.
		Assert.Contains("No = " + peer.GetPlayerId(), Assert.Single(h.Get<IList>("bubbles")).ToString());
	}

	[Fact]
	public void TheHundredthActionBringsACaptchaWhereAWrongCodeCostsATryAndTheRightOneClosesIt()
	{
		using var h = Open(new Harness().Frame());
		// 100 moves reach the captcha threshold; the x cycles through 0–4 so each call goes to a
		// different tile than the last.
		for (int i = 0; i < 100; i++) h.Session.MoveTo(i % 5, 1);
		Assert.True(h.Pump(() => h.Get<bool>("isFetching")));
		Assert.NotNull(h.Get<object>("captchaImage"));
		Assert.Equal(4, h.Get<int>("captchaLength"));
		// The code drawn in the image (the player reads it): the stand-in's code for this captcha.
		object me = ((IDictionary)Harness.GetOn<object>(Harness.Server, "players"))[h.Session.GetPlayerId()];
		// The wrong code is chosen so that it never equals the right one.
		string code = (string)me.GetType().GetField("Captcha").GetValue(me), wrong = code == "0000" ? "1111" : "0000";
		void Type(string s) { foreach (char c in s) h.Call("HandleCaptchaChar", c); }
		// A letter in the middle is ignored, and Enter after three digits sends nothing.
		Type(wrong[..2] + "a" + wrong[2] + "\r");
		Assert.Null(SocialJobsTests.Sent(h, "captcha", 300));
		// The fourth digit completes the code, so Enter now sends the wrong code as typed.
		Type(wrong[3] + "\r");
		Assert.Equal(wrong, (string)SocialJobsTests.Sent(h, "captcha")["code"]);
		Assert.True(h.Pump(() => h.Get<bool>("captchaWrong")));
		Assert.Equal(2, h.Get<int>("captchaTriesLeft"));
		Type(code + "\r");
		Assert.True(h.Pump(() => !h.Get<bool>("isFetching")));
	}
}
