using System.Collections;
using App.Region;
using Xunit;

namespace Tests.Game;

// Family (job 30) as a user meets it against the game-server stand-in: what each of the panel's purchases costs.
[Collection("Game")]
public class SocialSweepTests
{
	static void Fund(int player, long bn) { object p = ((IDictionary)Harness.GetOn<object>(Harness.Server, "players"))[player]; p.GetType().GetField("Money").SetValue(p, bn); }
	static bool HasRoom(Harness h) => h.Get<object>("currentFamily") is { } f && Harness.GetOn<bool>(f, "isActive");

	[Fact]
	public void TheFamilyRoomCostsItsTenMillionBnAndIsRefusedWhenShort()
	{
		using var h = new Harness().Connect();
		using var peer = ItemJobsTests.Peer();
		Fund(h.Session.GetPlayerId(), 150000);
		h.Call("ProposeMarriage", "player" + peer.GetPlayerId());
		peer.RespondToRequest(SessionGapsTests.Take(peer, m => m.Kind == "request").Value.GetLong("id"), true);
		Assert.True(h.Pump(() => h.Get<object>("currentFamily") != null && h.Get<long>("Balance") == 50000));
		h.Call("CreateFamilyRoom");
		Assert.True(h.Pump(() => h.Get<LogBuffer>("messageLog").Entries().Any(e => e.Message.Contains("BN이 부족"))));
		Assert.False(HasRoom(h));
		Fund(h.Session.GetPlayerId(), 10050000);
		h.Call("CreateFamilyRoom");
		Assert.True(h.Pump(() => HasRoom(h) && h.Get<long>("Balance") == 50000));
	}
}
