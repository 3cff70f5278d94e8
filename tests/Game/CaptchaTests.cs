using System.Collections;
using Xunit;

namespace Tests.Game;

// Job 36: the captcha's end of the connection and the next login.
[Collection("Game")]
public class CaptchaTests
{
	static CaptchaTests() => SocialJobsTests.Listen();

	static string Code(Harness h)
	{
		object me = ((IDictionary)Harness.GetOn<object>(Harness.Server, "players"))[h.Session.GetPlayerId()];
		return (string)me.GetType().GetField("Captcha").GetValue(me);
	}

	[Fact]
	public void ACaptchaFailedThreeTimesEndsTheConnectionAndTheReconnectAsksANewOneThatCanBePassed()
	{
		using var h = new Harness().Connect();
		for (int i = 0; i < 100; i++) h.Session.MoveTo(i % 5, 1);
		Assert.True(h.Pump(() => h.Get<bool>("isFetching") && Code(h).Length == 4));
		int first = h.Session.GetPlayerId();
		string wrong = Code(h) == "0000" ? "1111" : "0000";
		void Type(string s) { foreach (char c in s) h.Call("HandleCaptchaChar", c); }
		for (int i = 0; i < 3; i++) { Type(wrong + "\r"); Assert.True(h.Pump(() => h.Get<bool>("captchaWrong") && h.Get<int>("captchaTriesLeft") == 2 - i)); h.Set("captchaWrong", false); }
		// The connection ends; the client logs in again and the check comes back with a new timer, not the stale dialog.
		Assert.True(h.Pump(() => h.Session.GetPlayerId() != first && Code(h).Length == 4 && h.Get<float>("captchaSecondsLeft") > 50f, 15000));
		Assert.True(h.Get<bool>("isFetching"));
		Type(Code(h) + "\r");
		Assert.True(h.Pump(() => !h.Get<bool>("isFetching")));
	}
}
