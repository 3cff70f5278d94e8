using System;
using System.Collections.Generic;
using Apartments.Models;
using Controls;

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

	// HUD windows opened as classic windows: their content is pushed while the window is shown (flag set) and the data changed,
	// through the friend list and the builders MainGame already has (BuildCurrentItemBag, BuildPlayerProfile, BuildRoomData, BuildMinimap).
	private int itemWindowRevision = -1;
	private int friendWindowVersion = -1;
	private string myInfoWindowKey, jobWindowKey;
	private void SyncHudWindows()
	{
		if (!ClassicWindowHost.IsFlagSet("friend")) friendWindowVersion = -1;
		else if (renderer.GetVersion() != friendWindowVersion)
		{
			friendWindowVersion = renderer.GetVersion();
			var list = new List<Contact>(renderer.Friends.Count);
			foreach (var f in renderer.Friends) list.Add(new Contact(f.UserNumber, f.Name, f.Online, f.Favorite));
			ClassicWindowHost.WithWindow<Views.ContactListView>("friend", w => w.SetContacts(list));
		}
		if (!ClassicWindowHost.IsFlagSet("item")) { if (itemWindowRevision != -1) bagIconKeys.Clear(); itemWindowRevision = -1; }
		else if (inventory.Revision != itemWindowRevision)
		{
			itemWindowRevision = inventory.Revision;
			InventorySnapshot bag = BuildCurrentItemBag();
			ClassicWindowHost.WithWindow<Views.ItemDropView>("item", w => w.ApplySnapshot(bag));
		}
		if (!ClassicWindowHost.IsFlagSet("myinfo")) myInfoWindowKey = null;
		else
		{
			PlayerProfile profile = BuildPlayerProfile(out string key);
			if (key != myInfoWindowKey) { myInfoWindowKey = key; ClassicWindowHost.WithWindow<Views.AwardsPanel>("myinfo", w => w.ApplySnapshot(profile)); }
		}
		if (!ClassicWindowHost.IsFlagSet("job")) jobWindowKey = null;
		else
		{
			JobSnapshot jobs = BuildRoomData();
			string key = currentJobId + "|" + string.Join(",", jobs.Owned) + "|" + string.Join(",", jobs.Order);
			if (key != jobWindowKey) { jobWindowKey = key; ClassicWindowHost.WithWindow<Views.LevelSelectPanel>("job", w => w.LoadSnapshot(jobs)); }
		}
		if (ClassicWindowHost.IsFlagSet("map"))
		{
			MinimapData map = BuildMinimap();
			ClassicWindowHost.WithWindow<Views.MapWindow>("map", w => w.ApplyState(map));
		}
	}
}
