using Xunit;

namespace Tests.Game;

// Gaps found trying the start jobs as a user (program job 37: settings).
[Collection("Game")]
public class StartSweepTests
{
	[Fact]
	public void AdAndNightNoticeTogglesTakeTheServersAnswerAndComeBackAtTheNextLogin()
	{
		using (var h = new Harness().Frame().Connect())
		{
			h.Call("ToggleAdsOptIn");
			Assert.True(h.Pump(() => h.Get<bool>("adNotifyEnabled")), "the ad toggle stays off");
			h.Call("RequestNightOptIn");
			Assert.True(h.Pump(() => h.Get<bool>("nightNotifyEnabled")), "the night toggle stays off");
		}
		using (var h = new Harness().Frame().Connect())
		{
			Assert.True(h.Pump(() => h.Get<bool>("adNotifyEnabled") && h.Get<bool>("nightNotifyEnabled")), "the choice is not kept");
			// Ads off takes the night notices with them.
			h.Call("ToggleAdsOptIn");
			Assert.True(h.Pump(() => !h.Get<bool>("adNotifyEnabled") && !h.Get<bool>("nightNotifyEnabled")));
		}
	}

	[Fact]
	public void ALabsSwitchIsKeptByTheServerAndComesBackAtTheNextStart()
	{
		using (var h = new Harness().Frame())
		{
			h.Set("cyh", "labs-token"); // a member's sign-in
			h.Connect();
			Assert.True(h.Pump(() => h.Get<bool>("settingsLoaded")), "no synced settings from the server");
			h.Call("SetFeatureEnabled", "hideJoymon", true);
			GameServer.Received ??= new();
			GameServer.Received.Clear();
			Assert.True(h.Pump(() => GameServer.Received.Any(m => m.Kind == "saveSettings"), frames: true), "the switch is not uploaded");
		}
		// The next start has no local settings: the server's copy sets the switch.
		using (var h = new Harness().Frame())
		{
			h.Set("cyh", "labs-token");
			Assert.True(h.Connect().Pump(() => (bool)h.Call("IsFeatureEnabled", "hideJoymon")));
		}
	}
}
