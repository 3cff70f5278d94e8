/*
 * Runs an AppleScript through the osascript command and returns its output, or null when the
 * process can't start or exits with a nonzero code.
 */
using System.Diagnostics;

namespace Canvas;

/// <summary>osascript -e로 스크립트를 실행하고 stdout을 돌려준다 (PATH에서 찾는다: macOS에서는 /usr/bin/osascript).</summary>
internal static class OsaScript
{
    public static async Task<string?> RunScriptAsync(string script)
    {
        var psi = new ProcessStartInfo("osascript")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes the whole script as one argument, so its quotes need no shell
        // escaping.
        psi.ArgumentList.Add("-e");
        psi.ArgumentList.Add(script);
        using var proc = Process.Start(psi);
        if (proc is null) return null;
        var stdout = await proc.StandardOutput.ReadToEndAsync();
        await proc.WaitForExitAsync();
        // Trailing line breaks after the result are trimmed, so a path comes back bare.
        return proc.ExitCode == 0 ? stdout.TrimEnd('\n', '\r') : null;
    }
}
