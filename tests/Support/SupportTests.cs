using System.Runtime.InteropServices;
using Xunit;

namespace Tests.Support;

public class SupportTests
{
	[DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

	// No sound card here: OpenAL Soft's null output stands in for one (set before MonoGame first opens OpenAL).
	static SupportTests() { if (OperatingSystem.IsLinux()) setenv("ALSOFT_DRIVERS", "null", 1); }

	[Fact]
	public void BgmPlaysAnMp3AndReportsAFileThatIsNone()
	{
		// Silent MPEG-1 layer III frames: 128 kbps, 44.1 kHz, mono, 417 bytes, empty side info.
		var frame = new byte[417]; frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0xC0;
		string mp3 = Path.GetTempFileName(), junk = Path.GetTempFileName();
		File.WriteAllBytes(mp3, Enumerable.Repeat(frame, 20).SelectMany(b => b).ToArray());
		File.WriteAllBytes(junk, new byte[4096]);
		var log = new StringWriter(); var console = Console.Out; Console.SetOut(log);
		try
		{
			var player = new Audio.BgmPlayer();
			player.Write(mp3, false); Thread.Sleep(300);
			Assert.DoesNotContain("[audio]", log.ToString());
			player.Write(junk);
			Assert.Contains("[audio] BGM 열기 실패", log.ToString());
			player.Flush();
		}
		finally { Console.SetOut(console); }
	}
}
