using App.Region;
using Canvas;
using Xunit;

namespace Tests.Game;

// Program jobs 37 (settings read back at the next start) and 39 (the update check against the site's version file).
[Collection("Game")]
public class SettingsUpdateTests
{
	[Fact]
	public void AcceptedTermsAndAToggleAreReadBackAtTheNextStart()
	{
		string saved;
		using (var h = new Harness())
		{
			h.Call("AcceptTerms");
			h.Call("ApplyToggleSetting", "sfx", true);
			saved = File.ReadAllText(Harness.Settings);
		}
		File.WriteAllText(Harness.Settings, saved);
		using (var h = new Harness().Frame())
		{
			Assert.True((bool)h.Call("IsTermsAccepted"));
			Assert.True(h.Get<bool>("sfxEnabled"));
		}
	}

	[Theory]
	[InlineData("1.3", true)]
	[InlineData("1.2", false)]
	public void UpdateCheckNoticesOnlyAVersionFileThatDiffersAndOnlyOnceInThePark(string served, bool notice)
	{
		using var h = new Harness();
		Environment.SetEnvironmentVariable("CONTENT_APP_VER", served + "\n"); // the content stand-in's app.ver
		try
		{
			h.Set("localVersion", "1.2");
			((Task)h.Call("CheckAppVersionAsync")).Wait();
			int Notices() => h.Get<LogBuffer>("messageLog").Entries().Count(e => e.Message.Contains("새 버전") && e.Message.Contains(served));
			h.Call("NotifyUpdate"); // not in the park yet: the notice waits
			Assert.Equal(0, Notices());
			h.Set("isReady", true);
			h.Call("NotifyUpdate");
			h.Call("NotifyUpdate");
			Assert.Equal(notice ? 1 : 0, Notices());
		}
		finally { Environment.SetEnvironmentVariable("CONTENT_APP_VER", null); }
	}
}
