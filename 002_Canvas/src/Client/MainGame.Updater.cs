/*
 * Runs the client's side jobs beside rendering: an additive glow over marked map pieces, the
 * self-update flow, the language-resource and download-consent flow, and finding and syncing the
 * street data folder. Background tasks started with Task.Run share fields with per-frame methods
 * such as ShowUpdateNotice, PollDownloadState and UpdateLanguageState, which turn flags, progress
 * counters and manifest state into notices or font rebuilds. On macOS an update runs
 * ShowUpdateNotice → BeginDownload → PromptRestart → InstallUpdate, which writes a helper shell
 * script, starts it detached with this process id, and exits so the script can swap the app
 * bundle. Resource downloads wait on RequestResourceConsent, whose task completes when the consent
 * dialog calls GrantResourceConsent. The street data root is resolved once and cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using b;
using Models;

namespace Client;

public partial class MainGame : Game
{
    /// <summary>
    /// Win32 import that reports the thread and process id owning a window handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    /// <summary>
    /// Adds one glow point, offset by (32, 16) from the given position, when lighting and effects
    /// are on, the display mode passes IsSpecialMode, and some piece has fek set. No points are
    /// added once 256 exist.
    /// </summary>
    private void TrySpawnSparkle(List<AssetPiece> pieces, float x, float y)
    {
        if (!isLightingOn || !fxEnabled || PathPoints.Count >= 256) return;

        if (!IsSpecialMode(displayMode)) return;

        for (int i = 0; i < pieces.Count; i++)
        {
            if (pieces[i].fek)
            {
                PathPoints.Add(new Vector2(x + 32f, y + 16f));
                // A call adds one point at most, however many pieces have fek set.
                break;
            }
        }
    }

    /// <summary>
    /// Builds a 128×128 radial falloff texture on first use and caches it in glowTexture2, so later
    /// calls return the same texture.
    /// </summary>
    private Texture2D CreateGlowTexture()
    {
        if (glowTexture2 is not null) return glowTexture2;

        Color[] data = new Color[128 * 128];
        const int center = 64;

        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // The +0.5 samples pixel centres, so dx and dy are symmetric about the centre:
                // pixel (64,64) gives 0.0078 each, radius about 0.011 and alpha 252, while a
                // corner gives radius 1.40 and alpha 0.
                float dx = (x - center + 0.5f) / center;
                float dy = (y - center + 0.5f) / center;
                float radius = MathF.Sqrt(dx * dx + dy * dy);
                byte alpha = (byte)(Math.Clamp(1f - radius, 0f, 1f) * 255);

                // Colour channels equal alpha, which is the premultiplied form of white at that
                // opacity.
                data[y * 128 + x] = new Color(alpha, alpha, alpha, alpha);
            }
        }

        glowTexture2 = new Texture2D(base.GraphicsDevice, 128, 128);
        glowTexture2.SetData(data);
        return glowTexture2;
    }

    /// <summary>
    /// Draws every stored glow point in one additive batch under the camera matrix, skipping points
    /// whose glow lies fully outside the viewport.
    /// </summary>
    private void DrawSparkles(Viewport viewport, Matrix matrix)
    {
        if (PathPoints.Count == 0) return;

        Texture2D circle = CreateGlowTexture();
        Vector2 origin = new Vector2(circle.Width / 2.0f, circle.Height / 2.0f);

        // Scale 400/128 = 3.125 makes each glow 400 world units wide; the Y scale is halved, so it
        // is a 400×200 ellipse.
        float drawScale = 400f / circle.Width;
        Color tint = glowColor * 0.42f;

        // M11 serves as the world-to-screen zoom; the 0.0001 floor keeps the culling extent
        // positive if that scale is zero or negative.
        float screenK = MathF.Max(0.0001f, matrix.M11);

        spriteBatch.Begin(transformMatrix: matrix, samplerState: SamplerState.LinearClamp, blendState: additiveBlend);

        foreach (Vector2 screenPosition in PathPoints)
        {
            Vector2 screen = Vector2.Transform(screenPosition, matrix);
            // 200 is half the 400-unit width, so at zoom 0.5 a point is culled only when more than
            // 100 px beyond an edge. The same extent is used for Y, though the glow is only half
            // as tall.
            float halfOnScreen = 200f * screenK;

            if (screen.X + halfOnScreen < 0f || screen.X - halfOnScreen > viewport.Width
                || screen.Y + halfOnScreen < 0f || screen.Y - halfOnScreen > viewport.Height)
            {
                continue;
            }

            // The world position is passed because the batch's transformMatrix applies the camera;
            // the transformed screen point above is used only for culling.
            spriteBatch.Draw(circle, screenPosition, null, tint, 0f, origin,
                new Vector2(drawScale, drawScale * 0.5f), SpriteEffects.None, 0f);
        }

        spriteBatch.End();
    }

    /// <summary>
    /// Skipped on mobile. Reads app.ver beside the executable into InstallPath; a missing or
    /// unreadable file, or one that is empty after trimming, ends the check. macOS then starts
    /// StartDownloadTask, other platforms run LoadContentAsync in the background.
    /// </summary>
    private void CheckForUpdates()
    {
        if (IsMobilePlatform()) return;

        try
        {
            string shippedPath = Path.Combine(AppContext.BaseDirectory, "app.ver");
            InstallPath = File.Exists(shippedPath) ? File.ReadAllText(shippedPath).Trim() : "";
        }
        catch
        {
            InstallPath = "";
        }

        if (InstallPath.Length == 0) return;

        if (OperatingSystem.IsMacOS())
        {
            StartDownloadTask();
            return;
        }

        Task.Run(LoadContentAsync);
    }

    /// <summary>
    /// Meant to run repeatedly: it always polls the download state first, then shows the update
    /// notice at most once. That needs notices enabled, input forwarded, and no dialog,
    /// confirmation, busy state or login requirement.
    /// </summary>
    private void ShowUpdateNotice()
    {
        PollDownloadState();

        if (!updateNoticeEnabled || updateNoticeShown || !forwardInput)
        {
            return;
        }

        if (activeDialog2 is not null || confirmOpen || isBusy || NeedsLogin)
        {
            return;
        }

        // Set before showing, so later calls do not repeat the notice even if the popup is
        // dismissed.
        updateNoticeShown = true;

        // An in-app download is offered only on macOS with UpdateState set and a writable bundle
        // folder. Otherwise the notice only tells the user that restarting the game fetches the
        // new version.
        if (OperatingSystem.IsMacOS() && UpdateState is not null && IsAppFolderWritable())
        {
            ShowPopup(
                TranslateFormat("새 버전이 나왔어요 ({0}). 지금 받아서 적용할까요?", new object[] { availableVersion }),
                Translate("지금 받기"),
                BeginDownload);
            return;
        }

        ShowNotice(
            TranslateFormat("새 버전이 나왔어요 ({0}) — 게임을 껐다 켜면 최신 버전으로 받을 수 있어요.", new object[] { availableVersion }),
            null);
    }

    private void PollDownloadState()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        // A set IsDownloading flag is consumed once: both download flags are cleared and the
        // restart popup appears.
        if (IsDownloading)
        {
            IsDownloading = false;
            isDownloading = false;
            PromptRestart();
            return;
        }

        // A set IsInstalling flag is consumed the same way and becomes a failure notice.
        if (IsInstalling)
        {
            IsInstalling = false;
            isDownloading = false;
            ShowNotice(Translate("업데이트를 받지 못했어요. 다음에 다시 안내해 드릴게요."), null);
            return;
        }

        if (!isDownloading)
        {
            return;
        }

        // LatestVersion is read as the weighted download percent. Notices appear only at steps of
        // 25 and never at 100 or above.
        int weightedPercent = LatestVersion;
        if (weightedPercent < lastReportedProgress + 25 || weightedPercent >= 100)
        {
            return;
        }

        // Rounds down to the step: with lastReportedProgress 25, a reading of 49 is skipped and 58
        // reports 50, so the next notice needs at least 75.
        lastReportedProgress = weightedPercent / 25 * 25;
        ShowNotice(TranslateFormat("업데이트 내려받는 중… {0}%", new object[] { lastReportedProgress }), null);
    }

    /// <summary>받은 새 버전을 적용할 것을 제안한다.</summary>
    private void PromptRestart()
    {
        // ★지금 게임을 쓰고 있을 수 있으니 곧바로 끄지 않는다 — 알림에서 사용자가 정하게 한다.
        ShowPopup(Translate("새 버전을 다 받았어요. 지금 재시작하면 바로 적용돼요."), Translate("지금 재시작"), InstallUpdate);
    }

    /// <summary>맥 앱의 갱신 안내 주소. 환경변수로 덮어쓸 수 있다.</summary>
    private static string GetManifestUrl()
    {
        // An empty variable counts as unset, the same test HasManifestOverride uses.
        string? overrideUrl = Environment.GetEnvironmentVariable("GARVINEX_MAC_MANIFEST");
        return overrideUrl is not null && overrideUrl.Length > 0 ? overrideUrl : "https://download.example/Online/Mac/manifest.json";
    }

    /// <summary>
    /// Decides whether a plain-HTTP build URL may be accepted in ParseUpdateManifest.
    /// </summary>
    private static bool HasManifestOverride()
    {
        string? overrideUrl = Environment.GetEnvironmentVariable("GARVINEX_MAC_MANIFEST");
        return overrideUrl is not null && overrideUrl.Length > 0;
    }

    /// <summary>
    /// 자동 적용을 시도할 수 있는 상태인가. 앱 번들이 쓰기 가능한 폴더에 있을 때만 참이다.
    /// </summary>
    private bool IsAppFolderWritable()
    {
        string? bundle = FindAppBundlePath();
        return bundle is not null && IsPathWritable(bundle);
    }

    /// <summary>
    /// Starts SaveStateAsync on the thread pool without awaiting it.
    /// </summary>
    private void StartDownloadTask()
    {
        Task.Run(SaveStateAsync);
    }

    /// <summary>
    /// Picks the first build entry whose arch matches the running process (arm64, else x64) and
    /// packs it into a DownloadRequest. Name holds the version, Title the resolved URL, Region the
    /// SHA-256 text, UpdatedAt the size and Guild the minimum OS. Returns null when ver is empty or
    /// over 64 chars, builds is not an array, or no build matches; malformed JSON throws out of
    /// Parse.
    /// </summary>
    private static DownloadRequest? ParseUpdateManifest(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;

        string version = root.TryGetProperty("ver", out JsonElement versionElement) ? versionElement.GetString() ?? "" : "";
        string minOs = root.TryGetProperty("minOs", out JsonElement minOsElement) ? minOsElement.GetString() ?? "" : "";

        if (version.Length == 0 || version.Length > 64) return null;

        if (!root.TryGetProperty("builds", out JsonElement builds) || builds.ValueKind != JsonValueKind.Array) return null;

        string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";

        foreach (JsonElement build in builds.EnumerateArray())
        {
            string buildArch = build.TryGetProperty("arch", out JsonElement archElement) ? archElement.GetString() ?? "" : "";
            if (!string.Equals(buildArch, arch, StringComparison.OrdinalIgnoreCase)) continue;

            string url = build.TryGetProperty("url", out JsonElement urlElement) ? urlElement.GetString() ?? "" : "";
            string sha256 = build.TryGetProperty("sha256", out JsonElement shaElement) ? shaElement.GetString() ?? "" : "";
            // A missing or non-integer size becomes 0.
            long size = build.TryGetProperty("size", out JsonElement sizeElement) && sizeElement.TryGetInt64(out long parsedSize) ? parsedSize : 0L;

            // Only the first matching build is checked: an empty url or a hash that is not 64
            // characters rejects the whole manifest rather than trying later entries.
            if (url.Length == 0 || sha256.Length != 64) return null;

            // A relative url resolves against the manifest address, e.g. "mac-arm64.zip" becomes a
            // file beside manifest.json; an absolute url is kept as given.
            if (!Uri.TryCreate(new Uri(GetManifestUrl()), url, out Uri? resolved)) return null;

            // HTTPS is required; plain HTTP passes only when the manifest address was overridden
            // from the environment.
            if (resolved.Scheme != Uri.UriSchemeHttps && !(HasManifestOverride() && resolved.Scheme == Uri.UriSchemeHttp)) return null;

            return new DownloadRequest
            {
                Name = version,
                Title = resolved.ToString(),
                Region = sha256,
                UpdatedAt = size,
                Guild = minOs,
            };
        }

        return null;
    }

    /// <summary>
    /// A blank minimum means no requirement. Runs sw_vers -productVersion and compares; if the tool
    /// cannot be started or read, the result is true, so an unknown OS version does not block the
    /// update.
    /// </summary>
    private static bool IsMacOsVersionAtLeast(string minimum)
    {
        if (string.IsNullOrWhiteSpace(minimum)) return true;

        try
        {
            ProcessStartInfo start = new("/usr/bin/sw_vers", "-productVersion")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };

            using Process? process = Process.Start(start);
            if (process is null) return true;

            string current = process.StandardOutput.ReadToEnd().Trim();
            // ReadToEnd already waits for the tool to close its output; this bounded wait only
            // collects the exit.
            process.WaitForExit(3000);
            return CompareVersions(current, minimum);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Compares dotted numeric parts left to right, treating missing or non-numeric parts as 0;
    /// equal versions return true. Example: 14.2 against 13.5.1 is true at the first part, 13.5
    /// against 13.5.1 compares 0 with 1 at the third part and is false, and 14 against 14.0 is
    /// true.
    /// </summary>
    private static bool CompareVersions(string current, string minimum)
    {
        string[] currentParts = current.Split('.');
        string[] minimumParts = minimum.Split('.');

        for (int i = 0; i < Math.Max(currentParts.Length, minimumParts.Length); i++)
        {
            int currentValue = i < currentParts.Length && int.TryParse(currentParts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedCurrent) ? parsedCurrent : 0;
            int minimumValue = i < minimumParts.Length && int.TryParse(minimumParts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedMinimum) ? parsedMinimum : 0;

            if (currentValue != minimumValue) return currentValue > minimumValue;
        }

        return true;
    }

    /// <summary>
    /// If a bundle is already staged, the user goes straight to the restart prompt. Otherwise one
    /// download of UpdateState starts, refused when there is none or one is already running, with
    /// progress counters reset so PollDownloadState reports from 0.
    /// </summary>
    private void BeginDownload()
    {
        UpdateDownloadRunner runner = new UpdateDownloadRunner();
        runner.game = this;

        if (stagedBundlePath is not null)
        {
            PromptRestart();
            return;
        }

        runner.source = UpdateState;
        if (runner.source is null || isDownloading) return;

        isDownloading = true;
        LatestVersion = 0;
        lastReportedProgress = 0;
        ShowNotice(Translate("새 버전을 내려받는 중이에요 — 다 되면 알려드릴게요."), null);
        // runner.A runs on the thread pool with this game and the source set above.
        Task.Run(runner.A);
    }

    /// <summary>
    /// Needs both stagedBundlePath and stagingDirectory; without either it does nothing.
    /// Writability of the bundle's folder is checked again here, right before the swap.
    /// </summary>
    private void InstallUpdate()
    {
        string? newBundle = stagedBundlePath;
        string? workDir = stagingDirectory;

        if (newBundle is null || workDir is null)
        {
            return;
        }

        string? bundle = FindAppBundlePath();
        if (bundle is null || !IsPathWritable(bundle))
        {
            ShowNotice(Translate("앱이 있는 폴더에 쓸 권한이 없어 업데이트를 설치하지 못했어요."), null);
            return;
        }

        try
        {
            // 1) 도우미 — 게임이 종료된 뒤 번들을 바꾸고 새로 여는 아주 작은 스크립트다.
            string scriptPath = Path.Combine(workDir, "swap.sh");
            // The helper waits up to 60 s (120 polls of 0.5 s) for this process id to exit,
            // renames the current bundle to a .jt3old backup, copies the new one with ditto and
            // checks its main executable. On any failure it restores the backup, reopens the old
            // app, then alerts. On success it strips quarantine, deletes the backup, opens the new
            // app and leaves a detached job to delete the work folder ten seconds later.
            const string scriptText =
                """
                #!/bin/zsh
                # brasavex 맥 앱 교체 도우미 — AppUpdateSwapMac.cs 가 임시 폴더에 쓰고 분리 실행한다.
                # set -e 는 일부러 쓰지 않는다: 실패를 직접 붙잡아 되돌려야 하기 때문이다.
                set -uo pipefail

                PID="${1:-}"; NEW="${2:-}"; CUR="${3:-}"; WORK="${4:-}"
                if [ -z "$PID" ] || [ -z "$NEW" ] || [ -z "$CUR" ] || [ -z "$WORK" ]; then
                  echo "usage: swap.sh <pid> <new.app> <current.app> <workdir>"; exit 2
                fi
                BAK="$CUR.jt3old"
                exec >>"$WORK/swap.log" 2>&1
                echo "=== $(date '+%Y-%m-%d %H:%M:%S')  pid=$PID"
                echo "new=$NEW"
                echo "cur=$CUR"

                # ★`display alert` 는 사용자가 누를 때까지 <b>돌아오지 않는다</b>. 그래서 알림은 반드시
                #  앱을 되돌려 띄운 <b>뒤에</b> 띄운다(아래 fail 참고). 자리를 비운 사이 떠 있을 수도 있으니
                #  `giving up after` 로 스스로 닫히게 해 스크립트가 영원히 매달리지 않게 한다.
                alert() {
                  /usr/bin/osascript -e "display alert \"brasavex 업데이트\" message \"$1\" giving up after 120" >/dev/null 2>&1 || true
                }

                fail() {
                  echo "실패: $1"
                  # 교체 도중이었다면 되돌린다 — 반쯤 바뀐 상태로 남기지 않는다.
                  if [ ! -d "$CUR" ] && [ -d "$BAK" ]; then mv "$BAK" "$CUR"; fi
                  # ★알림보다 <b>앱을 먼저</b> 띄운다. 알림은 클릭할 때까지 안 돌아오므로, 순서가 반대면
                  #  사용자가 그 창을 닫기 전까지 게임이 돌아오지 않는다 — 업데이트 실패가 '앱이 사라짐'이 된다.
                  if [ -d "$CUR" ]; then /usr/bin/open -a "$CUR" >/dev/null 2>&1 || true; fi
                  alert "$1"
                  # 실패했을 때는 작업 폴더를 남긴다 — swap.log 가 유일한 단서다.
                  exit 1
                }

                # 1) 게임이 완전히 끝나기를 기다린다(최대 60초). 죽이지 않는다 — 저장은 정상 종료 때만 일어난다.
                i=0
                while kill -0 "$PID" 2>/dev/null; do
                  i=$((i+1))
                  if [ "$i" -gt 120 ]; then fail "게임이 종료되지 않아 업데이트를 멈췄습니다. 앱은 그대로입니다."; fi
                  sleep 0.5
                done
                echo "게임 종료 확인"

                # 2) 전제 확인 — 하나라도 어긋나면 아무것도 건드리지 않고 끝낸다.
                [ -d "$NEW" ] || fail "새 앱을 찾지 못했습니다. 앱은 그대로입니다."
                [ -d "$CUR" ] || fail "설치된 앱을 찾지 못했습니다."
                PARENT="$(dirname "$CUR")"
                [ -w "$PARENT" ] || fail "앱이 있는 폴더에 쓸 권한이 없어 업데이트하지 못했습니다. 앱은 그대로입니다."

                # 3) 교체 — 기존 번들을 같은 폴더에서 이름만 바꿔 치운다(같은 볼륨 rename = 즉시).
                rm -rf "$BAK"
                mv "$CUR" "$BAK" || fail "기존 앱을 옮기지 못했습니다. 앱은 그대로입니다."
                if ! /usr/bin/ditto "$NEW" "$CUR"; then
                  rm -rf "$CUR"; mv "$BAK" "$CUR"
                  fail "새 앱을 설치하지 못해 되돌렸습니다."
                fi
                if [ ! -x "$CUR/Contents/MacOS/Garvinex.Desktop" ]; then
                  rm -rf "$CUR"; mv "$BAK" "$CUR"
                  fail "새 앱이 온전하지 않아 되돌렸습니다."
                fi

                # 4) 격리 딱지 제거 — 내려받은 파일이라 붙어 있다. 공증본이면 없어도 열리지만,
                #    "확인되지 않은 개발자" 창을 한 번 더 보지 않게 떼어 둔다.
                /usr/bin/xattr -dr com.apple.quarantine "$CUR" >/dev/null 2>&1 || true

                # 5) 여기까지 왔으면 성공 — 백업을 지우고 새 앱을 띄운다.
                rm -rf "$BAK"
                echo "교체 완료 — 재실행"
                /usr/bin/open -a "$CUR" || alert "업데이트는 끝났지만 앱을 자동으로 열지 못했습니다. 직접 실행해 주세요."

                # 6) 자기 자신 정리 — 실행 중인 스크립트를 스스로 지우는 건 위험하니 분리된 프로세스에 맡긴다.
                /usr/bin/nohup /bin/sh -c "sleep 10; rm -rf \"$WORK\"" >/dev/null 2>&1 &
                exit 0
                """;
            File.WriteAllText(scriptPath, scriptText.Replace("\r\n", "\n")); // 줄끝이 CRLF 면 zsh 가 $'\r' 를 이어 버린다.
            // The script is run below as an argument to zsh, so starting it does not depend on
            // this chmod succeeding.
            RunProcess("/bin/chmod", ["+x", scriptPath], 5000);

            // nohup keeps the helper alive after this process exits. The argument list keeps paths
            // with spaces intact, in the order the script reads them: pid, new bundle, current
            // bundle, work folder.
            ProcessStartInfo start = new("/usr/bin/nohup")
            {
                UseShellExecute = false,
                WorkingDirectory = workDir,
            };
            start.ArgumentList.Add("/bin/zsh");
            start.ArgumentList.Add(scriptPath);
            start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            start.ArgumentList.Add(newBundle);
            start.ArgumentList.Add(bundle);
            start.ArgumentList.Add(workDir);

            // A null process becomes an exception so it follows the same failure path as other
            // errors.
            if (Process.Start(start) is null) throw new InvalidOperationException("도우미를 띄우지 못했다");
        }
        catch (Exception ex)
        {
            LogBoot("mac 업데이트 설치 실패: " + ex.Message);
            ShowNotice(Translate("업데이트를 설치하지 못했어요. 다음에 다시 시도할게요."), null);
            return;
        }

        // Exit ends the game normally; the helper waits for that exit instead of killing the
        // process.
        ShowNotice(Translate("업데이트를 적용하려고 게임을 종료해요 — 잠시 뒤 새 버전이 저절로 열려요."), null);
        Exit();
    }

    /// <summary>번들 안에서 실행 중일 때만 값이 있다.</summary>
    private static string? FindAppBundlePath()
    {
        try
        {
            DirectoryInfo? dir = new(AppContext.BaseDirectory);
            // 실행 파일 → MacOS → Contents → *.app 위로 몇 칸만 본다.
            for (int i = 0; i < 6 && dir is not null; i++, dir = dir.Parent)
            {
                // Checks the start folder and up to five parents; for …/X.app/Contents/MacOS/ the
                // match comes at the third step.
                if (dir.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return dir.FullName;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>교체는 번들과 같은 폴더 이름 바꾸기로 하므로, 번들이 있는 폴더에 쓸 수 있어야 한다.</summary>
    private static bool IsPathWritable(string bundlePath)
    {
        try
        {
            string folder = Path.GetDirectoryName(bundlePath) ?? "";
            if (folder.Length == 0) return false;

            // A real write and delete in the bundle's parent folder tests the rename the helper
            // needs; the process id in the name keeps two instances apart. A path with no parent
            // folder, or any exception, gives false.
            string probe = Path.Combine(folder, ".jt3-write-probe-" + Environment.ProcessId.ToString());
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes the staging folder if present and clears both staging paths even when the delete
    /// fails, so the next BeginDownload starts a fresh download.
    /// </summary>
    private void CleanupStaging()
    {
        try
        {
            string? tempDir = stagingDirectory;
            if (tempDir is not null && Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true);
        }
        catch
        {
        }

        stagingDirectory = null;
        stagedBundlePath = null;
    }

    /// <summary>
    /// Runs a program with a list of arguments and returns true only for exit code 0 within the
    /// timeout. A start failure, exception or timeout returns false, and a timed-out process tree
    /// is killed.
    /// </summary>
    private static bool RunProcess(string fileName, string[] arguments, int timeoutMs)
    {
        try
        {
            ProcessStartInfo start = new(fileName)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            foreach (string argument in arguments) start.ArgumentList.Add(argument);

            using Process? process = Process.Start(start);
            if (process is null) return false;

            if (!process.WaitForExit(timeoutMs))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                return false;
            }

            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the manifest from the street data root and an optional override address; if this
    /// throws, the field stays null and the language methods below return early.
    /// </summary>
    private void InitializeLanguageManifest()
    {
        try
        {
            languageManifest = new LanguageManifest(GetStreetDataRoot(), Environment.GetEnvironmentVariable("GARVINEX_LANG_MANIFEST"));
        }
        catch
        {
            languageManifest = null;
        }
    }

    /// <summary>
    /// An empty list when there is no manifest.
    /// </summary>
    private List<(string Key, string Text)> GetLanguageOptions()
    {
        return languageManifest?.a(languageCode) ?? [];
    }

    /// <summary>
    /// Runs once: the first call marks the language dialog shown and forces a reload of the current
    /// language; later calls return at once.
    /// </summary>
    private void RequestLanguageRefresh()
    {
        if (languageDialogShown) return;

        languageDialogShown = true;
        ApplyLanguage(languageCode, true);
    }

    /// <summary>
    /// Four outcomes: ko or en without force only rebuild fonts; while manifest.fpr is set the
    /// request is deferred; without force, a language that manifest.A accepts only rebuilds fonts;
    /// otherwise any running language task is cancelled and a new one starts.
    /// </summary>
    private void ApplyLanguage(string requestedLanguage, bool forceReload = false)
    {
        LanguageApplyRunner runner = new LanguageApplyRunner();
        runner.game = this;
        runner.fileName = requestedLanguage;

        LanguageManifest? manifest = languageManifest;
        if (manifest is null) return;

        if (!forceReload && (requestedLanguage == "ko" || requestedLanguage == "en"))
        {
            BuildFontSystems();
            return;
        }

        if (manifest.fpr)
        {
            // Only forced requests are remembered; UpdateLanguageState replays them once fpr
            // clears.
            if (forceReload) languageRetryPending = true;
            return;
        }

        if (!forceReload && manifest.A(requestedLanguage))
        {
            BuildFontSystems();
            return;
        }

        // The old token is cancelled before it is replaced, so an earlier task sees cancellation
        // while the new one gets a fresh token.
        languageCancellation?.Cancel();
        languageCancellation = new CancellationTokenSource();
        runner.cancellation = languageCancellation.Token;
        // Clearing languageSettled lets UpdateLanguageState act on the outcome of this new run.
        languageSettled = false;
        languageRetryPending = false;
        runner.overwrite = languageDialogShown;

        Task.Run(runner.A, runner.cancellation);
    }

    /// <summary>
    /// Per-frame poll. It first replays a deferred forced reload once fpr clears. Then, once fps is
    /// set, it settles once per run and rebuilds fonts only when fpt and fpu are both set.
    /// </summary>
    private void UpdateLanguageState()
    {
        LanguageManifest? manifest = languageManifest;
        if (manifest is null) return;

        if (languageRetryPending && !manifest.fpr)
        {
            ApplyLanguage(languageCode, true);
            return;
        }

        if (languageSettled || !manifest.fps) return;

        languageSettled = true;

        if (!manifest.fpt || !manifest.fpu) return;

        BuildFontSystems();

        if (languageDialogShown)
        {
            LogCjkCheck("공용 폰트");
        }
    }

    private string? GetLanguageStatusText()
    {
        LanguageManifest? manifest = languageManifest;
        if (manifest is null) return null;

        if (manifest.fpr)
        {
            // Percent is fpp*100/fpq with fpq floored at 1; e.g. 30 of 120 gives 25.
            if (manifest.fpq > 0L) return TranslateFormat("언어 자원 내려받는 중… {0}%", new object[] { (int)(manifest.fpp * 100L / Math.Max(1L, manifest.fpq)) });
            return Translate("언어 자원 확인 중…");
        }

        // With fps set but fpt not, fpo is shown when non-empty, else a generic failure line.
        if (manifest.fps && !manifest.fpt)
        {
            return manifest.fpo.Length > 0 ? manifest.fpo : Translate("언어 자원을 받지 못했어요");
        }

        return null;
    }

    /// <summary>
    /// Returns an already-completed true when consent was given earlier, or when small downloads
    /// are allowed and the size is under 20 MiB (20,971,520 bytes). Otherwise stores a pending
    /// source and returns its task, which completes when GrantResourceConsent runs.
    /// </summary>
    private Task<bool> RequestResourceConsent(long remoteBytes)
    {
        if (consentGranted) return Task.FromResult(true);

        if (allowSmallDownloads && remoteBytes < 20L * 1024 * 1024)
            return Task.FromResult(true);

        // RunContinuationsAsynchronously keeps the awaiting download code from resuming inline on
        // the thread that calls TrySetResult.
        TaskCompletionSource<bool> approval = new(TaskCreationOptions.RunContinuationsAsynchronously);
        pendingDownloadBytes = remoteBytes;
        isConsentPending = true;
        resourceConsent = approval;

        return approval.Task;
    }

    /// <summary>
    /// Clears pending state before completing the task and sets consentGranted, so later requests
    /// return true at once. A null source is skipped, and TrySetResult ignores one already
    /// completed.
    /// </summary>
    private void GrantResourceConsent()
    {
        TaskCompletionSource<bool>? approval = resourceConsent;
        resourceConsent = null;
        isConsentPending = false;
        consentGranted = true;

        approval?.TrySetResult(true);
    }

    /// <summary>
    /// Uses binary units: 524,288,000 bytes prints 500 MB; from 1000 MiB it switches to GB, so
    /// 1,073,741,824 bytes (1024 MiB) prints 1.0 GB.
    /// </summary>
    private static string FormatByteSize(long bytes)
    {
        double megabytes = bytes / 1048576.0;
        return megabytes >= 1000
            ? $"{megabytes / 1024.0:0.0} GB"
            : $"{megabytes:0} MB";
    }

    /// <summary>
    /// Null while no consent is awaited; otherwise a heading with the formatted size and a Wi-Fi
    /// hint.
    /// </summary>
    private Nullable<(string Text, string Detail)> GetConsentPrompt()
    {
        if (resourceConsent is null) return null;

        return (
            TranslateFormat("리소스 {0}를 받아야 시작할 수 있어요", new object[] { FormatByteSize(pendingDownloadBytes) }),
            Translate("Wi-Fi 연결을 권장해요"));
    }

    /// <summary>
    /// Draws one of two forms while consent is awaited: a single download button below centre after
    /// the user chose later (isConsentPending false), or else the full modal panel. Both grant
    /// consent on click.
    /// </summary>
    private void DrawConsentDialog2(Viewport viewport)
    {
        if (resourceConsent is null || fontSystem is null) return;

        spriteBatch.Begin();

        float safeScale = scaler.a(viewport) * uiScale;
        ui.A(spriteBatch, base.GraphicsDevice, pixelTexture, fontSystem, safeScale, pointerPosition, clickPosition, pointerDown, clickPending, panelStyle);

        if (!isConsentPending)
        {
            int buttonWidth = Math.Min(ui.A(240f), viewport.Width - ui.A(48f));
            int buttonHeight = ui.A(44f);
            // The button sits 126 scaled units below the vertical centre, at most 240 wide and
            // keeping at least 24 units of margin on each side.
            Rectangle button = new Rectangle((viewport.Width - buttonWidth) / 2, (int)(viewport.Height / 2f) + ui.A(126f), buttonWidth, buttonHeight);

            if (ui.b(button, TranslateFormat("내려받기 ({0})", new object[] { FormatByteSize(pendingDownloadBytes) }), 15f))
            {
                GrantResourceConsent();
            }

            // Ends the batch on this path too, since Begin was already called.
            spriteBatch.End();
            return;
        }

        ui.A(viewport, (byte)140);

        int panelWidth = Math.Min(ui.A(340f), viewport.Width - ui.A(24f));
        int panelHeight = ui.A(214f);
        Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2, (viewport.Height - panelHeight) / 2, panelWidth, panelHeight);
        ui.f(panel);

        ui.A(Translate("추가 리소스 다운로드"), new Rectangle(panel.X, panel.Y + ui.A(16f), panelWidth, ui.A(26f)), 18f, UiRenderer.TextLight);

        string message = TranslateFormat("게임 리소스 {0}를 내려받아야 해요.\n한 번만 받으면 다음부터는 바로 시작돼요.\nWi-Fi 에서 받는 것을 권장해요.", new object[] { FormatByteSize(pendingDownloadBytes) });
        ui.B(message, new Rectangle(panel.X + ui.A(20f), panel.Y + ui.A(54f), panelWidth - ui.A(40f), ui.A(96f)), 14f, Color.White);

        int rowHeight = ui.A(42f);
        // Two equal buttons with 16-unit outer margins and a 20-unit gap: 52 = 16 + 20 + 16.
        int rowWidth = (panelWidth - ui.A(52f)) / 2;
        int rowY = panel.Bottom - rowHeight - ui.A(14f);

        if (ui.b(new Rectangle(panel.X + ui.A(16f), rowY, rowWidth, rowHeight), Translate("나중에"), 15f))
        {
            // Later only hides the panel; resourceConsent stays pending, so the small button keeps
            // offering the download.
            isConsentPending = false;
        }

        if (ui.b(new Rectangle(panel.X + panelWidth - ui.A(16f) - rowWidth, rowY, rowWidth, rowHeight), Translate("지금 받기"), 15f))
        {
            GrantResourceConsent();
        }

        spriteBatch.End();
    }

    /// <summary>
    /// Resolved on first call and cached in TempDirectory; later environment changes do not move
    /// it.
    /// </summary>
    internal static string GetStreetDataRoot()
    {
        return TempDirectory ??= ResolveStreetDataRoot();
    }

    /// <summary>
    /// Order: explicit data-root variable, then parent of the street-folder variable, then a
    /// candidate with street.done and Street, then one whose Street has files, then a default.
    /// Inside a macOS bundle only the per-user local folder is a candidate, keeping data out of the
    /// bundle; elsewhere the executable folder wins when writable.
    /// </summary>
    private static string ResolveStreetDataRoot()
    {
        string? dataOverride = Environment.GetEnvironmentVariable("GARVINEX_STREET_DATA");
        if (!string.IsNullOrWhiteSpace(dataOverride))
        {
            // Trailing separators are trimmed, so "/data/" becomes "/data".
            return dataOverride.TrimEnd('/', '\\');
        }

        string? streetOverride = Environment.GetEnvironmentVariable("GARVINEX_STREET");
        if (!string.IsNullOrWhiteSpace(streetOverride))
        {
            // GARVINEX_STREET names the Street folder itself, so the data root is its parent.
            string? parent = Path.GetDirectoryName(streetOverride.TrimEnd('/', '\\'));
            // A bare folder name has no parent, so the search falls through to the defaults.
            if (!string.IsNullOrEmpty(parent)) return parent;
        }

        string localRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavarexOnline", "app");
        string baseRoot = AppContext.BaseDirectory.TrimEnd('/', '\\');
        bool inMacBundle = OperatingSystem.IsMacOS() && FindAppBundlePath() is not null;
        string[] candidates = inMacBundle ? [localRoot] : [localRoot, baseRoot];

        foreach (string candidate in candidates)
        {
            if (HasStreetDataMarker(candidate)) return candidate;
        }

        foreach (string candidate in candidates)
        {
            string street = Path.Combine(candidate, "Street");
            if (Directory.Exists(street) && HasFiles(street)) return candidate;
        }

        if (inMacBundle) return localRoot;

        // TestDirectoryWritable creates the folder if needed, so choosing baseRoot may create it.
        return TestDirectoryWritable(baseRoot) ? baseRoot : localRoot;
    }

    /// <summary>
    /// Both the street.done file and the Street folder must exist; IO errors count as absent.
    /// </summary>
    private static bool HasStreetDataMarker(string root)
    {
        try
        {
            return File.Exists(Path.Combine(root, "street.done")) && Directory.Exists(Path.Combine(root, "Street"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates the folder, then writes one byte to a probe opened with DeleteOnClose, so the probe
    /// is removed when the stream closes; the hex process id keeps names apart between instances.
    /// </summary>
    private static bool TestDirectoryWritable(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string probe = Path.Combine(directory, ".wtest-" + Environment.ProcessId.ToString("x"));
            using (FileStream stream = new FileStream(probe, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
                stream.WriteByte(0);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unless the street-folder variable is set or a forced sync is asked for, existing data in a
    /// default path skips the sync. Otherwise it logs the resolved paths, builds AsyncRunner,
    /// assigns RequestResourceConsent to fxh and starts RunPendingTasks in the background. Any
    /// exception leaves asyncRunner null and no check pending.
    /// </summary>
    private void StartStreetSync()
    {
        try
        {
            // Without GARVINEX_STREET, existing data in any default path skips the sync unless
            // GARVINEX_FORCESYNC is "1".
            if (Environment.GetEnvironmentVariable("GARVINEX_STREET") is null)
            {
                foreach (string path in GetDefaultAssetPaths())
                {
                    if (Directory.Exists(path) && HasFiles(path) && Environment.GetEnvironmentVariable("GARVINEX_FORCESYNC") != "1")
                    {
                        return;
                    }
                }
            }

            string dataRoot = GetStreetDataRoot();
            string manifest = Environment.GetEnvironmentVariable("GARVINEX_MANIFEST") ?? "https://update.example/update/manifest.json";

            LogBoot("exe=" + AppContext.BaseDirectory);
            if (OperatingSystem.IsMacOS())
            {
                LogBoot("macBundle=" + (FindAppBundlePath() ?? "-"));
            }

            LogBoot($"dataRoot={dataRoot}  (Street={Path.Combine(dataRoot, "Street")})");
            LogBoot("manifest=" + manifest);
            LogBoot($"env GARVINEX_STREET={Environment.GetEnvironmentVariable("GARVINEX_STREET") ?? "-"} STREET_DATA={Environment.GetEnvironmentVariable("GARVINEX_STREET_DATA") ?? "-"} MANIFEST={Environment.GetEnvironmentVariable("GARVINEX_MANIFEST") ?? "-"}");

            // Default 12; the variable is used only if it parses and lies in 1 to 64, so 0 or 100
            // keep 12.
            int parallelism = 12;
            if (int.TryParse(Environment.GetEnvironmentVariable("GARVINEX_DLPAR"), out int requested) && requested >= 1 && requested <= 64)
            {
                parallelism = requested;
            }

            asyncRunner = new AsyncRunner(dataRoot, manifest, parallelism);
            asyncRunner.fxh = RequestResourceConsent;
            // The result of B is kept as allowSmallDownloads, which lets RequestResourceConsent
            // approve downloads under 20 MiB without asking.
            allowSmallDownloads = asyncRunner.B();

            if (allowSmallDownloads && Environment.GetEnvironmentVariable("GARVINEX_STREET") is null)
            {
                // The path is published early only when nothing has set GARVINEX_STREET already.
                Environment.SetEnvironmentVariable("GARVINEX_STREET", asyncRunner.a());
            }

            // Set before the task starts, so IsStreetSyncActive reports true from here until boot
            // begins.
            resourceCheckPending = true;
            resourceCheckTask = Task.Run(RunPendingTasks);
        }
        catch
        {
            asyncRunner = null;
            resourceCheckPending = false;
        }
    }

    private bool IsStreetSyncActive()
    {
        return resourceCheckPending && !bootStarted;
    }

    /// <summary>
    /// Points the street-folder variable at the runner's path only when fxg is set and that folder
    /// exists and has files; otherwise the variable is left as it is.
    /// </summary>
    private void PublishStreetDataPath()
    {
        if (asyncRunner is not null && asyncRunner.fxg && Directory.Exists(asyncRunner.a()) && HasFiles(asyncRunner.a()))
        {
            Environment.SetEnvironmentVariable("GARVINEX_STREET", asyncRunner.a());
        }
    }
}
