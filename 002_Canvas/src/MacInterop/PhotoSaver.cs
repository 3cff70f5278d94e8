/*
 * Asks the user for a destination in a save dialog prefilled with a local-time timestamp name,
 * then writes the given bytes there unchanged; an empty result or any exception gives false.
 */
using App.Region;
using Canvas;

namespace MacInterop;

/// <summary>
/// 데스크톱 사진 저장 — 저장 위치 대화상자로 고른 경로에 JPEG로 쓴다.
///</summary>
public sealed class PhotoSaver : IBlobStore
{
    public async Task<bool> SaveAsync(byte[] p0)
    {
        try
        {
            var stamp = $"조이톡 {DateTime.Now:yyyy-MM-dd HHmmss}.jpg";
            var dest = await OsaScript.RunScriptAsync(
                $"POSIX path of (choose file name with prompt \"사진 저장 위치\" default name \"{stamp}\")");
            if (string.IsNullOrWhiteSpace(dest)) return false;
            // The check ignores case: "photo.JPEG" is kept, while "photo.png" becomes
            // "photo.png.jpg".
            if (!dest.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) &&
                !dest.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)) dest += ".jpg";
            await File.WriteAllBytesAsync(dest, p0);
            return true;
        }
        catch { return false; }
    }

    public bool IsConnected() => false;

    public void Store(byte[] p0)
    {
    }
}
