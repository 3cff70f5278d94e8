using App.Region;
using Canvas;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Program jobs 1-10 and 39 (start, sign-in, park, chat, menus) through MainGame's own entry methods, against the stand-ins.
[Collection("Game")]
public class StartJobsTests
{
	/// <summary>
	/// Sets the text directly and puts the caret at its end, as if typed.
	/// </summary>
	static void Type(TextEditor e, string s) { e.Text = s; e.CaretIndex = s.Length; }
	static string Mode(Harness h) => h.Get<object>("currentMode").ToString();
	static IEnumerable<string> Chat(Harness h) => h.Get<LogBuffer>("messageLog").Entries().Select(e => e.Message);
	static string Account() => (string)Harness.CallOn(typeof(MainGame), "LoadAccount");
	static void ClearAccount() => Harness.CallOn(typeof(MainGame), "ClearAccount");

	[Fact]
	public void EmailLoginConnectsWithTheSiteTokenAndAutoLoginReusesIt()
	{
		// The stored account is cleared so auto login cannot sign in with one left by an earlier
		// run.
		ClearAccount();
		using (var h = new Harness())
		{
			h.Set("termsStage", 1);
			h.Frame();
			Assert.True(h.Get<bool>("isMenuOpen2"));
			h.Set("AutoLoginOn", true);
			Type(h.Get<TextEditor>("titleInput"), " a@b.c ");
			Type(h.Get<TextEditor>("subtitleInput"), "pw 1");
			h.Call("TryStartLogin");
			Assert.True(h.Pump(() => !h.Get<bool>("isMenuOpen2"), frames: true));
			Assert.True(h.Pump(() => h.Get<bool>("isLoggedIn")));
			Assert.Equal("acct-a@b.c", Account()); // the content stand-in's token for the trimmed e-mail
		}
		// A second start with auto login reuses the saved account, so the login menu never opens.
		using (var h = new Harness())
		{
			h.Set("termsStage", 1);
			h.Set("AutoLoginOn", true);
			h.Frame();
			Assert.False(h.Get<bool>("isMenuOpen2"));
			Assert.True(h.Pump(() => h.Get<bool>("isLoggedIn")));
		}
		// The account is cleared again so later tests do not auto login.
		ClearAccount();
	}

	[Fact]
	public void DeviceCodeLoginShowsTheCodeThenConnectsOnApproval()
	{
		using var h = new Harness();
		h.Set("termsStage", 1);
		h.Frame();
		h.Call("StartSocialLogin", false);
		Assert.True(h.Pump(() => h.Get<string>("linkCode").StartsWith('L')));
		// 8000 ms, because approval arrives only after the code has been shown.
		Assert.True(h.Pump(() => !h.Get<bool>("isMenuOpen2"), 8000, frames: true));
		Assert.True(h.Pump(() => h.Get<bool>("isLoggedIn")));
		Assert.StartsWith("dev-", h.Get<string>("accountToken")); // the site's token for this device, kept for the session (no auto login)
	}

	[Fact]
	public void GuestStartChecksTheBirthDateAndRefusesUnderSixteen()
	{
		using var h = new Harness();
		h.Call("BeginConnect", Harness.Url);
		void Enter(string s) { h.Get<TextEditor>("tagInput").Clear(); foreach (char c in s + "\r") h.Call("HandleTextInput", c); }
		// One day short of sixteen years is refused and no session starts.
		Enter(DateTime.Today.AddYears(-16).AddDays(1).ToString("yyyyMMdd"));
		Assert.Contains("16", h.Get<string>("deleteResultMessage"));
		Assert.Null(h.Session);
		Enter("19900101");
		Assert.Equal("1990-01-01", h.Get<string>("birthDate"));
		Assert.True(h.Pump(() => h.Get<bool>("isLoggedIn")));
	}

