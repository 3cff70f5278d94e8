using System.Text.Json;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Game;

// Job 38: the language picker shows the UI in the picked language, from the translation tables that the content
// download leaves in the data root's Lang folder (the content stand-in's stubs/ContentServer/Lang/<code>.json).
[Collection("Game")]
public class LanguageTests
{
	// Puts the stand-in's tables in the data root, empties the loaded table of code and returns the file's.
	static Dictionary<string, string> Table(string code)
	{
		global::MapData.Localizer.LoadLanguageJson(code, "{}");
		string lang = Directory.CreateDirectory(Path.Combine(Harness.Root, "data", "Lang")).FullName;
		foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Lang"), "*.json"))
			File.Copy(file, Path.Combine(lang, Path.GetFileName(file)), true);
		return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(lang, code + ".json")));
	}

	[Fact]
	public void PickingEnglishOnTheLoginScreenShowsItsTable()
	{
		var en = Table("en");
		try
		{
			using var f = new FrameHarness();
			// At the first start the language in force is marked and the settings show its (Korean) policy links.
			Assert.Equal(global::MapData.Localizer.CurrentLanguage, f.H.Get<string>("currentLanguage"));
			Assert.Equal(4, f.H.Get<(string, string)[]>("LanguageLinks").Length);
			// DrawLanguageButton (MainGame.Captcha): the button at the top right, its dropdown's rows under it (English second).
			var v = f.Viewport;
			int right = v.Width - f.Px(12), bottom = f.Px(12) + f.Px(30);
			f.Click(right - f.Px(10), bottom - f.Px(15));
			var drop = new Rectangle(right - f.Px(108), bottom + f.Px(6), f.Px(108), 0);
			f.Click(new Rectangle(drop.X + f.Px(4), drop.Y + f.Px(4) + f.Px(32), f.Px(108) - f.Px(8), f.Px(32) - f.Px(2)));
			Assert.Equal("en", f.H.Get<string>("currentLanguage"));
			Assert.Equal(en["로그인"], f.H.Call("Localize", "로그인"));
			Assert.Equal(en["설정"], f.H.Call("UI", "설정"));
			Assert.Equal(3, f.H.Get<(string, string)[]>("LanguageLinks").Length);
		}
		finally { global::MapData.Localizer.CurrentLanguage = "ko"; }
	}

	[Fact]
	public void TheSavedLanguageShowsItsTableAtStart()
	{
		var ja = Table("ja");
		try
		{
			using var f = new FrameHarness(h => { Directory.CreateDirectory(Path.GetDirectoryName(Harness.Settings)); File.WriteAllText(Harness.Settings, "lang=ja\n"); });
			Assert.Equal("ja", f.H.Get<string>("currentLanguage"));
			Assert.Equal(ja["게스트로 시작"], f.H.Call("Localize", "게스트로 시작"));
		}
		finally { global::MapData.Localizer.CurrentLanguage = "ko"; }
	}
}
