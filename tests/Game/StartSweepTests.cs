using Xunit;

namespace Tests.Game;

// Gaps found trying the start jobs as a user (program job 37: settings).
[Collection("Game")]
public class StartSweepTests
{
	[Fact]
	public void AdAndNightNoticeTogglesTakeTheServersAnswer()
	{
		using var h = new Harness().Frame().Connect();
		h.Call("ToggleAdsOptIn");
		Assert.True(h.Pump(() => h.Get<bool>("adNotifyEnabled")), "the ad toggle stays off");
		h.Call("RequestNightOptIn");
		Assert.True(h.Pump(() => h.Get<bool>("nightNotifyEnabled")), "the night toggle stays off");
		// Ads off takes the night notices with them.
		h.Call("ToggleAdsOptIn");
		Assert.True(h.Pump(() => !h.Get<bool>("adNotifyEnabled") && !h.Get<bool>("nightNotifyEnabled")));
	}
}
