using App.Region;
using Xunit;

namespace Tests.Game;

// The openers joined to the slash commands: warehouse (server-side, guests refused), family, clubs, pet.
[Collection("Game")]
public class OpenersTests
{
	[Fact]
	public void TheWarehouseRefusesAGuestAndKeepsAMembersItemThroughStoreMoveAndRetrieve()
	{
		using var guest = new Harness().Connect();
		guest.Call("HandleChatCommand", "/창고");
		Assert.True(guest.Pump(() => guest.Get<LogBuffer>("messageLog").Entries().Any(e => e.Message.Contains("게스트는 창고"))));
		Assert.False(guest.Get<bool>("isFilterActive"));
		using var member = new Harness();
		member.Set("cyh", "account-token");
		member.Connect().Call("HandleChatCommand", "/창고");
		var (bag, box) = (member.Get<ItemStore>("inventory"), member.Get<Dictionary<int, Item>>("plotsById"));
		Assert.True(member.Pump(() => member.Get<bool>("isFilterActive") && member.Get<string>("activeFilter") == "bank" && member.Get<int>("slotCount") == 20 && bag.Items.Count > 0));
		long id = bag.Items.First().Id;
		member.Call("StoreItemInWarehouse", id, 3);
		Assert.True(member.Pump(() => box.TryGetValue(3, out var it) && it.Id == id && !bag.Items.Any(i => i.Id == id)));
		member.Call("MoveWarehouseItem", 3, 5);
		Assert.True(member.Pump(() => box.ContainsKey(5) && !box.ContainsKey(3)));
		member.Call("RetrieveWarehouseItem", 5, -1);
		Assert.True(member.Pump(() => box.Count == 0 && bag.Items.Any(i => i.Id == id)));
	}

	[Fact]
	public void ThePetCommandOffersTheEggThenShowsThePaidForPetsInfo()
	{
		using var h = new Harness().Connect();
		h.Call("HandleChatCommand", "/펫");
		Assert.True(h.Pump(() => h.Get<bool>("isWardrobeOpen") && h.Get<long>("hatchPrice") == 5000 && h.Get<ItemStore>("inventory").Items.Count > 0));
		long money = h.Get<long>("Balance");
		h.Session.A(1, "Kiyu");
		// The adoption's answer alone: the money drops and the egg's info takes the form's place.
		Assert.True(h.Pump(() => h.Get<long>("Balance") == money - 5000 && !h.Get<bool>("isWardrobeOpen") && h.Get<bool>("isMainOpen")));
		Assert.True(h.Get<string>("nickname2") == "Kiyu" && h.Get<int>("petHatchSecondsLeft") == 3600 && h.Get<bool>("isOwned"));
	}
}