	[Fact]
	public void ClickingTheParkWalksThereAlongThePath()
	{
		using var h = new Harness().Frame();
		var walker = h.Get<global::MapData.PathMover>("walker");
		var (x, y) = (walker.TileX, walker.TileY);
		var vp = h.Game.GraphicsDevice.Viewport;
		// An offset of (96, 48) from the screen centre selects the tile three right and two down
		// from the walker.
		h.Call("HandleLeftClick", new Vector2(vp.Width / 2 + 96, vp.Height / 2 + 48));
		Assert.Equal(global::MapData.PathMover.TileCenter(x + 3, y + 2), walker.TargetWorldPosition);
		Assert.True(h.Pump(() => (walker.TileX, walker.TileY) == (x + 3, y + 2) && !walker.IsMoving, frames: true));
	}

	[Fact]
	public void ChatLineComesBackFromTheServerAndIsWrittenToTheDailyLog()
	{
		using var h = new Harness().Frame().Connect();
		// Saving must be on or the line never reaches the daily file.
		h.Call("SetFeatureEnabled", "chatLogSave", true);
		h.Call("SubmitInputText", "  hello park ");
		Assert.True(h.Pump(() => Chat(h).Contains("hello park"), frames: true));
		// Buffered lines are written on flush. The file is named after today's date.
		h.Call("FlushChatLog");
		string log = Path.Combine(Harness.Root, "config", "Garvinex", "채팅기록", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
		Assert.Contains("hello park", File.ReadAllText(log));
	}

	[Fact]
	public void SlashCommandKnownIsHandledLocallyUnknownGoesToTheServer()
	{
		using var h = new Harness().Frame().Connect();
		h.Call("SubmitInputText", "/inv");
		// A known command switches mode locally and is never echoed to chat.
		Assert.Equal("LowerB", Mode(h));
		h.Call("SubmitInputText", "/dance now");
		Assert.True(h.Pump(() => Chat(h).Contains("/dance now")));
		Assert.DoesNotContain("/inv", Chat(h));
	}

	[Fact]
	public void MainMenuKeysOpenTheirModes()
	{
		using var h = new Harness().Frame().Connect();
		var modes = new List<string>();
		for (int i = 0; i < 9; i++)
		{
			// The mode is reset to UpperA before each key so every key is measured from the same
			// start.
			h.Set("currentMode", Enum.Parse(h.Get<object>("currentMode").GetType(), "UpperA"));
			h.Call("TryToggleFunctionSlot", i);
			modes.Add(Mode(h));
		}
		// item, job, ability, myinfo, friend, note, bus, map, settings (F8/F9 swapped)
		Assert.Equal(new[] { "LowerB", "UpperE", "LowerE", "UpperF", "LowerC", "LowerD", "LowerA", "UpperG", "UpperC" }, modes);
		Assert.True(h.Get<bool>("dai"));
	}

	// Rules the start jobs rest on: welcome flags, refusals, login failures, consent thresholds.

	[Theory]
	[InlineData("{}", true)]
	[InlineData("{\"banned\":true,\"banReason\":\"spam\"}", false)]
	[InlineData("{\"update\":true,\"version\":2.5}", false)]
	public void WelcomeFlagsDecideBetweenTheParkAndTheBanOrUpdateScreen(string flags, bool ready)
	{
		// This puts "id":9 first in the data. For "{}" it gives "{"id":9,}", and the second
		// Replace removes the trailing comma.
		var url = Harness.Script("{\"s\":1,\"t\":\"welcome\",\"d\":" + flags.Replace("{", "{\"id\":9,").Replace(",}", "}") + "}");
		using var h = new Harness().Frame();
		h.Call("BeginConnect", url);
		h.Call("ResumeLogin");
		Assert.True(h.Pump(() => h.Get<bool>("isLoggedIn")));
		// A ban or a required update still logs in but is not ready for the park.
		Assert.Equal(ready, h.Get<bool>("isReady"));
		Assert.Equal(flags.Contains("banned"), h.Session.IsBanned());
		Assert.Equal(flags.Contains("update"), h.Session.IsUpdateRequired());
	}

	[Theory]
	[InlineData("underage", true)]
	[InlineData("birth", false)]
	public void UnderageAnswerDropsTheSessionAndAsksForTheBirthDateOnlyWhenNotRefused(string reason, bool refused)
	{
		var url = Harness.Script("{\"s\":1,\"t\":\"underage\",\"d\":{\"reason\":\"" + reason + "\"}}");
		using var h = new Harness();
		h.Call("Connect", url);
		Assert.True(h.Pump(() => h.Session == null));
		Assert.True(h.Get<bool>("isMenuOpen2"));
		Assert.True(h.Get<bool>("birthDateRequired"));
		Assert.Equal(!refused, h.Get<bool>("askingBirthDate"));
		// Only the refused answer produces the message about sixteen.
		Assert.Equal(refused, h.Get<string>("deleteResultMessage").Contains("16"));
	}

	[Theory]
	[InlineData("sessionExpired")]
	[InlineData("duplicateLogin")]
	public void SessionEndedByTheServerReturnsToTheLoginScreen(string kind)
	{
		// The welcome is message 1 and the ending message is message 2.
		var url = Harness.Script("{\"s\":1,\"t\":\"welcome\",\"d\":{\"id\":4}}", "{\"s\":2,\"t\":\"" + kind + "\",\"d\":{}}");
		using var h = new Harness();
		h.Call("Connect", url);
		Assert.True(h.Pump(() => h.Session == null));
		Assert.False(h.Get<bool>("isLoggedIn"));
		Assert.True(h.Get<bool>("isMenuOpen2"));
		// The server address is kept so signing in again goes to the same server.
		Assert.Equal(url, h.Get<string>("serverUrl"));
		Assert.NotNull(h.Get<string>("deleteResultMessage"));
	}

	[Fact]
	public void EmailLoginWithTheSiteDownShowsItsMessageAndARetrySignsIn()
	{
		using var h = new Harness();
		Type(h.Get<TextEditor>("titleInput"), "a@b.c");
		Type(h.Get<TextEditor>("subtitleInput"), "pw");
		// The sign-in fails because nothing listens on port 9. The finally restores the site so
		// later tests can reach it.
		Environment.SetEnvironmentVariable("GARVINEX_SITE", "http://127.0.0.1:9"); // nothing listens there
		try
		{
			h.Call("TryStartLogin");
			Assert.True(h.Pump(() => !h.Get<bool>("loginRunning")));
		}
		finally { Environment.SetEnvironmentVariable("GARVINEX_SITE", Harness.Site); }
		Assert.Contains("서버에 연결할 수 없습니다", h.Get<string>("deleteResultMessage"));
		// A failed attempt leaves no token. A retry with the same fields then signs in.
		Assert.Null(h.Get<string>("sessionToken"));
		h.Call("TryStartLogin");
		Assert.True(h.Pump(() => h.Get<string>("sessionToken") == "acct-a@b.c"));
	}

	[Fact]
	public void EmailLoginWithAnEmptyFieldAsksAndStartsNoSignIn()
	{
		using var h = new Harness();
		// The e-mail is empty after trimming, so no sign-in starts.
		Type(h.Get<TextEditor>("titleInput"), "   ");
		Type(h.Get<TextEditor>("subtitleInput"), "pw");
		h.Call("TryStartLogin");
		Assert.False(h.Get<bool>("loginRunning"));
		Assert.Contains("비밀번호를 입력", h.Get<string>("deleteResultMessage"));
		// False means no token appeared within 300 ms.
		Assert.False(h.Pump(() => h.Get<string>("sessionToken") != null, 300));
	}

	// (A first download always asks: FrameJobsTests.ContentDownloadWaitsForSizeConsentThenInstalls.)
	[Theory]
	[InlineData(1000L, true)]
	[InlineData(20971520L, false)]
	public void SizeConsentIsSkippedOnlyForSmallUpdatesOfInstalledContent(long size, bool skipped)
	{
		using var h = new Harness();
		// Marks content as installed, so only size decides whether to ask.
		h.Set("streamReady", true);
		var answer = (Task<bool>)h.Call("RequestResourceConsent", size);
		// A small update resolves at once. 20 MiB waits for the prompt.
		Assert.Equal(skipped, answer.IsCompleted);
		Assert.Equal(!skipped, h.Get<bool>("showResourcePrompt"));
		h.Call("AcceptResourceDownload");
		Assert.True(answer.Result);
		// Once accepted, even a request 100 times larger (up to 2,097,152,000 bytes) completes
		// without asking.
		Assert.True(((Task<bool>)h.Call("RequestResourceConsent", size * 100)).IsCompleted);
	}
}
