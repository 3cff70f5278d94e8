using Xunit;

namespace Tests.Game;

// Settings the server keeps across logins (program job 37: settings).
[Collection("Game")]
public class SettingsKeptTests
{
	[Fact]
	public void AdNoticeChoiceComesBackAtTheNextLogin()
	{
		using (var h = new Harness().Frame().Connect())
		{
			h.Call("ToggleAdsOptIn");
			Assert.True(h.Pump(() => h.Get<bool>("adNotifyEnabled")));
		}
		// A fresh Harness is a new login, so the flag can only read true here if the server kept
		// the earlier choice.
		using (var h = new Harness().Frame().Connect())
		{
			Assert.True(h.Pump(() => h.Get<bool>("adNotifyEnabled")), "the choice is not kept");
			h.Call("ToggleAdsOptIn");
			Assert.True(h.Pump(() => !h.Get<bool>("adNotifyEnabled")));
		}
	}

	[Fact]
	public void ALabsSwitchIsKeptByTheServerAndComesBackAtTheNextStart()
	{
		using (var h = new Harness().Frame())
		{
			h.Set("accountToken", "labs-token"); // a member's sign-in
			h.Connect();
			Assert.True(h.Pump(() => h.Get<bool>("settingsLoaded")), "no synced settings from the server");
			h.Call("SetFeatureEnabled", "hideJoymon", true);
			// Received may still be null when no other test has created it. Clearing it drops
			// messages from earlier tests.
			GameServer.Received ??= new();
			GameServer.Received.Clear();
			Assert.True(h.Pump(() => GameServer.Received.Any(m => m.Kind == "saveSettings"), frames: true), "the switch is not uploaded");
		}
		// The next start has no local settings: the server's copy sets the switch.
		using (var h = new Harness().Frame())
		{
			// The same token as the first start, so the server hands back that member's saved
			// settings.
			h.Set("accountToken", "labs-token");
			Assert.True(h.Connect().Pump(() => (bool)h.Call("IsFeatureEnabled", "hideJoymon")));
		}
	}
}
