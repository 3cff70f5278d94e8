/*
 * Attaches a photo captured from the device, either as the game's backdrop or to the current
 * session, and downloads a packaged update. Both photo paths follow the same shape: they capture
 * bytes through ActiveHouse, treat a capture exception as no photo, decode off the calling thread
 * with Task.Run, then recheck a condition before applying the result, because state can change
 * during the awaits. The update path streams a zip into a per-process temp folder while updating
 * downloadPercent, checks its SHA-256 against the record, extracts it with ditto and returns the
 * single .app bundle it finds.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using App.Region;
namespace Canvas
{
    public partial class MainGame : Game
    {
        private enum Alignment : int
        {
            Left = 0,
            Center = 1,
            Right = 2,
        }

        private struct FloatBlock
        {
            public float M11;
            public float M12;
            public float M13;
            public float M14;
            public float M21;
            public float M22;
            public float M23;
            public float M24;
            public float M31;
            public float M32;
        }

        /// <summary>
        /// Binds SDL_SetWindowOpacity from the native SDL2 library, which takes an opacity from 0.0
        /// to 1.0 and returns 0 on success or a negative error code.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("SDL2", EntryPoint = "SDL_SetWindowOpacity", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SetWindowOpacity(nint window, float opacity);
        }

        /// <summary>
        /// 기기에서 사진을 받아 배경으로 쓴다. 이미 진행 중이면 다시 열지 않는다.
        /// </summary>
        private async void AttachBackdropPhoto()
        {
            // The source is checked before photoLoading is set, so an unsupported device never
            // leaves the flag stuck.
            ISnapshotSource source = ActiveHouse;
            if (source == null)
            {
                ShowNotification(Localize("이 기기에서는 사진 첨부를 지원하지 않아요"), null);
                return;
            }
            if (photoLoading)
                return;
            photoLoading = true;
            try
            {
                BytesToText photo = new BytesToText();
                try
                {
                    // A failed capture is treated like an empty one: the method returns silently
                    // without a notification.
                    photo.Bytes = await source.CaptureSnapshotAsync();
                }
                catch
                {
                    photo.Bytes = null;
                }
                if (photo.Bytes == null || photo.Bytes.Length == 0)
                    return;
                // A null result from ToText is the decode-failure signal.
                string text = await Task.Run<string>(photo.ToText);
                if (text == null)
                {
                    ShowNotification(Localize("이미지를 불러오지 못했어요"), null);
                    return;
                }
                // Checked again after both awaits, so the decoded photo is dropped if the
                // condition no longer holds.
                if (!HasBillboardText())
                    return;
                photoPath = text;
                // The old backdrop is disposed only once a new one is ready to take its place.
                backdrop?.Dispose();
                backdrop = DecodeImagePair(text).Item1;
            }
            finally
            {
                // Runs on every exit after the flag was set, including the early returns, so the
                // next attempt is not blocked.
                photoLoading = false;
            }
        }

        /// <summary>
        /// 기기에서 사진을 받아 현재 세션에 첨부한다.
        /// </summary>
        private async void AttachSessionImage()
        {
            TextSplitter image = new TextSplitter();
            ISnapshotSource source = ActiveHouse;
            if (source == null)
            {
                ShowNotification(Localize("이 기기에서는 사진 첨부를 지원하지 않아요"), null);
                return;
            }
            if (!CanAttachImage())
                return;
            try
            {
                image.Bytes = await source.CaptureSnapshotAsync();
            }
            catch
            {
                image.Bytes = null;
            }
            if (image.Bytes == null || image.Bytes.Length == 0)
                return;
            (string primary, string secondary, string tertiary, string quaternary) =
                await Task.Run<(string, string, string, string)>(image.ReadFields);
            if (primary == null)
            {
                ShowNotification(Localize("이미지를 불러오지 못했어요"), null);
                return;
            }
            // Rechecked because the device may have gone offline while the capture and decode were
            // awaited.
            if (CanAttachImage())
                gameSession.AttachImage(primary, secondary, tertiary, quaternary);
        }

        private bool CanAttachImage() => IsOnline();

        /// <summary>
        /// 업데이트 압축 파일을 임시 폴더에 받고 해시를 맞춘 뒤 ditto 로 풀어
        /// 받은 .app 번들의 경로를 돌려준다.
        /// </summary>
        private async Task<string> DownloadUpdateAsync(ContactRecord update)
        {
            // The process id keeps concurrent instances apart, and any folder left from an earlier
            // run with the same id is wiped first.
            string tempDirectory = Path.Combine(Path.GetTempPath(), "joytalk3-update-" + Environment.ProcessId.ToString());
            if (Directory.Exists(tempDirectory))
                Directory.Delete(tempDirectory, true);
            Directory.CreateDirectory(tempDirectory);
            // Recorded before the download, so the folder is known even if a later step throws.
            stagingDirectory = tempDirectory;
            string zipPath = Path.Combine(tempDirectory, "app.zip");

            // ResponseHeadersRead with no timeout lets a large body stream to disk without being
            // buffered or cut off.
            using (HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            using (HttpResponseMessage response = await client.GetAsync(update.guild, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Falls back to update.contactId when the server sends no length. If both are 0,
                // the percentage stays unchanged until the final 100.
                long totalLength = response.Content.Headers.ContentLength ?? update.contactId;
                using Stream input = await response.Content.ReadAsStreamAsync();
                using FileStream output = File.Create(zipPath);
                byte[] buffer = new byte[81920];
                long written = 0L;
                int readCount;
                while ((readCount = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, readCount));
                    written += readCount;
                    // For example, 40,960 of 163,840 bytes gives 25. Min caps the value at 100 if
                    // more bytes arrive than expected.
                    if (totalLength > 0L)
                        downloadPercent = (int)Math.Min(100L, written * 100L / totalLength);
                }
            }

            string hash;
            using (FileStream stream = File.OpenRead(zipPath))
            {
                hash = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
            }
            // The comparison ignores case, so an uppercase expected hash still matches the
            // lowercased one.
            if (!string.Equals(hash, update.title, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("해시 불일치 expected=" + update.title + " got=" + hash);

            string extractDirectory = Path.Combine(tempDirectory, "new");
            Directory.CreateDirectory(extractDirectory);
            // -x -k extracts a zip archive. On failure this throws and leaves the staging folder
            // in place.
            if (!RunProcess("/usr/bin/ditto", new string[] { "-x", "-k", zipPath, extractDirectory }, 180000))
                throw new InvalidOperationException("ditto 압축 해제 실패");
            File.Delete(zipPath);

            string[] bundles = Directory.GetDirectories(extractDirectory, "*.app");
            // Zero or several bundles are both rejected, so the caller always gets one path.
            if (bundles.Length != 1)
                throw new InvalidOperationException($".app 을 하나만 찾아야 하는데 {bundles.Length}개다");
            if (!File.Exists(Path.Combine(bundles[0], "Contents", "MacOS", "Joytalk3.Desktop")))
                throw new InvalidOperationException("받은 번들에 실행 파일이 없다");
            // Set explicitly because progress never moves when the total length was unknown.
            downloadPercent = 100;
            return bundles[0];
        }
    }
}
