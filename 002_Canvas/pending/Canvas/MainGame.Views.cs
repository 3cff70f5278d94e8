using System;
using System.Collections.Generic;

namespace Canvas;

// Game actions the classic windows (src/Views) queue through ClassicWindowHost; each is what the HUD panel does for the same button.
public partial class MainGame
{
	internal void WithSession(Action<GameSession> action) { if (gameSession != null) action(gameSession); }

	// friend window (ContactListView), as DrawFriendMenu
	internal void DeleteContact(long no, string name) => gameSession?.BreakFriendship(no);
	internal void SetFavorite(long no, bool on) => gameSession?.SetFriendFavorite(no, on);
	internal void EditContact(long no) => gameSession?.SummonFriend(no);
	internal void RenameContact(long no) => gameSession?.MoveToFriend(no);

	// myinfo window (Views.AwardsPanel) and awardof (MainForm)
	internal void SetAwardsEnabled(bool on) => awardsOpen = on;
	internal void RefreshAwards() => gameSession?.RequestAwards();
	internal void SelectAwards() => OpenAwards();
	internal void SetAwards(List<(string Code, bool Hidden)> order) => gameSession?.SaveAwardOrder(order);

	// item window: the bag is resent while the window is shown and the inventory changed (as UpdateTradeWindow does).
	private readonly HashSet<string> itemWindowIconKeys = new();
	private int itemWindowRevision = -1;
	private void SyncItemWindow()
	{
		if (!Controls.ClassicWindowHost.IsFlagSet("item")) { itemWindowRevision = -1; itemWindowIconKeys.Clear(); return; }
		if (inventory.Revision == itemWindowRevision) return;
		itemWindowRevision = inventory.Revision;
		InventorySnapshot bag = BuildItemBag(itemWindowIconKeys);
		Controls.ClassicWindowHost.WithWindow<Views.ItemDropView>("item", w => w.ApplySnapshot(bag));
	}
}
