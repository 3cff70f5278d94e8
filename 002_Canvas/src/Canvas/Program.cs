/*
 * Sets up what the game needs before the world can be shown, and keeps some of it current
 * afterwards. It picks a data root and syncs street content through ContentUpdater, then enters
 * the world once that sync ends. It also fetches language packs, finds a fallback font that can
 * draw CJK text, and downloads and installs macOS app updates. Background work runs on Task.Run
 * and reports back through shared fields such as stagedAppPath, downloadFinished, streamActive and
 * languageDone. The polling methods CheckStreetResult, UpdateLanguageState and CheckFontLoad read
 * those fields and act on them. Large downloads wait on a TaskCompletionSource from
 * RequestResourceConsent, which the UI completes through AcceptResourceDownload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Apartments.Models;
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FontStashSharp;
namespace Canvas
{
    public partial class MainGame : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// A zsh helper run detached with four arguments: the pid, the new bundle, the current
        /// bundle and a work folder. It polls up to 120 times at half-second intervals, about 60 s,
        /// for the game to exit, and checks that the bundle's parent folder is writable. It then
        /// renames the current bundle to a .jt3old backup, copies the new one in with ditto and
        /// checks that the main executable exists. On any failure it puts the backup back, then
        /// relaunches the app before it shows an alert. Output goes to swap.log in the work folder,
        /// which is kept on failure and removed by a delayed background shell on success.
        /// </summary>
        private const string SwapScript = "#!/bin/zsh\n# brasavex 맥 앱 교체 도우미 — AppUpdateSwapMac.cs 가 임시 폴더에 쓰고 분리 실행한다.\n# set -e 는 일부러 쓰지 않는다: 실패를 직접 붙잡아 되돌려야 하기 때문이다.\nset -uo pipefail\n\nPID=\"${1:-}\"; NEW=\"${2:-}\"; CUR=\"${3:-}\"; WORK=\"${4:-}\"\nif [ -z \"$PID\" ] || [ -z \"$NEW\" ] || [ -z \"$CUR\" ] || [ -z \"$WORK\" ]; then\n  echo \"usage: swap.sh <pid> <new.app> <current.app> <workdir>\"; exit 2\nfi\nBAK=\"$CUR.jt3old\"\nexec >>\"$WORK/swap.log\" 2>&1\necho \"=== $(date '+%Y-%m-%d %H:%M:%S')  pid=$PID\"\necho \"new=$NEW\"\necho \"cur=$CUR\"\n\n# ★`display alert` 는 사용자가 누를 때까지 <b>돌아오지 않는다</b>. 그래서 알림은 반드시\n#  앱을 되돌려 띄운 <b>뒤에</b> 띄운다(아래 fail 참고). 자리를 비운 사이 떠 있을 수도 있으니\n#  `giving up after` 로 스스로 닫히게 해 스크립트가 영원히 매달리지 않게 한다.\nalert() {\n  /usr/bin/osascript -e \"display alert \\\"brasavex 업데이트\\\" message \\\"$1\\\" giving up after 120\" >/dev/null 2>&1 || true\n}\n\nfail() {\n  echo \"실패: $1\"\n  # 교체 도중이었다면 되돌린다 — 반쯤 바뀐 상태로 남기지 않는다.\n  if [ ! -d \"$CUR\" ] && [ -d \"$BAK\" ]; then mv \"$BAK\" \"$CUR\"; fi\n  # ★알림보다 <b>앱을 먼저</b> 띄운다. 알림은 클릭할 때까지 안 돌아오므로, 순서가 반대면\n  #  사용자가 그 창을 닫기 전까지 게임이 돌아오지 않는다 — 업데이트 실패가 '앱이 사라짐'이 된다.\n  if [ -d \"$CUR\" ]; then /usr/bin/open -a \"$CUR\" >/dev/null 2>&1 || true; fi\n  alert \"$1\"\n  # 실패했을 때는 작업 폴더를 남긴다 — swap.log 가 유일한 단서다.\n  exit 1\n}\n\n# 1) 게임이 완전히 끝나기를 기다린다(최대 60초). 죽이지 않는다 — 저장은 정상 종료 때만 일어난다.\ni=0\nwhile kill -0 \"$PID\" 2>/dev/null; do\n  i=$((i+1))\n  if [ \"$i\" -gt 120 ]; then fail \"게임이 종료되지 않아 업데이트를 멈췄습니다. 앱은 그대로입니다.\"; fi\n  sleep 0.5\ndone\necho \"게임 종료 확인\"\n\n# 2) 전제 확인 — 하나라도 어긋나면 아무것도 건드리지 않고 끝낸다.\n[ -d \"$NEW\" ] || fail \"새 앱을 찾지 못했습니다. 앱은 그대로입니다.\"\n[ -d \"$CUR\" ] || fail \"설치된 앱을 찾지 못했습니다.\"\nPARENT=\"$(dirname \"$CUR\")\"\n[ -w \"$PARENT\" ] || fail \"앱이 있는 폴더에 쓸 권한이 없어 업데이트하지 못했습니다. 앱은 그대로입니다.\"\n\n# 3) 교체 — 기존 번들을 같은 폴더에서 이름만 바꿔 치운다(같은 볼륨 rename = 즉시).\nrm -rf \"$BAK\"\nmv \"$CUR\" \"$BAK\" || fail \"기존 앱을 옮기지 못했습니다. 앱은 그대로입니다.\"\nif ! /usr/bin/ditto \"$NEW\" \"$CUR\"; then\n  rm -rf \"$CUR\"; mv \"$BAK\" \"$CUR\"\n  fail \"새 앱을 설치하지 못해 되돌렸습니다.\"\nfi\nif [ ! -x \"$CUR/Contents/MacOS/Garvinex.Desktop\" ]; then\n  rm -rf \"$CUR\"; mv \"$BAK\" \"$CUR\"\n  fail \"새 앱이 온전하지 않아 되돌렸습니다.\"\nfi\n\n# 4) 격리 딱지 제거 — 내려받은 파일이라 붙어 있다. 공증본이면 없어도 열리지만,\n#    \"확인되지 않은 개발자\" 창을 한 번 더 보지 않게 떼어 둔다.\n/usr/bin/xattr -dr com.apple.quarantine \"$CUR\" >/dev/null 2>&1 || true\n\n# 5) 여기까지 왔으면 성공 — 백업을 지우고 새 앱을 띄운다.\nrm -rf \"$BAK\"\necho \"교체 완료 — 재실행\"\n/usr/bin/open -a \"$CUR\" || alert \"업데이트는 끝났지만 앱을 자동으로 열지 못했습니다. 직접 실행해 주세요.\"\n\n# 6) 자기 자신 정리 — 실행 중인 스크립트를 스스로 지우는 건 위험하니 분리된 프로세스에 맡긴다.\n/usr/bin/nohup /bin/sh -c \"sleep 10; rm -rf \\\"$WORK\\\"\" >/dev/null 2>&1 &\nexit 0";

        /// <summary>
        /// Returns a record for the first build entry whose arch matches the running process, or
        /// null. The fields are packed by position: displayName holds the version, guild the
        /// resolved URL, title the hash, contactId the size (0 when it is missing or not an
        /// integer) and status the minimum OS. The first arch match decides the result: if its url
        /// or hash is bad, the method returns null and does not look at later entries.
        /// </summary>
        private static ContactRecord ParseBuildInfo(string json)
        {
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                JsonElement root = document.RootElement;
                // A missing or null "ver" becomes "", which the length check below rejects.
                string version = root.TryGetProperty("ver", out JsonElement versionElement) ? versionElement.GetString() ?? "" : "";
                string minimumOs = root.TryGetProperty("minOs", out JsonElement minOsElement) ? minOsElement.GetString() ?? "" : "";
                // The version must be 1 to 64 characters long.
                if (version.Length == 0 || version.Length > 64)
                    return null;
                if (!root.TryGetProperty("builds", out JsonElement builds) || builds.ValueKind != JsonValueKind.Array)
                    return null;
                // Only Arm64 maps to "arm64"; every other process architecture is matched against
                // "x64".
                string architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
                foreach (JsonElement build in builds.EnumerateArray())
                {
                    string buildArchitecture = build.TryGetProperty("arch", out JsonElement archElement) ? archElement.GetString() ?? "" : "";
                    if (!string.Equals(buildArchitecture, architecture, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string url = build.TryGetProperty("url", out JsonElement urlElement) ? urlElement.GetString() ?? "" : "";
                    string sha256 = build.TryGetProperty("sha256", out JsonElement shaElement) ? shaElement.GetString() ?? "" : "";
                    long size = build.TryGetProperty("size", out JsonElement sizeElement) && sizeElement.TryGetInt64(out long parsedSize) ? parsedSize : 0L;
                    // The hash must be exactly 64 characters, the length of a hex SHA-256 digest;
                    // its characters are not checked here.
                    if (url.Length == 0 || sha256.Length != 64)
                        return null;
                    // Relative URLs resolve against the manifest URL, so "mac/x.zip" under
                    // ".../update/manifest.json" becomes ".../update/mac/x.zip". Absolute URLs are
                    // kept as they are.
                    if (!Uri.TryCreate(new Uri(GetManifestUrl()), url, out Uri resolved))
                        return null;
                    // Plain http is accepted only while a manifest override is active; any other
                    // non-https scheme is always rejected.
                    if (resolved.Scheme != Uri.UriSchemeHttps)
                    {
                        if (!HasManifestOverride() || resolved.Scheme != Uri.UriSchemeHttp)
                            return null;
                    }
                    ContactRecord record = new ContactRecord();
                    record.displayName = version;
                    record.guild = resolved.ToString();
                    record.title = sha256;
                    record.contactId = size;
                    record.status = minimumOs;
                    return record;
                }
                return null;
            }
        }

        /// <summary>
        /// Treats failure as a pass: an empty requirement, a sw_vers process that did not start, or
        /// any exception all return true, so an unreadable OS version never blocks the update.
        /// </summary>
        private static bool IsMacOsVersionAtLeast(string minimumVersion)
        {
            if (string.IsNullOrWhiteSpace(minimumVersion))
                return true;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("/usr/bin/sw_vers", "-productVersion");
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                        return true;
                    // Reading to the end of output before waiting keeps the child from blocking on
                    // a full pipe. By the time WaitForExit is called the stream has already
                    // closed.
                    string current = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit(3000);
                    return IsVersionAtLeast(current, minimumVersion);
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Compares dot-separated numbers from the left, padding the shorter list with 0 and
        /// treating non-numeric parts as 0. For example, "14.2" against "13.6.1" returns true at
        /// the first part because 14 &gt; 13, while "14" against "14.0.0" stays equal to the end
        /// and also returns true.
        /// </summary>
        private static bool IsVersionAtLeast(string current, string required)
        {
            string[] currentParts = current.Split('.');
            string[] requiredParts = required.Split('.');
            for (int i = 0; i < Math.Max(currentParts.Length, requiredParts.Length); i++)
            {
                int currentValue = i < currentParts.Length && int.TryParse(currentParts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedCurrent) ? parsedCurrent : 0;
                int requiredValue = i < requiredParts.Length && int.TryParse(requiredParts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedRequired) ? parsedRequired : 0;
                if (currentValue != requiredValue)
                    return currentValue > requiredValue;
            }
            return true;
        }

        /// <summary>
        /// Carries the owner and the chosen build into the background download. On success,
        /// stagedAppPath is assigned before downloadFinished is set.
        /// </summary>
        private sealed class UpdateFetcher
        {
            public MainGame Owner;

            public ContactRecord Build;

            internal async Task RunAsync()
            {
                try
                {
                    string bundlePath = await Owner.DownloadUpdateAsync(Build);
                    Owner.stagedAppPath = bundlePath;
                    Owner.downloadFinished = true;
                }
                catch (Exception ex)
                {
                    // On failure, ClearStagingFolder deletes the partial download and clears
                    // stagedAppPath before downloadFailed is raised.
                    WriteBootLog("mac 업데이트 받기 실패: " + ex.Message);
                    Owner.ClearStagingFolder();
                    Owner.downloadFailed = true;
                }
            }
        }

        /// <summary>
        /// Captures the language, the requested flag and the token at request time, so the
        /// background call does not read fields that may change later.
        /// </summary>
        private sealed class TokenRequest
        {
            public MainGame Owner;

            public string Language;

            public bool Requested;

            public CancellationToken Token;

            internal Task RunAsync()
            {
                return Owner.connection.UpdateAsync(Language, Requested, Token);
            }
        }

        /// <summary>
        /// Wraps the content updater so CheckStreetResult can start a retry with Task.Run. No
        /// cancellation token is passed.
        /// </summary>
        private sealed class ClientRunner
        {
            public ContentUpdater Downloader;

            internal Task RunAsync()
            {
                return Downloader.UpdateAsync(default(CancellationToken));
            }
        }

        /// <summary>
        /// If a bundle is already staged, this offers a restart instead of downloading again.
        /// Otherwise it needs a pendingBuild and no download already running; it then resets the
        /// progress counters, shows a notice and starts UpdateFetcher in the background.
        /// </summary>
        private void StartUpdateDownload()
        {
            UpdateFetcher fetcher = new UpdateFetcher();
            fetcher.Owner = this;
            // This is checked before pendingBuild, so a finished download is never fetched a
            // second time.
            if (stagedAppPath != null)
            {
                PromptRestart();
                return;
            }
            fetcher.Build = pendingBuild;
            if (fetcher.Build == null || downloadInProgress)
                return;
            downloadInProgress = true;
            downloadPercent = 0;
            downloadAttempts = 0;
            ShowNotification(Localize("새 버전을 내려받는 중이에요 — 다 되면 알려드릴게요."), null);
            Task.Run(fetcher.RunAsync);
        }

        /// <summary>
        /// Needs both a staged bundle and its staging folder. It first checks write access next to
        /// the current .app, then writes SwapScript into the staging folder and launches it under
        /// nohup, passing this process id. It exits the game only if the launch succeeded.
        /// </summary>
        private void InstallMacUpdate()
        {
            string newAppPath = stagedAppPath;
            string workDirectory = stagingDirectory;
            if (newAppPath == null || workDirectory == null)
                return;
            string currentAppPath = FindAppBundlePath();
            if (currentAppPath == null || !CanWriteToFolder(currentAppPath))
            {
                ShowNotification(Localize("앱이 있는 폴더에 쓸 권한이 없어 업데이트를 설치하지 못했어요."), null);
                return;
            }
            try
            {
                string scriptPath = Path.Combine(workDirectory, "swap.sh");
                // Converts line endings to LF so zsh does not read carriage returns as part of
                // commands.
                File.WriteAllText(scriptPath, SwapScript.Replace("\r\n", "\n"));
                // The script is launched through /bin/zsh with its path as an argument, so the
                // executable bit is not needed to run it; the chmod result is ignored.
                RunProcess("/bin/chmod", new string[] { "+x", scriptPath }, 5000);
                // nohup keeps the helper alive after this process exits. ArgumentList passes each
                // value as its own argument, so paths with spaces reach the script intact as $1 to
                // $4.
                ProcessStartInfo startInfo = new ProcessStartInfo("/usr/bin/nohup")
                {
                    UseShellExecute = false,
                    WorkingDirectory = workDirectory,
                    ArgumentList = { "/bin/zsh", scriptPath, Environment.ProcessId.ToString(CultureInfo.InvariantCulture), newAppPath, currentAppPath, workDirectory }
                };
                // Any launch failure goes to the catch block, which logs, notifies and returns
                // without exiting, so the game keeps running on the old version.
                if (Process.Start(startInfo) == null)
                    throw new InvalidOperationException("도우미를 띄우지 못했다");
            }
            catch (Exception ex)
            {
                WriteBootLog("mac 업데이트 설치 실패: " + ex.Message);
                ShowNotification(Localize("업데이트를 설치하지 못했어요. 다음에 다시 시도할게요."), null);
                return;
            }
            ShowNotification(Localize("업데이트를 적용하려고 게임을 종료해요 — 잠시 뒤 새 버전이 저절로 열려요."), null);
            // Exiting is required: the script waits for this pid to disappear and gives up after
            // about 60 s.
            Exit();
        }

        /// <summary>
        /// Walks up from the base directory for at most six levels, the directory itself plus five
        /// parents. It returns the first folder whose name ends in ".app"; from
        /// X.app/Contents/MacOS/ that match comes at depth 2. It returns null outside a bundle or
        /// on any exception.
        /// </summary>
        private static string FindAppBundlePath()
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(AppContext.BaseDirectory);
                for (int depth = 0; depth < 6 && directory != null; depth++, directory = directory.Parent)
                {
                    if (directory.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                        return directory.FullName;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Tests the folder that contains the bundle, where the script renames it, by creating and
        /// deleting a probe file named after the process id. Any exception returns false.
        /// </summary>
        private static bool CanWriteToFolder(string appPath)
        {
            try
            {
                string parent = Path.GetDirectoryName(appPath) ?? "";
                if (parent.Length == 0)
                    return false;
                string probePath = Path.Combine(parent, ".jt3-write-probe-" + Environment.ProcessId.ToString());
                File.WriteAllText(probePath, "x");
                File.Delete(probePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The delete is recursive and any error is ignored. Both fields are cleared even if the
        /// delete failed, so the app no longer points at the old staging folder.
        /// </summary>
        private void ClearStagingFolder()
        {
            try
            {
                string folder = stagingDirectory;
                if (folder != null && Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
            catch
            {
            }
            stagingDirectory = null;
            stagedAppPath = null;
        }

        /// <summary>
        /// Returns true only when the process starts, exits within the timeout and returns exit
        /// code 0. On timeout it kills the whole process tree and returns false.
        /// </summary>
        private static bool RunProcess(string fileName, string[] arguments, int timeoutMilliseconds)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(fileName) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
                foreach (string argument in arguments)
                    startInfo.ArgumentList.Add(argument);
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                        return false;
                    if (!process.WaitForExit(timeoutMilliseconds))
                    {
                        try
                        {
                            process.Kill(true);
                        }
                        catch
                        {
                        }
                        return false;
                    }
                    return process.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// GARVINEX_LANG_MANIFEST may be unset. A constructor exception leaves connection null, and
        /// the language methods below then return early or fall back to empty results.
        /// </summary>
        private void LoadLanguageManifest()
        {
            try
            {
                connection = new LanguagePackUpdater(GetDataRoot(), Environment.GetEnvironmentVariable("GARVINEX_LANG_MANIFEST"));
            }
            catch
            {
                connection = null;
            }
        }

        /// <summary>
        /// Returns an empty list when no updater exists.
        /// </summary>
        private List<(string, string)> GetLanguageEntries()
        {
            return connection?.ListFontFiles(currentLanguage) ?? new List<(string, string)>();
        }

        /// <summary>
        /// Runs once: after the first call sets languageRequested, later calls return at once. The
        /// one call forces a fetch of the current language.
        /// </summary>
        private void RequestLanguagePack()
        {
            if (languageRequested)
                return;
            languageRequested = true;
            ShowLocalizedMessage(currentLanguage, true);
        }

        /// <summary>
        /// Without force, "ko", "en" and any already-installed language only rebuild fonts. While
        /// the updater is checking, a forced request is stored in languagePending, and
        /// UpdateLanguageState replays it once checking ends. Otherwise the earlier task is
        /// cancelled and a new fetch is started.
        /// </summary>
        private void ShowLocalizedMessage(string language, bool force = false)
        {
            TokenRequest request = new TokenRequest();
            request.Owner = this;
            request.Language = language;
            // The translation tables are read wherever the language is set: at start and on a pick.
            MapData.Localizer.LoadLanguageFolder(Path.Combine(GetDataRoot(), "Lang"));
            if (connection == null)
                return;
            if (!force && (request.Language == "ko" || request.Language == "en"))
            {
                BuildFontSystems();
                return;
            }
            if (connection.IsChecking)
            {
                if (force)
                    languagePending = true;
                return;
            }
            if (!force && connection.IsInstalled(request.Language))
            {
                BuildFontSystems();
                return;
            }
            // Cancelling before replacing the source leaves only the newest request with a live
            // token.
            languageCancelSource?.Cancel();
            languageCancelSource = new CancellationTokenSource();
            request.Token = languageCancelSource.Token;
            // Clearing languageDone lets UpdateLanguageState handle the end of this new run.
            languageDone = false;
            languagePending = false;
            request.Requested = languageRequested;
            Task.Run(request.RunAsync, request.Token);
        }

        /// <summary>
        /// Called repeatedly. It first replays a pending forced request once the updater is idle.
        /// Its completion branch then runs at most once per request, guarded by languageDone. That
        /// branch rebuilds fonts and reloads the Lang folder only when IsCancelRequested and
        /// IsFinished both hold.
        /// </summary>
        private void UpdateLanguageState()
        {
            LanguagePackUpdater updater = connection;
            if (updater == null)
                return;
            if (languagePending && !updater.IsChecking)
            {
                ShowLocalizedMessage(currentLanguage, true);
                return;
            }
            if (languageDone || !updater.IsDownloading)
                return;
            languageDone = true;
            // languageDone is already set at this point, so if the two flags do not both hold now,
            // this branch does not run again until the next request.
            if (!updater.IsCancelRequested || !updater.IsFinished)
                return;
            BuildFontSystems();
            MapData.Localizer.LoadLanguageFolder(Path.Combine(GetDataRoot(), "Lang"));
            if (languageRequested)
                LogCjkCheck("공용 폰트");
        }

        /// <summary>
        /// Returns null when there is nothing to show. While checking, the percentage is downloaded
        /// times 100 divided by total; 3 MB of 12 MB shows 25.
        /// </summary>
        private string GetLanguageStatusText()
        {
            LanguagePackUpdater updater = connection;
            if (updater == null)
                return null;
            if (updater.IsChecking)
            {
                if (updater.TotalBytes > 0L)
                    return LocalizeFormat("언어 자원 내려받는 중… {0}%", new object[] { (int)(updater.BytesDownloaded * 100L / Math.Max(1L, updater.TotalBytes)) });
                return Localize("언어 자원 확인 중…");
            }
            // In this state an empty StatusMessage falls back to a generic "could not download"
            // text.
            if (updater.IsDownloading && !updater.IsCancelRequested)
            {
                if (updater.StatusMessage.Length <= 0)
                    return Localize("언어 자원을 받지 못했어요");
                return updater.StatusMessage;
            }
            return null;
        }

        /// <summary>
        /// Installed as ContentUpdater.ContinueCheck. It resolves true at once after an earlier
        /// acceptance, or when content is already installed and the size is under 20 MiB (20971520
        /// = 20 × 1048576). Otherwise it stores a pending source and shows the prompt, and the
        /// download waits until AcceptResourceDownload completes it.
        /// </summary>
        private Task<bool> RequestResourceConsent(long size)
        {
            if (resourceAccepted)
                return Task.FromResult(true);
            if (streamReady && size < 20971520L)
                return Task.FromResult(true);
            // RunContinuationsAsynchronously stops the awaiting download code from running inline
            // on the thread that calls TrySetResult.
            TaskCompletionSource<bool> consent = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            resourceBytes = size;
            showResourcePrompt = true;
            resourceConsent = consent;
            return consent.Task;
        }

        /// <summary>
        /// Clears the pending source before completing it and sets resourceAccepted, so every later
        /// request passes without a prompt. TrySetResult does nothing on a source that is already
        /// completed.
        /// </summary>
        private void AcceptResourceDownload()
        {
            TaskCompletionSource<bool> consent = resourceConsent;
            resourceConsent = null;
            showResourcePrompt = false;
            resourceAccepted = true;
            if (consent == null)
                return;
            consent.TrySetResult(true);
        }

        /// <summary>
        /// Uses binary units. Values below 1000 MB show as whole MB; larger ones show as GB with
        /// one decimal. For example, 524288000 bytes shows as "500 MB", and 1610612736 bytes is
        /// 1536 MB, shown as "1.5 GB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            double megabytes = bytes / 1048576d;
            if (!(megabytes >= 1000d))
                return $"{megabytes:0} MB";
            return $"{megabytes / 1024d:0.0} GB";
        }

        /// <summary>
        /// Returns null when no consent is pending; otherwise a headline with the size and a Wi-Fi
        /// hint.
        /// </summary>
        private (string, string)? GetResourcePromptText()
        {
            if (resourceConsent == null)
                return null;
            return (LocalizeFormat("리소스 {0}를 받아야 시작할 수 있어요", new object[] { FormatSize(resourceBytes) }), Localize("Wi-Fi 연결을 권장해요"));
        }

        /// <summary>
        /// Draws only while a consent is pending and fonts exist. When "later" has dismissed the
        /// dialog, only a centered download button is drawn below the middle of the screen.
        /// Otherwise it draws a dimmed modal panel with "later" and "now" buttons. Both accept
        /// paths call AcceptResourceDownload, and every return path ends the sprite batch it began.
        /// </summary>
        private void DrawResourcePrompt(Viewport viewport)
        {
            if (resourceConsent == null || fontSystem == null)
                return;
            spriteBatch.Begin();
            float scale = uiScaler.GetLayoutScale(viewport) * uiScale;
            ui.BeginFrame(spriteBatch, GraphicsDevice, pixelTexture, fontSystem, scale, pointerPosition, clickPosition, pointerDown, clickPending, borderWidth);
            if (!showResourcePrompt)
            {
                // The width is capped at 240 scaled units and at the screen width minus 48, so the
                // button fits on narrow screens.
                int buttonWidth = Math.Min(ui.Sc(240f), viewport.Width - ui.Sc(48f));
                int buttonHeight = ui.Sc(44f);
                Rectangle button = new Rectangle((viewport.Width - buttonWidth) / 2, (int)(viewport.Height / 2f) + ui.Sc(126f), buttonWidth, buttonHeight);
                if (ui.Button(button, LocalizeFormat("내려받기 ({0})", new object[] { FormatSize(resourceBytes) }), 15f))
                    AcceptResourceDownload();
                spriteBatch.End();
                return;
            }
            ui.DimScreen(viewport, 140);
            int panelWidth = Math.Min(ui.Sc(340f), viewport.Width - ui.Sc(24f));
            int panelHeight = ui.Sc(214f);
            Rectangle panel = new Rectangle((viewport.Width - panelWidth) / 2, (viewport.Height - panelHeight) / 2, panelWidth, panelHeight);
            ui.DrawPanel(panel);
            ui.DrawTextCentered(Localize("추가 리소스 다운로드"), new Rectangle(panel.X, panel.Y + ui.Sc(16f), panelWidth, ui.Sc(26f)), 18f, UiRenderer.TitleColor);
            string body = LocalizeFormat("게임 리소스 {0}를 내려받아야 해요.\n한 번만 받으면 다음부터는 바로 시작돼요.\nWi-Fi 에서 받는 것을 권장해요.", new object[] { FormatSize(resourceBytes) });
            ui.DrawWrappedText(body, new Rectangle(panel.X + ui.Sc(20f), panel.Y + ui.Sc(54f), panelWidth - ui.Sc(40f), ui.Sc(96f)), 14f, Color.White);
            int actionHeight = ui.Sc(42f);
            // The two buttons share the panel width minus 52 scaled units: 16 on each outer edge
            // plus a 20 gap between them.
            int actionWidth = (panelWidth - ui.Sc(52f)) / 2;
            int actionY = panel.Bottom - actionHeight - ui.Sc(14f);
            if (ui.Button(new Rectangle(panel.X + ui.Sc(16f), actionY, actionWidth, actionHeight), Localize("나중에"), 15f))
                showResourcePrompt = false;
            if (ui.Button(new Rectangle(panel.X + panelWidth - ui.Sc(16f) - actionWidth, actionY, actionWidth, actionHeight), Localize("지금 받기"), 15f))
                AcceptResourceDownload();
            spriteBatch.End();
        }

        /// <summary>
        /// Resolved once and cached for the life of the process, so later changes to the
        /// environment variables do not move it.
        /// </summary>
        internal static string GetDataRoot()
        {
            return cachedDataRoot ?? (cachedDataRoot = ResolveDataRoot());
        }

        /// <summary>
        /// Checks in priority order. GARVINEX_STREET_DATA is used as given without trailing
        /// slashes, then the parent of GARVINEX_STREET. Next comes a candidate with a street.done
        /// marker, then one whose Street folder holds any files. After that it falls back to the
        /// user folder when inside a mac bundle or when the app folder is not writable, and to the
        /// app folder otherwise.
        /// </summary>
        private static string ResolveDataRoot()
        {
            string explicitRoot = Environment.GetEnvironmentVariable("GARVINEX_STREET_DATA");
            if (!string.IsNullOrWhiteSpace(explicitRoot))
                return explicitRoot.TrimEnd('/', '\\');
            string streetOverride = Environment.GetEnvironmentVariable("GARVINEX_STREET");
            if (!string.IsNullOrWhiteSpace(streetOverride))
            {
                // For example, GARVINEX_STREET set to "/data/pack/Street/" gives "/data/pack".
                string parent = Path.GetDirectoryName(streetOverride.TrimEnd('/', '\\'));
                if (!string.IsNullOrEmpty(parent))
                    return parent;
            }
            string userRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavarexOnline", "app");
            string appRoot = AppContext.BaseDirectory.TrimEnd('/', '\\');
            bool insideMacBundle = OperatingSystem.IsMacOS() && FindAppBundlePath() != null;
            // The user root is listed first, so it wins when both candidates qualify. Inside a mac
            // bundle the app folder is never considered.
            string[] candidates = insideMacBundle ? new string[] { userRoot } : new string[] { userRoot, appRoot };
            foreach (string candidate in candidates)
            {
                if (HasCompletedStreet(candidate))
                    return candidate;
            }
            foreach (string candidate in candidates)
            {
                string street = Path.Combine(candidate, "Street");
                if (Directory.Exists(street) && HasAnyFiles(street))
                    return candidate;
            }
            if (insideMacBundle)
                return userRoot;
            if (!IsWritableFolder(appRoot))
                return userRoot;
            return appRoot;
        }

        /// <summary>
        /// A folder counts as complete only with both the street.done marker and a Street folder.
        /// </summary>
        private static bool HasCompletedStreet(string folder)
        {
            try
            {
                return File.Exists(Path.Combine(folder, "street.done")) && Directory.Exists(Path.Combine(folder, "Street"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the folder if needed, then writes one byte to a DeleteOnClose probe named with
        /// the process id in hex. Any exception returns false.
        /// </summary>
        private static bool IsWritableFolder(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                string probePath = Path.Combine(folder, ".wtest-" + Environment.ProcessId.ToString("x"));
                using (FileStream probe = new FileStream(probePath, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                    probe.WriteByte(0);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When GARVINEX_STREET is unset and a local candidate folder has files, it returns before
        /// creating the downloader, so streamActive stays false. Otherwise it logs the paths,
        /// builds the ContentUpdater, hooks up consent, records whether content was already
        /// installed and starts UpdateContentAsync. Any exception leaves downloader null and
        /// streamActive false.
        /// </summary>
        private void StartStreetSync()
        {
            try
            {
                if (Environment.GetEnvironmentVariable("GARVINEX_STREET") == null)
                {
                    foreach (string candidate in GetStreetCandidates())
                    {
                        // Any populated local Street folder skips the sync entirely unless
                        // GARVINEX_FORCESYNC is "1". This check runs only when GARVINEX_STREET is
                        // unset.
                        if (Directory.Exists(candidate) && HasAnyFiles(candidate) && Environment.GetEnvironmentVariable("GARVINEX_FORCESYNC") != "1")
                            return;
                    }
                }
                string dataRoot = GetDataRoot();
                string manifestUrl = Environment.GetEnvironmentVariable("GARVINEX_MANIFEST") ?? "https://updates.example/update/manifest.json";
                WriteBootLog("exe=" + AppContext.BaseDirectory);
                if (OperatingSystem.IsMacOS())
                    WriteBootLog("macBundle=" + (FindAppBundlePath() ?? "-"));
                WriteBootLog($"dataRoot={dataRoot}  (Street={Path.Combine(dataRoot, "Street")})");
                WriteBootLog("manifest=" + manifestUrl);
                WriteBootLog($"env GARVINEX_STREET={Environment.GetEnvironmentVariable("GARVINEX_STREET") ?? "-"} STREET_DATA={Environment.GetEnvironmentVariable("GARVINEX_STREET_DATA") ?? "-"} MANIFEST={Environment.GetEnvironmentVariable("GARVINEX_MANIFEST") ?? "-"}");
                int parallelism = 12;
                // Non-numeric values and values outside 1 to 64 keep the default of 12.
                if (int.TryParse(Environment.GetEnvironmentVariable("GARVINEX_DLPAR"), out int requested) && requested >= 1 && requested <= 64)
                    parallelism = requested;
                downloader = new ContentUpdater(dataRoot, manifestUrl, parallelism);
                downloader.ContinueCheck = RequestResourceConsent;
                // streamReady also lets small updates skip the consent prompt, and lets
                // CheckStreetResult fall back to the local pack after a failed check.
                streamReady = downloader.IsInstalled();
                // An explicit GARVINEX_STREET is never overwritten; the installed path is set only
                // when the content was already complete.
                if (streamReady && Environment.GetEnvironmentVariable("GARVINEX_STREET") == null)
                    Environment.SetEnvironmentVariable("GARVINEX_STREET", downloader.StreetDirectory());
                streamActive = true;
                streamTask = Task.Run(UpdateContentAsync);
            }
            catch
            {
                downloader = null;
                streamActive = false;
            }
        }

        /// <summary>
        /// True while a sync has started and the world has not yet been entered.
        /// </summary>
        private bool IsStreetActive()
        {
            return streamActive && !streamStopped;
        }

        /// <summary>
        /// Points GARVINEX_STREET at the updater's folder when IsStopRequested is set and that
        /// folder has files. LoadMap reads this variable.
        /// </summary>
        private void SaveStreetPath()
        {
            if (downloader != null && downloader.IsStopRequested && Directory.Exists(downloader.StreetDirectory()) && HasAnyFiles(downloader.StreetDirectory()))
                Environment.SetEnvironmentVariable("GARVINEX_STREET", downloader.StreetDirectory());
        }

        /// <summary>
        /// Appends a timestamped line to boot.log in the data root, deleting the file first once it
        /// passes 64 KiB so the log stays small. File errors are ignored, and the message is always
        /// written to the console. The first call also fixes the cached data root.
        /// </summary>
        private static void WriteBootLog(string message)
        {
            try
            {
                string root = GetDataRoot();
                Directory.CreateDirectory(root);
                string logPath = Path.Combine(root, "boot.log");
                if (File.Exists(logPath) && new FileInfo(logPath).Length > 65536L)
                    File.Delete(logPath);
                File.AppendAllText(logPath, $"{DateTime.Now:MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch
            {
            }
            Console.WriteLine("[boot] " + message);
        }

        /// <summary>
        /// Polled while the sync runs; it does nothing until the updater reports IsPaused. On the
        /// first pause it logs a one-time summary. If IsStopRequested is false, it enters the world
        /// with the earlier complete pack when there is one, and otherwise schedules a retry after
        /// 3 s. If it is true, it saves the street path and enters the world.
        /// </summary>
        private void CheckStreetResult()
        {
            ClientRunner runner = new ClientRunner();
            if (streamStopped || !streamActive)
                return;
            runner.Downloader = downloader;
            if (runner.Downloader == null)
            {
                streamActive = false;
                EnterWorld();
                return;
            }
            if (!runner.Downloader.IsPaused)
            {
                // Resetting the deadline here drops any scheduled retry while the updater is still
                // running.
                retryDeadline = 0d;
                return;
            }
            if (!streetResultLogged)
            {
                streetResultLogged = true;
                WriteBootLog($"result success={runner.Downloader.IsStopRequested} phase='{runner.Downloader.CountryCode}' files={runner.Downloader.FilesDone}/{runner.Downloader.FilesSkipped} bytes={runner.Downloader.BytesDownloaded}/{runner.Downloader.BytesTotal} missing404={runner.Downloader.MissingCount} wasComplete={streamReady}");
            }
            if (!runner.Downloader.IsStopRequested)
            {
                if (streamReady)
                {
                    Console.WriteLine("[street] 리소스 검증 실패 — 지난번 받아둔 로컬 팩으로 진입한다");
                    streamActive = false;
                    EnterWorld();
                    return;
                }
                // retryDeadline is in elapsedTime seconds, and 0 means none is set, so
                // the first failed pass only schedules the retry.
                if (retryDeadline == 0d)
                {
                    // For example, a failure seen at elapsedTime 12.0 starts the retry on the
                    // first poll at or after 15.0.
                    retryDeadline = elapsedTime + 3d;
                    return;
                }
                if (elapsedTime >= retryDeadline)
                {
                    retryDeadline = 0d;
                    // The retry calls the updater's UpdateAsync through ClientRunner rather than
                    // UpdateContentAsync.
                    streamTask = Task.Run(runner.RunAsync);
                }
                return;
            }
            streamActive = false;
            SaveStreetPath();
            EnterWorld();
        }

        /// <summary>
        /// Runs only once, guarded by streamStopped. The default spawn is (150, 159), or the map's
        /// center cell if that tile is blocked. GARVINEX_SPAWN "x,y" overrides it with x doubled,
        /// so "75,159" places the walker at (150, 159); the override is not checked for blocking.
        /// </summary>
        private void EnterWorld()
        {
            if (streamStopped)
                return;
            streamStopped = true;
            LoadMap();
            if (map != null)
            {
                int spawnX = 150;
                int spawnY = 159;
                if (map.IsBlocked(spawnX, spawnY))
                {
                    (int, int) fallback = map.FindCenterCell();
                    spawnX = fallback.Item1;
                    spawnY = fallback.Item2;
                }
                string spawnOverride = Environment.GetEnvironmentVariable("GARVINEX_SPAWN");
                if (spawnOverride != null)
                {
                    string[] parts = spawnOverride.Split(',');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int overrideX) && int.TryParse(parts[1], out int overrideY))
                    {
                        spawnX = overrideX * 2;
                        spawnY = overrideY;
                    }
                }
                walker.Place(spawnX, spawnY);
            }
            else
            {
                Console.WriteLine("[boot] 맵 리소스 로드 실패 — 월드 미표시(팩 상태 확인 필요)");
            }
            // LoadMap creates the walker even when the level fails to open, so this line runs in
            // both branches.
            uiScaler.Offset = (Vector2)walker.WorldPosition;
            CreateWorldRenderers();
            // A pending connection waits until the world exists, then connects once and is
            // cleared.
            if (pendingLoad != null)
            {
                Connect(pendingLoad);
                pendingLoad = null;
            }
        }

        /// <summary>
        /// The root comes from GARVINEX_STREET, or else DataRoot/Street. Sources are created on the
        /// first call and reused on map switches, and frameTable and spriteAnimations share the
        /// textureSource object. An empty map name falls back to DefaultMapFile, and map stays null
        /// if the level fails to open.
        /// </summary>
        private void LoadMap()
        {
            MapData.MapPaths.RootFolder = Environment.GetEnvironmentVariable("GARVINEX_STREET") ?? Path.Combine(GetDataRoot(), "Street");
            atlasSource ??= MapData.PackLoader.Create();
            textureSource ??= MapData.ResourceCache.Create();
            frameTable ??= textureSource;
            spriteAnimations ??= textureSource;
            paletteState ??= new MapData.PaletteState();
            if (currentMapName.Length == 0)
                currentMapName = DefaultMapFile;
            MapData.Level level = atlasSource?.Open(currentMapName);
            map = level == null ? null : new global::Navigation.PathGrid(level);
            walker ??= new MapData.PathMover();
            currentMap = level;
        }

        /// <summary>
        /// Builds the file name as "Map" + key + ".rmm", so key "012" gives "Map012.rmm". A
        /// repeated name does nothing. Before the world loads, only the name is recorded and
        /// EnterWorld's LoadMap picks it up. After a switch, the walker moves to the center cell if
        /// its tile is blocked.
        /// </summary>
        private void SetCurrentMap(string key)
        {
            if (currentMapName == "Map" + key + ".rmm")
                return;
            currentMapName = "Map" + key + ".rmm";
            if (currentMap == null)
                return;
            LoadMap();
            if (map != null && map.IsBlocked(walker.TileX, walker.TileY))
            {
                (int x, int y) = map.FindCenterCell();
                walker.Place(x, y);
            }
        }

        /// <summary>
        /// Each renderer is created at most once, and only when a graphics device and its source
        /// exist. MaxBytes is a static setting, so the budget applies to every TextureCache.
        /// </summary>
        private void CreateWorldRenderers()
        {
            if (GraphicsDevice == null)
                return;
            if (atlasSource != null && board == null)
                board = new AtlasManager(GraphicsDevice, atlasSource) { AutoTrim = true };
            if (textureSource != null && overlayRenderer == null)
            {
                TextureCache cache = new TextureCache(GraphicsDevice, textureSource);
                TextureCache.MaxBytes = textureMemoryBudget;
                cache.Enabled = true;
                cache.Appearance = paletteState;
                cache.Bypass = true;
                overlayRenderer = cache;
            }
        }

        /// <summary>
        /// Searches recursively and stops at the first file found. Any error returns false.
        /// </summary>
        private static bool HasAnyFiles(string folder)
        {
            try
            {
                return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any();
            }
            catch
            {
                return false;
            }
        }

        private static string[] GetStreetCandidates()
        {
            return new string[] { "C:\\Users\\Admin\\Documents\\Quavarex\\Garvinex\\Assets\\Street" };
        }

        /// <summary>
        /// On iOS it skips the local font search and requests the language pack instead. Elsewhere
        /// it starts the background scan only once.
        /// </summary>
        private void StartFontLoad()
        {
            if (OperatingSystem.IsIOS())
            {
                RequestLanguagePack();
                return;
            }
            if (fontData != null || fontLoadTask != null)
                return;
            fontLoadTask = Task.Run(TryLoadCjkFallbackFont);
        }

        /// <summary>
        /// Scans candidates in order. The first with score 2 is used at once; otherwise the first
        /// with score 1 is kept as a fallback. Failing both, it only logs that CJK text will not
        /// render.
        /// </summary>
        private static void TryLoadCjkFallbackFont()
        {
            byte[] fallbackBytes = null;
            string fallbackName = "";
            foreach (string candidate in GetCjkFontPaths())
            {
                string fileName = Path.GetFileName(candidate);
                // Candidates that IsSupportedTrueTypeFont refuses are logged and skipped
                // without being read.
                if (!IsSupportedTrueTypeFont(candidate))
                {
                    WriteBootLog("cjk 후보 " + fileName + " 건너뜀 — 그릴 수 없는 윤곽 형식(CFF2 등)");
                    continue;
                }
                byte[] fontBytes = LoadFontBytes(candidate);
                if (fontBytes != null)
                {
                    int score = MeasureCjkSupport(fontBytes);
                    WriteBootLog($"cjk 후보 {fileName} bytes={fontBytes.Length} score={score}");
                    if (score >= 2)
                    {
                        SetCjkFallbackFont(fontBytes, fileName);
                        return;
                    }
                    if (score == 1 && fallbackBytes == null)
                    {
                        fallbackBytes = fontBytes;
                        fallbackName = fileName;
                    }
                }
            }
            if (fallbackBytes != null)
            {
                SetCjkFallbackFont(fallbackBytes, fallbackName);
            }
            else
            {
                WriteBootLog("cjk fallback=없음 — 한자는 두부로 보인다");
            }
        }

        /// <summary>
        /// Builds a throwaway FontSystem at 20 px and stores the width of the escaped probe string
        /// in entry.Size. It returns 2 when ExceedsWidth accepts "这", 1 when it accepts "日", and 0
        /// otherwise. Any exception returns 0.
        /// </summary>
        private static int MeasureCjkSupport(byte[] fontBytes)
        {
            FontEntry entry = default;
            try
            {
                FontSystem probe = new FontSystem();
                probe.AddFont(fontBytes);
                entry.Font = probe.GetFont(20f);
                entry.Size = entry.Font.MeasureString("\uDBFF\uDFFD").X;
                if (ExceedsWidth("这", ref entry))
                    return 2;
                return ExceedsWidth("日", ref entry) ? 1 : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Acts once, after the background scan finishes. A null fontData means no fallback was
        /// set: if the current fonts already draw the test character it only logs, otherwise it
        /// requests the language pack. With fontData set, it rebuilds the font systems and logs a
        /// check.
        /// </summary>
        private void CheckFontLoad()
        {
            if (fontCheckDone || fontLoadTask == null || !fontLoadTask.IsCompleted)
                return;
            fontCheckDone = true;
            if (fontData == null)
            {
                if (HasCjkGlyphs())
                {
                    LogCjkCheck("이미 준비됨");
                    return;
                }
                RequestLanguagePack();
                return;
            }
            BuildFontSystems();
            LogCjkCheck(SearchText);
        }

        /// <summary>
        /// Returns true when "这" measures more than 2 px wider than the escaped probe string at 20
        /// px. Any error returns false.
        /// </summary>
        private bool HasCjkGlyphs()
        {
            try
            {
                SpriteFontBase font = fontSystem?.GetFont(20f);
                if (font == null)
                    return false;
                float missingWidth = font.MeasureString("\uDBFF\uDFFD").X;
                return font.MeasureString("这").X > missingWidth + 2f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Logs the pixel widths of two sample strings at 20 px under the given label. Errors are
        /// ignored.
        /// </summary>
        private void LogCjkCheck(string label)
        {
            try
            {
                SpriteFontBase font = fontSystem?.GetFont(20f);
                if (font != null)
                    WriteBootLog($"cjk check [{label}] 这见={font.MeasureString("这见").X:0}px 日本語={font.MeasureString("日本語").X:0}px (두부면 자당 5px 안팎)");
            }
            catch
            {
            }
        }
    }
}
