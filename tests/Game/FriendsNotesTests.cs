using App.Region;
using Canvas;
using Microsoft.Xna.Framework;
using MapData;
using Xunit;
using static Tests.Game.MapPeopleTests;
using static Tests.Game.ParkSocialTests;

namespace Tests.Game;

// Friends and notes (jobs 17, 18) with another player on the game-server stand-in: a request's title, the friend menu's
// favourite, move and summon; a note's unread state, its toast and a deleted
// conversation. The park's emote button (job 7).
[Collection("Game")]
public class FriendsNotesTests
{
	static FriendsNotesTests() => SocialJobsTests.Listen();


	[Fact]
	public void ARequestSaysItsKindAFavouriteFriendStaysMarkedAndMoveAndSummonTakeOneToTheOthersMapUnlessRefused()
	{
		using var h = new Harness().Frame().Connect();
		using var pal = Player("pal");
		int id = pal.GetPlayerId();
		h.Session.SendFriendRequest(id);
		pal.RespondToRequest(Next(pal, "request").Payload.GetProperty("id").GetInt64(), true);
		// A trade request is titled as one (a friend request's title is the card's 친구 신청).
		pal.SendTradeRequest(h.Session.GetPlayerId());
		Assert.True(h.Pump(() => h.Get<StatRecord>("activePanel")?.Summary == "교환 신청"));
		h.Set("activePanel", null);
		FriendEntry Pal() => h.Get<FriendList>("renderer").Friends.FirstOrDefault(f => f.UserNumber == id);
		Assert.True(h.Pump(() => Pal() is { Favorite: false }));
		// 즐겨찾기 추가: the list comes back with the friend marked, and the map's friend list (where they stand) too.
		h.Session.SetFriendFavorite(id, true);
		Assert.True(h.Pump(() => Pal() is { Favorite: true }));
		h.Session.RequestFriends();
		Assert.True(h.Pump(() => h.Get<List<(string, int, int, bool)>>("flashes").Any(f => f.Item1 == Pal()?.Name && f.Item4)));
		// 이동: to the friend's map; 소환: the friend comes to this one.
		pal.TravelTo("00104");
		Next(pal, "map");
		h.Session.MoveToFriend(id);
		Assert.True(h.Pump(() => h.Get<string>("scriptPath") == "00104"));
		h.Session.TravelTo("00103");
		Assert.True(h.Pump(() => h.Get<string>("scriptPath") == "00103"));
		h.Session.SummonFriend(id);
		Assert.Equal("00103", Next(pal, "map").GetText("map"));
		// 순간이동 거부: the move is refused.
		pal.TravelTo("00104");
		Next(pal, "map");
		pal.SetOption("blockTeleport", true);
		pal.RequestFriends();
		Next(pal, "friends"); // the refusal is in before the move
		h.Session.MoveToFriend(id);
		Assert.False(h.Pump(() => h.Get<string>("scriptPath") == "00104", 500));
	}

	[Fact]
	public void ANoteCountsAsUnreadUntilReadAndADeletedConversationStaysGone()
	{
		using var h = new Harness().Frame().Connect();
		using var pal = Player("pen");
		long id = pal.GetPlayerId();
		var inbox = h.Get<MessageInbox>("conversations");
		void Reload() { int v = inbox.GetVersion(); h.Session.RequestNotes(); Assert.True(h.Pump(() => inbox.GetVersion() > v)); }
		pal.SendPeerMessage(1, h.Session.GetPlayerId(), "hello");
		Assert.True(h.Pump(() => h.Get<int>("mailCount") == 1 && inbox.CountUnreadFrom(id) == 1));
		// Read (the thread marks it): it stays read when the inbox comes again.
		h.Call("CompleteQuestById", id);
		Reload();
		Assert.Equal(0, inbox.CountUnreadFrom(id));
		Assert.Equal(0, h.Get<int>("mailCount"));
		// Deleted (the inbox's long press): it doesn't come back.
		h.Call("DeleteConversation", id);
		Reload();
		Assert.DoesNotContain(inbox.Messages, m => m.PeerNumber == id);
	}

	[Fact]
	public void ATapOnTheEmoteButtonShowsTheEmoteAndWalksNowhere()
	{
		using var f = new FrameHarness().Enter();
		var walker = f.H.Get<PathMover>("walker");
		f.Frames(5);
		var (x, y, w, h) = ((float, float, float, float))f.H.Call("GetEmoteBounds", f.Viewport);
		f.Click((int)(x + w / 2), (int)(y + h / 2));
		Assert.Equal(f.H.Call("TranslateKey", 62), f.H.Get<object>("selectedExpression"));
		Assert.False(walker.IsMoving);
	}

	[Fact]
	public void ATapOnANotesToastOpensItsThread()
	{
		using var f = new FrameHarness().Enter();
		using var pal = Player("toast");
		f.H.Set("notificationsEnabled", true); // the settings' 알림
		pal.SendPeerMessage(1, f.H.Session.GetPlayerId(), "look");
		Assert.True(f.Until(() => !f.H.Get<Rectangle>("toastBounds").IsEmpty));
		f.Click(f.H.Get<Rectangle>("toastBounds"));
		Assert.Equal(pal.GetPlayerId(), f.H.Get<long>("currentThreadId"));
		Assert.Equal("LowerD", f.H.Get<object>("currentMode").ToString());
	}
}
