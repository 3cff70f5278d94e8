/*
 * Crash diagnostics, frame-time hitch sampling and mouse or touch input for the game loop. Crash
 * handlers append one JSON line per unhandled exception to crash_pending.log under the data root;
 * the next run replays those lines to the server and deletes the file. DescribeLastSession turns a
 * session marker JSON into readable text and adds matching Windows event log entries.
 * BeginFrameTiming, MarkLogicStart, MarkDrawStart, MarkDrawPhase and EndDraw stamp shared tick
 * fields each frame, and SampleFrame folds the previous frame into ten-second windows that may be
 * reported as hitches. Clicks and presses hit-test a box around each avatar, pass a fixed order of
 * UI gates before reaching the world, and drive a press/drag state that HandlePointerRelease turns
 * into item moves, placements or walks.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Canvas
{
    public partial class MainGame : Game
    {
        // ──────────────────── 크래시 진단 ────────────────────

        private static string DescribeLastSession(string markerJson)
        {
            // Builds one header line from the marker's start, alive, map and ui values (plus job
            // when it is a JSON number), then one indented line per trail entry. Any parse
            // failure, including a trail entry that is not a string, falls into the catch, which
            // appends the damaged-marker line after whatever text was already built.
            StringBuilder sb = new StringBuilder();
            // Stays DateTime.MinValue when the marker cannot be parsed or has no parseable start.
            // ReadRecentEventLog takes MinValue to mean that no time filter applies.
            DateTime dateTime = DateTime.MinValue;
            try
            {
                using JsonDocument document = JsonDocument.Parse(markerJson);

                JsonArgsHolder root = new JsonArgsHolder { Element = document.RootElement };
                // RoundtripKind keeps the Kind the start text carries, so a value written with a
                // trailing Z stays UTC. Event times are converted to UTC before they are compared
                // with it.
                DateTime.TryParse(ReadStringValue("start", ref root), null, DateTimeStyles.RoundtripKind, out dateTime);
                sb.Append("start=").Append(ReadStringValue("start", ref root)).Append(" lastAlive=")
                  .Append(ReadStringValue("alive", ref root)).Append(" map=").Append(ReadStringValue("map", ref root))
                  .Append(" ui=").Append(ReadStringValue("ui", ref root));
                // job is read only when it is a JSON number, so a missing or string-typed job just
                // leaves it out of the header.
                if (root.Element.TryGetProperty("job", out var je) && je.ValueKind == JsonValueKind.Number)
                    sb.Append(" job=").Append(je.GetInt32());
                sb.Append('\n');
                if (root.Element.TryGetProperty("trail", out var trail) && trail.ValueKind == JsonValueKind.Array)
                {
                    sb.Append("직전 행동:\n");
                    foreach (var t in trail.EnumerateArray()) sb.Append("  ").Append(t.GetString()).Append('\n');
                }
            }
            catch { sb.Append("표시 파일 손상\n"); }
            // The event log query launches cmd.exe and wevtutil, so it runs only on Windows. On
            // other platforms the result is the marker text alone.
            if (OperatingSystem.IsWindows())
                sb.Append(ReadRecentEventLog(dateTime));
            return sb.ToString();
        }

        /// <summary>
        /// Queries the Application log for the three listed event IDs, newest first, and keeps at
        /// most two events whose text mentions this process name. When the session start is known,
        /// it also drops events older than that start. It never throws: every outcome, including a
        /// timeout or failure, comes back as a line of text.
        /// </summary>
        private static string ReadRecentEventLog(DateTime since)
        {
            try
            {
                string proc = Process.GetCurrentProcess().ProcessName;
                // chcp 65001 switches the console code page to UTF-8 so the bytes match
                // StandardOutputEncoding below. timediff is in milliseconds, so 1209600000 limits
                // the query to the last 14 days, and /c:30 with /rd:true returns at most the 30
                // newest events.
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                    "/d /c chcp 65001 >nul & wevtutil qe Application \"/q:*[System[(EventID=1000 or EventID=1026 or EventID=1002) and TimeCreated[timediff(@SystemTime) <= 1209600000]]]\" /c:30 /rd:true /f:text");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
                using Process p = Process.Start(psi);
                if (p == null) return "";
                // Stdout is read asynchronously before waiting. A large output could otherwise
                // fill the pipe buffer and block wevtutil, so WaitForExit would never return.
                var outTask = p.StandardOutput.ReadToEndAsync();
                // After 5000 ms the process is killed and a timeout line is returned. Nothing from
                // a partial output is kept.
                if (!p.WaitForExit(5000))
                {
                    try { p.Kill(); } catch { }
                    return "이벤트 로그 조회 시간 초과\n";
                }
                string output = outTask.Result;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                int found = 0;
                // In text format each event starts with "Event[", so splitting on it yields one
                // block per event. Any header text before the first event becomes a block too and
                // is dropped by the process-name check.
                foreach (string block in output.Split(new[] { "Event[" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (block.IndexOf(proc, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string dateStr = FindValueAfterKey(block, new[] { "Date:" });
                    // An event is skipped only when the start is known, its Date parses, and it is
                    // more than 5 seconds before the start. An unparseable date keeps the event.
                    if (since != DateTime.MinValue
                        && DateTime.TryParse(dateStr, null, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out var ev)
                        && ev < since.AddSeconds(-5))
                        continue;
                    sb.Append("--- Windows 이벤트 ---\n").Append(RedactPaths(block)).Append('\n');
                    // Stops after the second match. Since the query returns newest events first,
                    // these are the two most recent relevant crashes.
                    if (++found >= 2) break;
                }
                return found > 0 ? sb.ToString() : "Windows 이벤트 로그에 해당 기록 없음\n";
            }
            catch (Exception ex) { return "이벤트 로그 조회 실패: " + ex.Message + "\n"; }
        }

        /// <summary>
        /// Drops every line whose trimmed text starts with User:, User Name: or Computer:. It masks
        /// the folder after a drive's Users directory, case-insensitively, so D:\Users\abc\game.exe
        /// becomes D:\Users\*\game.exe. The result is trimmed at both ends.
        /// </summary>
        private static string RedactPaths(string report)
        {
            StringBuilder builder = new StringBuilder();
            foreach (string rawLine in report.Trim().Split('\n'))
            {
                string line = rawLine.TrimEnd('\r');
                string trimmed = line.TrimStart();
                if (!trimmed.StartsWith("User:", StringComparison.Ordinal) && !trimmed.StartsWith("User Name:", StringComparison.Ordinal) && !trimmed.StartsWith("Computer:", StringComparison.Ordinal))
                {
                    line = System.Text.RegularExpressions.Regex.Replace(line, "(?i)([A-Z]:\\\\Users\\\\)[^\\\\]+", "$1*");
                    builder.Append(line).Append('\n');
                }
            }
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns the text after the first key found, scanning line by line with the keys checked
        /// inside each line. The earliest matching line wins over key order. Surrounding
        /// whitespace, trailing commas and a trailing \r are removed, and an empty string means no
        /// line held any key.
        /// </summary>
        private static string FindValueAfterKey(string text, params string[] keys)
        {
            string[] lines = text.Split('\n');
            foreach (string line in lines)
            {
                foreach (string key in keys)
                {
                    int index = line.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        // For the line "  Date: X," with key "Date:" this yields "X".
                        return line.Substring(index + key.Length).Trim().TrimEnd(',', '\r');
                    }
                }
            }
            return "";
        }

        // 크래시 로그가 어느 플랫폼에서 났는지 구분
        private static string GetPlatformName()
        {
            if (OperatingSystem.IsIOS())
                return "ios";
            if (OperatingSystem.IsAndroid())
                return "android";
            return "desktop";
        }

        // 예외를 흘려보내는 대신 로컬 파일에 append, 다음 실행때 서버로 보낸다(메모리만 쓰면 프로세스가 죽을 때 로그도 사라짐)
        private void InstallCrashHandlers()
        {
            // The flag makes repeated calls a no-op, so each handler is subscribed once.
            // Subscribing twice would write and report every crash twice.
            if (crashHandlersInstalled) return;
            crashHandlersInstalled = true;
            try
            {
                // The data root is created before the log path is set. StartRunState needs that
                // directory, and its failure is handled by the same catch.
                string pdir = GetDataRoot();
                Directory.CreateDirectory(pdir);
                crashLogPath = Path.Combine(pdir, "crash_pending.log");
                StartRunState(pdir);
            }
            catch { crashLogPath = ""; }   // 로그 준비 실패는 게임 구동을 막지 않음
            // The handlers are subscribed even when file setup failed, so live reporting through
            // gameSession still works.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        /// <summary>
        /// Writes the crash to disk first, then reports it live. If the process dies before the
        /// network call completes, the line on disk is still sent on the next start. Every failure
        /// here is swallowed, including a failure while reading the exception itself.
        /// </summary>
        private void OnUnhandledCrash(string category, Exception exception, bool isTerminating)
        {
            try
            {
                string typeName = exception.GetType().Name;
                string message = exception.Message ?? "";
                string stack = exception.StackTrace ?? "";
                if (!string.IsNullOrEmpty(crashLogPath))
                {
                    try
                    {
                        // The source-generated CrashJsonContext is used instead of
                        // reflection-based serialization. Each report is one compact JSON object
                        // followed by \n, giving one report per line for SendPendingCrashReports.
                        string line = JsonSerializer.Serialize<ErrorReport>(new ErrorReport
                        {
                            Category = category, ExceptionType = typeName, Message = message, StackTrace = stack, Platform = GetPlatformName(), IsTerminating = isTerminating
                        }, CrashJsonContext.Default.ErrorReport);
                        File.AppendAllText(crashLogPath, line + "\n");
                    }
                    catch { }   // 로그 한 건 못 쓴 것 때문에 게임까지 죽이지 않음
                }
                // 즉시 전송은 베스트 에포트 — 실패해도 디스크에 남겨 다음 기동에서 재시도
                gameSession?.ReportError(category, typeName, message, stack, GetPlatformName(), "");
            }
            catch { }
        }

        // 직전 세션에서 UnhandledException 이 흘러갔으면 여기서 서버로 보낸다
        private void SendPendingCrashReports()
        {
            // Runs before the early return, so the run-state step happens even when there is no
            // log path or no session yet.
            ContinueRunState();
            // Without a session nothing is sent and the file is left as it is for a later call or
            // the next run.
            if (string.IsNullOrEmpty(crashLogPath) || gameSession == null) return;
            try
            {
                if (!File.Exists(crashLogPath)) return;
                foreach (string raw in File.ReadAllLines(crashLogPath))
                {
                    // Blank lines are skipped. A line that fails to parse or send is dropped
                    // silently by the inner catch without stopping the remaining lines.
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    try
                    {
                        using JsonDocument document = JsonDocument.Parse(raw);

                        JsonTextReader root = new JsonTextReader { Element = document.RootElement };
                        // An empty category falls back to "crash-pending" and an empty platform to
                        // the current platform. The last argument "pending" separates replayed
                        // reports from live ones, which pass "".
                        gameSession.ReportError(ReadPlainString("category", ref root).Length > 0 ? ReadPlainString("category", ref root) : "crash-pending",
                            ReadPlainString("exType", ref root), ReadPlainString("message", ref root), ReadPlainString("stack", ref root),
                            ReadPlainString("platform", ref root).Length > 0 ? ReadPlainString("platform", ref root) : GetPlatformName(), "pending");
                    }
                    catch { }
                }
                // The file is deleted once the loop ends, including any lines that could not be
                // parsed or sent.
                File.Delete(crashLogPath);   // 한 번 보낸 건 다시 보내지 않음(중복 방지)
            }
            catch { }
        }

        /// <summary>stopwatch 틱 차이를 ms 로 변환</summary>
        private static double TicksToMilliseconds(long startTicks, long endTicks)
        {
            // Stopwatch ticks are counted at Stopwatch.Frequency per second. With a frequency of
            // 10,000,000, a difference of 166,667 ticks gives 16.67 ms.
            return (endTicks - startTicks) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>프레임 시작 시각을 기록하고 직전 프레임을 집계한다</summary>
        private void BeginFrameTiming()
        {
            // Frame timing is off on mobile, so no hitch sampling or reporting happens there.
            if (IsMobilePlatform()) return;
            // One timestamp serves as both the end of the previous frame and the start of this
            // one, so no time falls between frames.
            long timestamp = Stopwatch.GetTimestamp();
            // A frameStartTicks of zero means no frame has started yet, so the first call only
            // records the start.
            if (frameStartTicks != 0)
                SampleFrame(timestamp);
            frameStartTicks = timestamp;
            // logicStartTicks defaults to the frame start. Without a MarkLogicStart call the
            // measured sleep is zero, and with one, the gap before it counts as sleep.
            logicStartTicks = timestamp;
            // Cleared until MarkDrawStart runs. A frame that never draws has all its time after
            // logic start counted as logic.
            drawStarted = false;
        }

        /// <summary>로직 처리 시작 시각을 기록</summary>
        private void MarkLogicStart()
        {
            logicStartTicks = Stopwatch.GetTimestamp();
        }

        private void MarkDrawStart()
        {
            drawStartTicks = Stopwatch.GetTimestamp();
            // drawEndTicks starts equal to drawStartTicks, so a draw that never reaches EndDraw
            // measures zero draw time instead of using an older value.
            drawEndTicks = drawStartTicks;
            drawStarted = true;
            // Zeroing the phase marks makes the ordering check in SampleFrame fail when
            // MarkDrawPhase is not called. The map/effects/UI split is then skipped for that frame
            // rather than mixed with old marks.
            mapDrawEndTicks = (effectsDrawEndTicks = 0L);
        }

        /// <summary>그리기 단계 경계 시각 기록(0: 맵 끝, 그 외: 효과 끝)</summary>
        private void MarkDrawPhase(int phase)
        {
            if (phase == 0)
                mapDrawEndTicks = Stopwatch.GetTimestamp();
            else
                effectsDrawEndTicks = Stopwatch.GetTimestamp();
        }

        protected override void EndDraw()
        {
            // Taken before the screenshot and base.EndDraw, so screenshot saving and presenting
            // are counted as swap time rather than draw time.
            drawEndTicks = Stopwatch.GetTimestamp();
            SaveScreenshotIfRequested();
            base.EndDraw();
            swapEndTicks = Stopwatch.GetTimestamp();
        }

        /// <summary>프레임 하나를 통째로 보관해 히칭 원인(틱이냐 그리기냐, 스왑 어디서 막히냐)을 가른다</summary>
        private void SampleFrame(long now)
        {
            // now is the next frame's start, so frameMs is the whole previous frame, including the
            // time between its EndDraw and now.
            double frameMs = TicksToMilliseconds(frameStartTicks, now);
            double frameSeconds = frameMs / 1000.0;
            // Counts up on every sampled frame, including warmup and paused time, so the
            // 600-second gap between reports is measured in real frame time.
            secondsSinceReport += frameSeconds;
            // Sampling restarts with a 10-second warmup while the window is neither active nor in
            // the foreground, no map is loaded, the street view is active, the window is
            // minimized, or the map has changed. Warmup is set again on every such frame, so the
            // countdown starts only once all these conditions clear.
            if (!((base.IsActive || IsForegroundProcess()) && map != null && !IsStreetActive() && !WindowInterop.IsMinimized(base.Window.Handle)) || sampledMapId != currentMapName)
            {
                // Recording the new map here means the next frame passes the map check and the
                // warmup counts down.
                sampledMapId = currentMapName;
                warmupSeconds = 10.0;
                ResetHitchStats();
                return;
            }
            if (warmupSeconds > 0.0)
            {
                warmupSeconds -= frameSeconds;
                ResetHitchStats();
                return;
            }
            // The GC baselines are captured on the first frame of each window, since sampleFrames
            // is zero only after a reset. LogHitch reports GC counts and pause time as differences
            // from these values.
            if (sampleFrames == 0)
            {
                gen0Baseline = GC.CollectionCount(0);
                gen1Baseline = GC.CollectionCount(1);
                gen2Baseline = GC.CollectionCount(2);
                elapsed = GC.GetTotalPauseDuration();
            }
            sampleFrames++;
            sampleSeconds += frameSeconds;
            // Only frames over 50 ms add to the breakdown. Normal frames count only toward
            // sampleFrames and sampleSeconds.
            if (frameMs > 50.0)
            {
                slowFrames++;
                slowTotalMs += frameMs;
                if (frameMs > slowMaxMs) slowMaxMs = frameMs;
                sleepMs += TicksToMilliseconds(frameStartTicks, logicStartTicks);
                // The texture cache's per-frame time and request counts are added for slow frames
                // only.
                composeMs += TextureCache.GetFrameMilliseconds();
                composeCount += TextureCache.GetFrameRequests();
                if (!base.IsActive) backgroundSlowFrames++;
                if (drawStarted)
                {
                    // logic runs from logic start to draw start, draw from draw start to the
                    // EndDraw stamp, and present from that stamp to the next frame's start.
                    logicMs += TicksToMilliseconds(logicStartTicks, drawStartTicks);
                    drawMs += TicksToMilliseconds(drawStartTicks, drawEndTicks);
                    presentMs += TicksToMilliseconds(drawEndTicks, now);
                    // 단계 시각 순서가 깨졌으면 세부 구간만 빼고 총합은 유지
                    if (mapDrawEndTicks >= drawStartTicks && effectsDrawEndTicks >= mapDrawEndTicks && drawEndTicks >= effectsDrawEndTicks) { mapMs += TicksToMilliseconds(drawStartTicks, mapDrawEndTicks); effectsMs += TicksToMilliseconds(mapDrawEndTicks, effectsDrawEndTicks); uiMs += TicksToMilliseconds(effectsDrawEndTicks, drawEndTicks); }
                    // swap covers base.EndDraw, and pump is the time after it until the next frame
                    // begins. Both are added only when the stamps are in order.
                    if (swapEndTicks >= drawEndTicks && now >= swapEndTicks) { swapMs += TicksToMilliseconds(drawEndTicks, swapEndTicks); pumpMs += TicksToMilliseconds(swapEndTicks, now); }
                }
                else
                    logicMs += TicksToMilliseconds(logicStartTicks, now);
            }
            // Windows are 10 seconds of sampled frame time. Until one fills, the totals keep
            // growing.
            if (sampleSeconds < 10.0)
                return;
            // A full window is reported when it has 10 or more slow frames or 2000 ms or more of
            // slow time in total. The report also needs fewer than 4 earlier reports and 600
            // seconds since the last one. For example, 12 frames of 60 ms each qualify by count
            // even though they total only 720 ms.
            if ((slowFrames >= 10 || slowTotalMs >= 2000.0) && hitchReports < 4 && secondsSinceReport >= 600.0)
                LogHitch();
            // Each full window is cleared whether or not it was reported, so slow frames never
            // carry into the next window.
            ResetHitchStats();
        }

        /// <summary>프레임 구간 집산용 변수를 한 구간분 초기화</summary>
        private void ResetHitchStats()
        {
            // The chained assignments zero the counters from the inside out. The GC baselines are
            // left alone because they are recaptured when sampleFrames is zero again.
            sampleSeconds = (double)(sampleFrames = (slowFrames = 0));
            slowTotalMs = (slowMaxMs = (sleepMs = (logicMs = (drawMs = (presentMs = (composeMs = 0.0))))));
            composeCount = 0;
            mapMs = (effectsMs = (uiMs = (swapMs = (pumpMs = 0.0))));
            backgroundSlowFrames = 0;
        }

        /// <summary>느린 프레임 통계를 부트 로그와 서버로 보고한다</summary>
        private void LogHitch()
        {
            // The report counter and the 600-second gap are updated before any work that might
            // throw, so a failed report still uses up one of the 4 allowed reports.
            ++hitchReports;
            secondsSinceReport = 0.0;
            try
            {
                string gpuName = "?";
                try { gpuName = Microsoft.Xna.Framework.Graphics.GraphicsAdapter.DefaultAdapter.Description ?? "?"; } catch { }
                Microsoft.Xna.Framework.Graphics.PresentationParameters presentationParameters = base.GraphicsDevice.PresentationParameters;
                // The GC pause time and the three collection counts are differences from the
                // baselines taken at the start of this window.
                double pauseMs = (GC.GetTotalPauseDuration() - elapsed).TotalMilliseconds;
                long workingSetMb = 0L;
                // The working set is converted from bytes to whole megabytes with integer
                // division, so 1,572,864 bytes reads as 1 MB.
                try { using Process current = Process.GetCurrentProcess(); workingSetMb = current.WorkingSet64 / 1048576L; } catch { }
                string summary = $"{sampleSeconds:0}s 중 느린 프레임 {slowFrames}/{sampleFrames} 합 {slowTotalMs:0}ms 최대 {slowMaxMs:0}ms" +
                    $" | 잠 {sleepMs:0} 로직 {logicMs:0} 그리기 {drawMs:0} 표시 {presentMs:0} | GC {GC.CollectionCount(0) - gen0Baseline}/{GC.CollectionCount(1) - gen1Baseline}/{GC.CollectionCount(2) - gen2Baseline} 멈춤 {pauseMs:0}ms";
                string details = $"gpu={gpuName} bb={presentationParameters.BackBufferWidth}x{presentationParameters.BackBufferHeight} fpsCap={GetFeatureValue("fpsCap")} fx={(screenFxEnabled ? 1 : 0)} weather={mode} map={currentMapName} others={avatarById.Count} mem={workingSetMb}MB cpu={Environment.ProcessorCount} lowSpec={lowSpecMode} idleSkip={GetFeatureValue("idleDrawSkip")} os={Environment.OSVersion.Version} compose={composeMs:0}ms/{composeCount}" +
                    $" avtex={TextureCache.GetTotalBytes() / 1048576L}MB" +
                    // split 은 맵/효과/UI 그리기, EndDraw 와 스왑 사이, 스왑 이후 다음 프레임까지의 몫. notFg 는 창이 비활성일 때 누적된 느린 프레임 수
                    $" split=map{mapMs:0}/fx{effectsMs:0}/ui{uiMs:0}/swap{swapMs:0}/pump{pumpMs:0} notFg={backgroundSlowFrames}" +
                    $" vsync={(graphicsManager.SynchronizeWithVerticalRetrace ? 1 : 0)} {WindowInterop.Describe(base.Window.Handle)}";
                // The same text goes to the boot log and to the server, where it uses category
                // "perf" and type "Hitch" with the details in the last argument.
                WriteBootLog("[hitch] " + summary + " | " + details);
                gameSession?.ReportError("perf", "Hitch", summary, "", "desktop", details);
            }
            catch { }
        }

        /// <summary>
        /// Forwards a Severity to the onRoomChanged callback only when vibration is enabled and a
        /// callback is set. Exceptions thrown by the callback are swallowed.
        /// </summary>
        private void DispatchCommand(Severity command)
        {
            if (!vibrationEnabled || onRoomChanged == null) return;
            try
            {
                onRoomChanged(command);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a fixed set of codes to Severity values for DispatchCommand. Several codes share a
        /// value, and any other code does nothing.
        /// </summary>
        private void HandleCommandCode(string code)
        {
            switch (code)
            {
                case "w0001":
                    DispatchCommand(Severity.Information); break;
                case "w0002":
                    DispatchCommand(Severity.Trace); break;
                case "w0003":
                    DispatchCommand(Severity.Debug); break;
                case "w0005":
                    DispatchCommand(Severity.Information); break;
                case "w0006":
                    DispatchCommand(Severity.None); break;
                case "Chr/chr00126":
                case "Chr/chr00127":
                    DispatchCommand(Severity.None); break;
            }
        }

        /// <summary>
        /// Handles a left click in a fixed order: modal UI and toasts first, then a running round,
        /// the input block, world taps, shift-steps, avatars and finally movement. Each stage that
        /// takes the click returns, so later stages never see it.
        /// </summary>
        private void HandleLeftClick(Vector2 screenPoint)
        {
            // On desktop, a click while paused with keyboard walking enabled clears held input
            // before any other check. This happens even when a later gate ignores the click.
            if (!IsMobilePlatform() && isPaused && IsFeatureEnabled("keyboardWalk"))
                ClearInput();
            if (IsPurchaseConfirmOpen())
                return;
            if (IsViewerOpen())
                return;
            // A tap the photo bubbles take is spent here: an update run again before the draw
            // clears clickPending (a slow frame's catch-up) would hand the same tap to the viewer
            // it just opened, which closes it.
            if (HandleToastTap(screenPoint))
            {
                clickPending = false;
                return;
            }
            // While a round is active, a click only polls round progress and never reaches the
            // world.
            if (isRoundActive)
            {
                PollRoundProgress();
                return;
            }
            if (IsInputBlocked())
                return;
            // Everything below works in world coordinates. Screen coordinates are mapped through
            // the active viewport and the camera matrix.
            Vector2 world = uiScaler.ScreenToWorld(screenPoint, ActiveViewport(), GetCameraMatrix());
            if (TryHandleWorldTap(world))
                return;
            if (!IsMobilePlatform())
            {
                KeyboardState state = Keyboard.GetState();
                // Shift+click steps one tile toward the clicked point instead of path-walking to
                // it.
                if (state.IsKeyDown(Keys.LeftShift) || state.IsKeyDown(Keys.RightShift))
                {
                    MoveToTile(world.X, world.Y);
                    return;
                }
            }
            // Avatars are tested in avatarById's enumeration order, and the first avatar whose box
            // contains the point takes the click.
            foreach (AtlasEntryInfo value in avatarById.Values)
            {
                if (IsAiHidden(value))
                    continue;
                // A pinned avatar with a positive SourceIndex other than the local player opens a
                // shop. The box is 44 px wide and spans from 32 + ScaleX/2 above the position to
                // 10 below; ScaleX 40 gives Y-52 to Y+10. If the point misses, the same avatar is
                // still tested by the kind checks below.
                if (value.IsPinned && value.SourceIndex > 0 && value.SourceIndex != gameSession?.GetLocalId())
                {
                    System.Numerics.Vector2 position = value.Motion.WorldPosition;
                    float top = 32f + value.ScaleX / 2f;
                    if (world.X >= position.X - 22f && world.X <= position.X + 22f && world.Y >= position.Y - top && world.Y <= position.Y + 10f)
                    {
                        // With noOpenShop enabled the click is swallowed: no shop opens and no
                        // walk starts.
                        if (IsFeatureEnabled("noOpenShop")) return;
                        if (IsOnline())
                            gameSession.OpenShop(value.SourceIndex);
                        return;
                    }
                }
                bool jobNpc = value.Generation == 101;
                bool kind102 = value.Generation == 102;
                bool kind8 = value.Generation == 8;
                bool kind5 = value.Generation == 5;
                bool otherKind = value.Generation == 4 || value.Generation == 10 || value.Generation == 103 || value.Generation == 104 || value.Generation == 203;
                // An avatar takes part only if it has a script key or one of the listed Generation
                // values. Others are passed over, so a click on them falls through to movement.
                if (!(value.Key.Length == 0 && !jobNpc && !kind102 && !kind8 && !kind5 && !otherKind))
                {
                    System.Numerics.Vector2 position = value.Motion.WorldPosition;
                    float top = 32f + value.ScaleX / 2f;
                    if (world.X >= position.X - 22f && world.X <= position.X + 22f && world.Y >= position.Y - top && world.Y <= position.Y + 10f)
                    {
                        if (jobNpc)
                        {
                            // Generation 101 opens the job dialog locally without contacting the
                            // server.
                            isJobDialogOpen = true;
                            return;
                        }
                        if (kind102)
                        {
                            if (IsOnline()) gameSession.SendInteract(102, -1, -1, true);
                        }
                        else if (kind8)
                        {
                            if (IsOnline()) gameSession.SendInteract(8, -1, -1, true);
                        }
                        else if (kind5)
                        {
                            if (IsOnline()) gameSession.SendInteract(5, -1, -1, true);
                        }
                        else if (otherKind)
                        {
                            // For the grouped kinds, the avatar's own Generation value is sent as
                            // the interaction kind.
                            if (IsOnline()) gameSession.SendInteract(value.Generation, -1, -1, true);
                        }
                        else if (IsOnline())
                        {
                            gameSession.RunScript(value.Key);
                        }
                        return;
                    }
                }
            }
            // With hasStall set, a click only shows the move warning and no building, interaction
            // or walk is tried.
            if (hasStall)
            {
                ShowMoveWarning();
            }
            else
            {
                if (IsLocked())
                {
                    ShowNotification(Translate("탈것에 탑승 중에는 움직일 수 없어요 — /내리기 로 내릴 수 있어요"), null);
                    return;
                }
                // Clicks before nextMoveTime are dropped without any notice.
                if (elapsedTime < nextMoveTime)
                    return;
                int? buildingId = FindBuildingIdAt(world.X, world.Y);
                if (buildingId.HasValue)
                {
                    if (IsOnline())
                        gameSession.EnterBuilding(buildingId.GetValueOrDefault());
                    return;
                }
                // Zero means nothing to interact with. When offline, a nonzero result also falls
                // to the else branch, so the click walks instead.
                int interactable = FindInteractableAt(world.X, world.Y);
                if (interactable != 0 && IsOnline())
                {
                    gameSession.SendInteract(interactable, -1, -1, false);
                }
                else
                {
                    hoverTimer = 0f;
                    // hoverTimer is reset so hover feedback restarts after a walk begins.
                    walker.MoveToPosition(world.ToNumerics(), map);
                    stepDone = true; // the tutorial's first step: a tap on the floor walks
                }
            }
        }

        /// <summary>
        /// Returns the Id of the first overlay with Text "e", Layer 82 and a nonzero Id whose
        /// padded box holds the point. The box pads the tile 40 px left and right, 90 px above and
        /// 8 px below, and Width is added to the vertical offset. For OffsetX 3, OffsetY 5 and
        /// Width 0 it covers x 56..168 and y 70..200.
        /// </summary>
        private int? FindBuildingIdAt(float x, float y)
        {
            foreach (OverlayList.Overlay item in mixer.Overlays)
            {
                if (!(item.Text != "e") && item.Layer == 82 && item.Id != 0)
                {
                    float left = item.OffsetX * 32;
                    float top = item.OffsetY * 32 + item.Width;
                    if (x >= left - 40f && x <= left + 32f + 40f && y >= top - 90f && y <= top + 32f + 8f)
                    {
                        return item.Id;
                    }
                }
            }
            return null;
        }

        /// <summary>shift+클릭: 목표 타일 방향으로 한 칸 걷는다</summary>
        private void MoveToTile(float x, float y)
        {
            // Floor keeps tiles correct for negative coordinates: x = -1 gives tile -1, where a
            // plain cast would give 0.
            int tileX = (int)System.MathF.Floor(x / 32f);
            int tileY = (int)System.MathF.Floor(y / 32f);
            int stepX = System.Math.Sign(tileX - walker.TileX);
            int stepY = System.Math.Sign(tileY - walker.TileY);
            // A click on the walker's own tile does nothing, so an active path is not cancelled.
            if (stepX == 0 && stepY == 0)
                return;
            walker.StopMovement();
            hoverTimer = 0f;
            // Encodes the direction as 5 plus stepX, minus 3 for down and plus 3 for up. Up-left
            // gives 7, right gives 6 and down-right gives 3; the value is never 5 because that
            // case returned above.
            pendingStep = 5 + stepX + (stepY > 0 ? -3 : stepY < 0 ? 3 : 0);
        }

        /// <summary>
        /// Finishes a right-button gesture by its mode: 1 runs the full right click and 2 steps one
        /// tile toward the point. Mode, pending click and cooldown are reset on every path, so the
        /// release cannot also count as a left click in the next two updates.
        /// </summary>
        private void HandleRightRelease(Vector2 screenPoint)
        {
            if (inputMode == 1)
            {
                HandleRightClick(screenPoint);
            }
            else if (inputMode == 2)
            {
                Vector2 world = uiScaler.ScreenToWorld(screenPoint, ActiveViewport(), GetCameraMatrix());
                MoveToTile(world.X, world.Y);
            }
            inputMode = 0;
            clickPending = false;
            clickCooldown = 2;
        }

        /// <summary>
        /// Reports whether the point is over an avatar a click would act on, using the same 44 px
        /// box as HandleLeftClick. The set of interactive Generation values here is 4 through 10,
        /// 101 through 104 and 203, or any avatar with a script key.
        /// </summary>
        private bool IsOverItemSlot(Vector2 screenPoint)
        {
            Vector2 world = uiScaler.ScreenToWorld(screenPoint, ActiveViewport(), GetCameraMatrix());
            foreach (AtlasEntryInfo value in avatarById.Values)
            {
                if (IsAiHidden(value))
                    continue;
                bool isShop = value.IsPinned && value.SourceIndex > 0 && value.SourceIndex != gameSession?.GetLocalId();
                bool isInteractive = value.Key.Length > 0 || !(value.Generation != 4 && value.Generation != 5 && value.Generation != 6 && value.Generation != 7 && value.Generation != 8 && value.Generation != 9 && value.Generation != 10 && (value.Generation < 101 || value.Generation > 104) && value.Generation != 203);
                if (isShop || isInteractive)
                {
                    System.Numerics.Vector2 position = value.Motion.WorldPosition;
                    float top = 32f + value.ScaleX / 2f;
                    if (world.X >= position.X - 22f && world.X <= position.X + 22f && world.Y >= position.Y - top && world.Y <= position.Y + 10f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>우클릭 대상 캐릭터 찾기 — 겹치면 Padding 이 0 인 쪽을, 같은 조건이면 더 아래쪽을 고른다</summary>
        private AtlasEntryInfo FindEntityAt(Vector2 world)
        {
            // Skips entries with a negative SourceIndex. Among overlapping hits, one with Padding
            // 0 beats one with nonzero Padding, and on a tie the larger world Y wins. The
            // half-width is 22 px times ScaleY when ScaleY is above 1, so ScaleY 2 gives 44.
            AtlasEntryInfo result = null;
            foreach (AtlasEntryInfo cha in avatarById.Values)
            {
                if (cha.SourceIndex < 0 || IsAiHidden(cha)) continue;
                var origin = cha.Motion.WorldPosition;
                float top = 32f + cha.ScaleX / 2f;
                float halfW = 22f * System.MathF.Max(1f, cha.ScaleY);
                if (world.X >= origin.X - halfW && world.X <= origin.X + halfW && world.Y >= origin.Y - top && world.Y <= origin.Y + 10f)
                {
                    // && binds tighter than ||, so the Y comparison is used only when both
                    // candidates have the same Padding-zero state.
                    if (result == null || (result.Padding != 0 && cha.Padding == 0) || (result.Padding == 0) == (cha.Padding == 0) && origin.Y > result.Motion.WorldPosition.Y)
                        result = cha;
                }
            }
            return result;
        }

        private void HandleRightClick(Vector2 screenPoint)
        {
            // The trail entry is recorded first, so DescribeLastSession can list the right click
            // even if handling it crashes.
            AppendTrailEntry($"우클릭 job={currentJobId} ui={currentMode}");
            Vector2 world = uiScaler.ScreenToWorld(screenPoint, ActiveViewport(), GetCameraMatrix());
            AtlasEntryInfo target = FindEntityAt(world);
            if (target == null)
            {
                // Entries with a negative SourceIndex are skipped by FindEntityAt, so they are
                // tested here with the fixed 44 px box. Only those with a script key are
                // inspected.
                foreach (AtlasEntryInfo value in avatarById.Values)
                {
                    if (value.SourceIndex >= 0)
                        continue;
                    if (value.Key.Length != 0 && !IsAiHidden(value))
                    {
                        System.Numerics.Vector2 position = value.Motion.WorldPosition;
                        float top = 32f + value.ScaleX / 2f;
                        if (world.X >= position.X - 22f && world.X <= position.X + 22f && world.Y >= position.Y - top && world.Y <= position.Y + 10f)
                        {
                            if (IsOnline())
                                gameSession.InspectScript(value.Key);
                            return;
                        }
                    }
                }
            }
            // World right-tap handlers run only when no character was hit. A character under the
            // pointer always takes priority.
            if (target == null && TryHandleRightTap(world))
                return;
            if (target != null)
            {
                // The character's fields are copied into the detail panel state and the old detail
                // lines are cleared before the profile request goes out. Lines from the previous
                // character are never shown for this one.
                selectedId = target.SourceIndex;
                playerName2 = target.Name;
                playerLevel = target.OffsetX;
                jobTitle = target.Tag;
                jobStage = target.OffsetY;
                detailOpen = true;
                detailLines.Clear();
                detailHidden = false;
                detailSubtitle = "";
                detailNote = "";
                ResetInputFlags();
                gameSession?.RequestProfile(target.SourceIndex);
                return;
            }
            if (activeScene.HitTestSpecialItem(world.X, world.Y, cellSize, IsMobilePlatform() ? 18f : 0f) != null)
            {
                // A special item takes the right click as an emote, with a different emote id
                // during a round.
                SendEmote(isRoundActive ? 42 : 62);
                return;
            }
            ItemRenderer.RenderedItem item = activeScene.HitTest(world.X, world.Y, cellSize, IsMobilePlatform() ? 18f : 0f);
            if (item != null && item.Id > 0 && (item.Kind == "t" || IsFurnitureItem(item) || IsSwitchItem(item) || activeScene.GetAlternateVariant(item) >= 0))
            {
                // Records the item, point and a deadline 0.3 s ahead instead of acting at once.
                // The action is left to whatever reads these fields before heldRightUntil passes.
                heldRightItem = item;
                heldRightPoint = screenPoint;
                heldRightUntil = elapsedTime + 0.3f;
                return;
            }
            // Short-circuit order matters: HandleCellClick runs only if drag mode was entered, and
            // the click ends here only if it handled the cell.
            if (IsFeatureEnabled("rcDropItem") && TryEnterDragMode() && HandleCellClick(world))
                return;
            // With nothing else hit, the clicked tile is sent as a kind-0 interaction, using Floor
            // so negative coordinates map to the tile below zero.
            int tileX = (int)System.MathF.Floor(world.X / 32f);
            int tileY = (int)System.MathF.Floor(world.Y / 32f);
            if (IsOnline())
                gameSession.SendInteract(0, tileX, tileY, false);
        }

        private void SetPendingTarget(int index, int invType)
        {
            // A negative index clears the pending request. Otherwise the nickname, map and walker
            // tile are stored with it, so ApplyPendingTarget can tell whether the player is still
            // where the request was made.
            pendingKey = index < 0 ? null : (nickname, currentMapName, walker.TileX, walker.TileY, index, invType);
        }

        // The player id and tile last sent with MoveTo.
        private (int Id, int X, int Y)? sentWalk;

        /// <summary>
        /// The own walk reaches the server: the tile the walker heads for (a click's target, a keyboard step's next tile, the
        /// start tile after login) goes out with MoveTo each time it changes, and again after a new login.
        /// </summary>
        private void ReportWalk()
        {
            // Nothing is sent before login and readiness. The first call after both become true
            // sends the current tile.
            if (walker == null || gameSession == null || !isLoggedIn || !isReady) return;
            // While walking, the destination's world position is floored to a tile, so (100.5, 70)
            // gives tile (3, 2). When idle, the displayed tile is used.
            var (x, y) = walker.TargetWorldPosition is System.Numerics.Vector2 t ? ((int)System.MathF.Floor(t.X / 32f), (int)System.MathF.Floor(t.Y / 32f)) : (walker.DisplayTileX, walker.DisplayTileY);
            var walk = (gameSession.GetPlayerId(), x, y);
            // Player id, x and y are compared together, so an unchanged tile is not resent, but a
            // login with a different player id sends it again.
            if (sentWalk == walk) return;
            sentWalk = walk;
            gameSession.MoveTo(x, y);
        }

        /// <summary>기억해 둔 칸에 그대로 서 있으면 보류된 요청을 보낸다</summary>
        private void ApplyPendingTarget()
        {
            // The pending request is cleared before the checks, so it is tried at most once and
            // dropped if the player has moved, changed map or changed nickname.
            if (!pendingKey.HasValue) return;
            var (v, m, x, y, index, invType) = pendingKey.GetValueOrDefault();
            pendingKey = null;
            if (v != nickname || m != currentMapName || x != walker.TileX || y != walker.TileY) return;
            gameSession?.SendInteract(0, index, invType, false);
        }

        /// <summary>
        /// Returns true when the pointer is consumed here. panelKind tracks the gesture: Left is
        /// idle, Right is a press on an inventory slot (awaySlot, slotIndex) and Center is a press
        /// on a map item (mapTarget). A press is started on justPressed, watched while isDown, and
        /// finished on justReleased through HandlePointerRelease.
        /// </summary>
        private bool HandlePointerInput(Vector2 point, bool justPressed, bool isDown, bool justReleased, bool trackHover)
        {
            // While an item is held or being dragged, or a dialog is open, every pointer event is
            // consumed and nothing else reacts.
            if (heldItem != null || draggedItem != null || activeDialogId != 0L)
            {
                return true;
            }
            bool inventoryMode = currentMode == InputState.LowerB;
            float scale = uiScaler.GetScale(base.GraphicsDevice.Viewport);
            if (panelKind != 0)
            {
                // A slot item that is worn, contained, or material-tracked never becomes a drag.
                // Releasing it beyond the threshold is ignored rather than moved.
                bool keepsPlace = panelKind == Alignment.Right && (IsWornOutfit(awaySlot) || (awaySlot != null && (ContainsItem(awaySlot.Id) || IsMaterialTracked(awaySlot.Id))));
                // The drag threshold scales with the UI: 14 px on desktop and 18 px on mobile, so
                // a scale of 1.5 gives 21 and 27 px.
                float threshold = (IsMobilePlatform() ? 18f : 14f) * scale;
                // A mobile press on a slot held at least 500 ms without leaving the threshold
                // opens the lock dialog. The press state is cleared, so the later release does
                // nothing.
                if (IsMobilePlatform() && isDown && !dragMoved && panelKind == Alignment.Right && awaySlot != null && inventoryMode && Vector2.Distance(point, dragStart) <= threshold && gameClock.ElapsedMilliseconds - pressStartMs >= 500)
                {
                    var pressedSlot = awaySlot;
                    panelKind = Alignment.Left;
                    awaySlot = null;
                    slotIndex = -1;
                    dragMoved = false;
                    lastTapItemId = 0L;
                    longPressed = true;
                    OpenLockDialog(pressedSlot);
                    return true;
                }
                // Passing the threshold turns the press into a drag, unless the pointer is still
                // over the same inventory cell. lastTapItemId is cleared so the drag cannot
                // complete a double tap.
                if (isDown && !dragMoved && !keepsPlace && Vector2.Distance(point, dragStart) > threshold)
                {
                    bool sameSlot = false;
                    if (panelKind == Alignment.Right && inventoryMode)
                    {
                        sameSlot = GetCellIndexAt(point.X, point.Y) == slotIndex;
                    }
                    if (!sameSlot)
                    {
                        dragMoved = true;
                        lastTapItemId = 0L;
                    }
                }
                if (justReleased)
                {
                    // The release is skipped only for keepsPlace items pulled beyond the
                    // threshold. The press state is cleared in every case.
                    if (!(keepsPlace && Vector2.Distance(point, dragStart) > threshold))
                    {
                        HandlePointerRelease(point);
                    }
                    panelKind = Alignment.Left;
                    mapTarget = null;
                    awaySlot = null;
                    slotIndex = -1;
                    dragMoved = false;
                }
                return true;
            }
            Vector2 world = uiScaler.ScreenToWorld(point, ActiveViewport(), GetCameraMatrix());
            if (justPressed)
            {
                if (inventoryMode)
                {
                    int cellIndex = GetCellIndexAt(point.X, point.Y);
                    if (cellIndex >= 0)
                    {
                        var slot = slots[cellIndex];
                        if (slot != null)
                        {
                            panelKind = Alignment.Right;
                            awaySlot = slot;
                            slotIndex = cellIndex;
                            dragStart = point;
                            dragMoved = false;
                            sceneTransition = null;
                            pressStartMs = gameClock.ElapsedMilliseconds;
                            // A press and release in the same update is handled at once and the
                            // state reset, so a very fast tap still counts.
                            if (justReleased)
                            {
                                HandlePointerRelease(point);
                                panelKind = Alignment.Left;
                                awaySlot = null;
                                slotIndex = -1;
                                dragMoved = false;
                            }
                            return true;
                        }
                    }
                    // A press in the exclusion area outside any occupied slot is not consumed,
                    // leaving it to the caller's other handlers.
                    if (UiRenderer.Contains(exclusionRect, point))
                    {
                        return false;
                    }
                }
                // Holding Alt skips map-item presses, so the click can reach the world instead.
                if (!IsAltHeld())
                {
                    ItemRenderer.RenderedItem item = activeScene.HitTest(world.X, world.Y, cellSize, IsMobilePlatform() ? 18f : 0f);
                    if (item != null)
                    {
                        // Items with a negative Id that are neither pinned nor selectable are not
                        // consumed. Items of kind "t" are left to the caller as well.
                        if (item.Id < 0 && !item.IsPinned && !item.IsSelectable)
                        {
                            return false;
                        }
                        if (item.Kind == "t")
                        {
                            return false;
                        }
                        panelKind = Alignment.Center;
                        mapTarget = item;
                        dragStart = point;
                        dragMoved = false;
                        sceneTransition = null;
                        if (justReleased)
                        {
                            HandlePointerRelease(point);
                            panelKind = Alignment.Left;
                            mapTarget = null;
                            dragMoved = false;
                        }
                        return true;
                    }
                }
            }
            // Hover is refreshed only when tracking is requested and no button is down, with zero
            // touch tolerance, so hover does not change during a drag.
            if (trackHover && !isDown)
            {
                sceneTransition = activeScene.HitTest(world.X, world.Y, cellSize, 0f);
            }
            return false;
        }

        /// <summary>
        /// Resolves a finished press using the state HandlePointerInput set. Right is a tap, double
        /// tap, slot move, stack split or placement of an inventory item. Center is removing,
        /// moving or walking to a map item. An idle panelKind does nothing.
        /// </summary>
        private void HandlePointerRelease(Vector2 point)
        {
            float scale = uiScaler.GetScale(base.GraphicsDevice.Viewport);
            float threshold = (IsMobilePlatform() ? 18f : 14f) * scale;
            // A release beyond the threshold counts as moved even if no drag was flagged during
            // the press.
            bool moved = dragMoved || Vector2.Distance(point, dragStart) > threshold;
            bool inventoryMode = currentMode == InputState.LowerB;
            bool overExclusion = inventoryMode && UiRenderer.Contains(exclusionRect, point);
            int targetSlot = ((!inventoryMode) ? (-1) : GetCellIndexAt(point.X, point.Y));
            Vector2 world = uiScaler.ScreenToWorld(point, ActiveViewport(), GetCameraMatrix());
            // The cast truncates toward zero, so world x = -10 gives tile 0 here, while Floor
            // elsewhere in this class gives -1.
            int tileX = (int)(world.X / 32f);
            int tileY = (int)(world.Y / 32f);
            if (panelKind == Alignment.Right)
            {
                var source = awaySlot;
                if (source != null)
                {
                    if (!moved)
                    {
                        long elapsedMilliseconds = gameClock.ElapsedMilliseconds;
                        // A second tap on the same item within 500 ms uses it while online.
                        // Otherwise the tap is recorded and the item selected, so offline every
                        // tap only selects.
                        if (source.Id == lastTapItemId && elapsedMilliseconds - lastTapMs < 500 && IsOnline())
                        {
                            lastTapItemId = 0L;
                            gameSession.UseItem(source.Id);
                        }
                        else
                        {
                            lastTapItemId = source.Id;
                            lastTapMs = elapsedMilliseconds;
                            selectedItemId2 = source.Id;
                        }
                        return;
                    }
                    if (targetSlot >= 0 && targetSlot != slotIndex)
                    {
                        var destination = ((targetSlot >= 0 && targetSlot < slots.Length) ? slots[targetSlot] : null);
                        // Stacking needs a nonzero DefId equal on both sides and a destination
                        // MaxStack above 1. room is how many more the destination can hold.
                        bool stackable = destination != null && source.DefId != 0 && destination.DefId == source.DefId && destination.MaxStack > 1;
                        int room = (stackable ? (destination.MaxStack - destination.Quantity) : 0);
                        if (source.Quantity > 1 && (destination == null || (stackable && room > 0)))
                        {
                            if (IsBulkModifierHeld())
                            {
                                // Destination Quantity 8 of MaxStack 10 with source Quantity 5
                                // gives room 2, so amount 2 and a split of 2. An empty destination
                                // gives amount 5, which equals the source, so splitAmount 0 moves
                                // the whole stack.
                                int amount = (destination == null) ? source.Quantity : Math.Min(source.Quantity, room);
                                int splitAmount = (amount >= source.Quantity) ? 0 : amount;
                                if (IsOnline())
                                {
                                    gameSession.MoveItem(source.Id, "inventory", targetSlot, splitAmount);
                                }
                                else
                                {
                                    inventory.TransferStack(source.Id, targetSlot, amount);
                                }
                            }
                            else
                            {
                                // Without the bulk modifier, the source and target are stored and
                                // messageKind takes the suggested amount, leaving the split to the
                                // quantity prompt that draggedItem starts.
                                draggedItem = source;
                                quantitySlot = targetSlot;
                                pendingFocusReset = true;
                                ResetInputFlags();
                                messageKind = ((destination == null) ? source.Quantity : Math.Min(source.Quantity, room));
                            }
                        }
                        else if (IsOnline())
                        {
                            gameSession.MoveItem(source.Id, "inventory", targetSlot, 0);
                        }
                        else
                        {
                            inventory.TransferStack(source.Id, targetSlot, 0);
                        }
                        return;
                    }
                    // Dropping on the exclusion area outside any cell cancels without notice.
                    if (overExclusion)
                    {
                        return;
                    }
                    // Otherwise the item is placed on the world tile under the pointer if that
                    // tile allows it and is free.
                    if (!CanPlaceAt(tileX, tileY) || IsTileOccupied(tileX, tileY, null))
                    {
                        ShowNotification(Translate("그 위치에는 놓을 수 없습니다."), null);
                    }
                    else if (TryBeginPlacement(source, tileX, tileY))
                    {
                        ResetInputFlags();
                    }
                }
            }
            else if (panelKind == Alignment.Center && mapTarget != null)
            {
                ItemRenderer.RenderedItem item = mapTarget;
                if (item.IsSelectable)
                {
                    // A selectable item that is disabled and dragged moves the whole selection.
                    // Any other release on a selectable item removes its effect.
                    if (moved && item.IsDisabled)
                    {
                        if (!CanPlaceAt(tileX, tileY))
                        {
                            ShowNotification(Translate("그 위치에는 놓을 수 없습니다."), null);
                        }
                        else if (IsOnline())
                        {
                            gameSession.MoveSelection(tileX, tileY);
                        }
                    }
                    else
                    {
                        RemoveEffect(item);
                    }
                }
                else if (overExclusion)
                {
                    RemoveEffect(item);
                }
                else if (item.IsHidden)
                {
                    RemoveEffect(item);
                }
                else if (moved)
                {
                    if (!CanPlaceAt(tileX, tileY) || IsTileOccupied(tileX, tileY, item))
                    {
                        ShowNotification(Translate("그 위치에는 놓을 수 없습니다."), null);
                    }
                    else
                    {
                        item.GridX = tileX;
                        item.GridY = tileY;
                        ApplyEffectTint(item);
                    }
                }
                else if (!item.IsSelectable && IsAltHeld())
                {
                    MoveToItem(item);
                }
                else if (item.IsPinned)
                {
                    RemoveEffect(item);
                }
                else if (item.Kind == "t")
                {
                    MoveToItem(item);
                }
                else
                {
                    RemoveEffect(item);
                }
            }
        }

        /// <summary>
        /// Desktop only. Besides the keyboard state, extraKeyCheck is asked, so Alt can count as
        /// held through that delegate as well.
        /// </summary>
        private bool IsAltHeld()
        {
            if (IsMobilePlatform())
            {
                return false;
            }
            KeyboardState state = Keyboard.GetState();
            if (state.IsKeyDown(Keys.LeftAlt) || state.IsKeyDown(Keys.RightAlt))
            {
                return true;
            }
            if (extraKeyCheck != null && (extraKeyCheck(Keys.LeftAlt) || extraKeyCheck(Keys.RightAlt)))
            {
                return true;
            }
            return false;
        }

        private void MoveToItem(ItemRenderer.RenderedItem item)
        {
            if (IsLocked())
            {
                ShowNotification(Translate("탈것에 탑승 중에는 움직일 수 없어요 — /내리기 로 내릴 수 있어요"), null);
                return;
            }
            // Walks to the center of the item's tile: GridX 3 gives x = 3 * 32 + 16 = 112.
            walker.MoveToPosition(new System.Numerics.Vector2(item.GridX * 32 + 16f, item.GridY * 32 + 16f), map);
        }
    }

    /// <summary>
    /// The JSON names here are the keys SendPendingCrashReports reads back from crash_pending.log,
    /// so renaming one breaks the replay of crash lines already written.
    /// </summary>
    internal sealed class ErrorReport
    {
        [System.Text.Json.Serialization.JsonPropertyName("category")] public string Category { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("exType")] public string ExceptionType { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("message")] public string Message { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("stack")] public string StackTrace { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("platform")] public string Platform { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("terminating")] public bool IsTerminating { get; set; }
    }

    [System.Text.Json.Serialization.JsonSerializable(typeof(ErrorReport))]
    internal partial class CrashJsonContext : System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
