using App.Region;
using Xunit;

namespace Tests.Game;

// The openers joined to the slash commands: warehouse (server-side, guests refused); its retrieve is in ClassicWindowTests, the pet in FrameJobsTests.
[Collection("Game")]
public class OpenersTests
{
	[Fact]
	public void TheWarehouseRefusesAGuestAndKeepsAMembersItemThroughStoreAndMove()
	{
		// Without an account token the session is a guest's.
		using var guest = new Harness().Connect();
		guest.Call("HandleChatCommand", "/창고");
		Assert.True(guest.Pump(() => guest.Get<LogBuffer>("messageLog").Entries().Any(e => e.Message.Contains("게스트는 창고"))));
		Assert.False(guest.Get<bool>("isFilterActive"));
		using var member = new Harness();
		// The token must be set before Connect for the session to count as a member.
		member.Set("accountToken", "account-token");
		member.Connect().Call("HandleChatCommand", "/창고");
		var (bag, box) = (member.Get<ItemStore>("inventory"), member.Get<Dictionary<int, Item>>("plotsById"));
		Assert.True(member.Pump(() => member.Get<bool>("isFilterActive") && member.Get<string>("activeFilter") == "bank" && member.Get<int>("slotCount") == 20 && bag.Items.Count > 0));
		long id = bag.Items.First().Id;
		member.Call("StoreItemInWarehouse", id, 3);
		// The stored item must appear in warehouse slot 3 and leave the bag.
		Assert.True(member.Pump(() => box.TryGetValue(3, out var it) && it.Id == id && !bag.Items.Any(i => i.Id == id)));
		member.Call("MoveWarehouseItem", 3, 5);
		// The move frees slot 3 and fills slot 5.
		Assert.True(member.Pump(() => box.ContainsKey(5) && !box.ContainsKey(3)));
	}
}
