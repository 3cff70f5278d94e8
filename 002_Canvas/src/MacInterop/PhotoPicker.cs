using App.Region;
using Canvas;

namespace MacInterop;

/// <summary>
/// 네이티브 사진 피커 — macOS 파일 선택 대화상자(osascript)로 공유할 사진을 고른다.
///</summary>
public sealed class PhotoPicker : ISnapshotSource
{
    /// <summary>
    /// Returns null on cancel, a blank path, a file that no longer exists, or any exception.
    /// </summary>
    public async Task<byte[]?> CaptureSnapshotAsync()
    {
        try
        {
            var path = await OsaScript.RunScriptAsync("POSIX path of (choose file of type {\"public.image\"} with prompt \"공유할 사진을 선택하세요\")");
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            return await File.ReadAllBytesAsync(path);
        }
        catch { return null; }
    }
}
