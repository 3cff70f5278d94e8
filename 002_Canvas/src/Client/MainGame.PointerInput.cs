/*
 * Turns crash snapshots into readable reports, saves and replays crash records, times each frame
 * to report hitches, and routes pointer input to shops, actors, NPCs and world objects. Crash
 * handling runs in order. InstallCrashHandlers sets crashPendingPath. OnUnhandledCrash appends
 * JSON lines to that file. ReportPendingCrashes later sends those lines to Listener and deletes
 * the file. Frame timing is a chain of timestamps: BeginFrameTiming, MarkLogicStart,
 * MarkDrawStart, MarkFlushTimestamp and EndDraw fill shared tick fields, which RecordFrameSample
 * reads when the next frame begins. Pointer handling goes from UpdatePointerInput through
 * HandleWorldClick, and from ResolveClickMode to HandleRightClick or WalkToTile.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using b;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client;

public partial class MainGame : Game {
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// <summary>
    /// Writes a header line (start, alive, map, ui, then job, dev, avail in MB, players and scr if
    /// present), then the mem text, then each trail entry indented on its own line. If parsing or
    /// reading fails partway, the text built so far is kept and the damaged-file message is added
    /// after it.
    /// </summary>
    private static string FormatSnapshotJson(string json)
    {
        StringBuilder builder = new StringBuilder();
        // Stays DateTime.MinValue unless "start" parses. ReadRecentEventLog treats MinValue as
        // "apply no time filter".
        DateTime startTime = DateTime.MinValue;
        try
        {
            ChannelElement snapshot;
            using JsonDocument document = JsonDocument.Parse(json);
            snapshot.Element = document.RootElement;
            // The TryParse result is ignored. On failure startTime is left at DateTime.MinValue,
            // and RoundtripKind keeps the Kind or offset that an ISO 8601 string carries.
            DateTime.TryParse(ReadStringProperty("start", ref snapshot), null, DateTimeStyles.RoundtripKind, out startTime);
            builder.Append("start=").Append(ReadStringProperty("start", ref snapshot)).Append(" lastAlive=").Append(ReadStringProperty("alive", ref snapshot))
                .Append(" map=")
                .Append(ReadStringProperty("map", ref snapshot))
                .Append(" ui=")
                .Append(ReadStringProperty("ui", ref snapshot));
            // Numeric fields are added only when the property exists and is a JSON number, so a
            // string-valued "job" is skipped without error.
            if (snapshot.Element.TryGetProperty("job", out var job) && job.ValueKind == JsonValueKind.Number)
            {
                builder.Append(" job=").Append(job.GetInt32());
            }
            if (ReadStringProperty("dev", ref snapshot).Length > 0)
            {
                builder.Append(" dev=").Append(ReadStringProperty("dev", ref snapshot));
            }
            if (snapshot.Element.TryGetProperty("avail", out var available) && available.ValueKind == JsonValueKind.Number)
            {
                builder.Append(" avail=").Append(available.GetInt64()).Append("MB");
            }
            if (snapshot.Element.TryGetProperty("players", out var players) && players.ValueKind == JsonValueKind.Number)
            {
                builder.Append(" players=").Append(players.GetInt32());
            }
            if (ReadStringProperty("scr", ref snapshot).Length > 0)
            {
                builder.Append(" scr=").Append(ReadStringProperty("scr", ref snapshot));
            }
            builder.Append('\n');
            if (ReadStringProperty("mem", ref snapshot).Length > 0)
            {
                builder.Append(ReadStringProperty("mem", ref snapshot)).Append('\n');
            }
            // GetString throws for a trail element that is not a string or null. That sends
            // control to the catch block, so earlier trail lines stay and the damaged-file line
            // follows them.
            if (snapshot.Element.TryGetProperty("trail", out var trail) && trail.ValueKind == JsonValueKind.Array)
            {
                builder.Append("직전 행동:\n");
                foreach (JsonElement step in trail.EnumerateArray())
                {
                    builder.Append("  ").Append(step.GetString()).Append('\n');
                }
            }
        }
        catch
        {
            builder.Append("표시 파일 손상\n");
        }
        // This sits outside the try block, so on Windows the event log section is added even when
        // the snapshot JSON could not be parsed.
        if (OperatingSystem.IsWindows())
        {
            builder.Append(ReadRecentEventLog(startTime));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Runs wevtutil through cmd and asks for up to 30 Application events with ID 1000, 1026 or
    /// 1002 from the last 1,209,600,000 ms (14 days). The /rd:true switch returns them newest
    /// first, in text form. "chcp 65001" switches the console to UTF-8 to match
    /// StandardOutputEncoding. Any exception becomes a one-line failure message instead of being
    /// thrown.
    /// </summary>
    private static string ReadRecentEventLog(DateTime since)
    {
        try
        {
            string processName = Process.GetCurrentProcess().ProcessName;
            ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", "/d /c chcp 65001 >nul & wevtutil qe Application \"/q:*[System[(EventID=1000 or EventID=1026 or EventID=1002) and TimeCreated[timediff(@SystemTime) <= 1209600000]]]\" /c:30 /rd:true /f:text")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using Process process = Process.Start(startInfo);
            if (process == null)
            {
                return "";
            }
            // Standard output is read asynchronously before waiting, so the child cannot stall on
            // a full pipe while this thread blocks in WaitForExit.
            System.Threading.Tasks.Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
            // Waits at most 5 seconds. Kill errors are swallowed because the process may already
            // have exited between the timeout and the kill.
            if (!process.WaitForExit(5000))
            {
                try
                {
                    process.Kill();
                }
                catch
                {
                }
                return "이벤트 로그 조회 시간 초과\n";
            }
            string output = outputTask.Result;
            StringBuilder builder = new StringBuilder();
            int matched = 0;
            // Splits the text output into chunks at each "Event[" marker. Each chunk is then
            // checked on its own for the current process name.
            string[] events = output.Split("Event[", StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in events)
            {
                if (entry.IndexOf(processName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string dateText = ExtractValue(entry, "Date:");
                    // An entry is kept when no start time is known, when its Date line will not
                    // parse, or when it is no earlier than 5 seconds before since. For example,
                    // with since at 12:00:10, an event at 12:00:06 is kept and one at 12:00:04 is
                    // dropped. The event date is read as local time and converted to UTC.
                    if (since == DateTime.MinValue || !DateTime.TryParse(dateText, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out var eventTime) || !(eventTime < since.AddSeconds(-5.0)))
                    {
                        builder.Append("--- Windows 이벤트 ---\n").Append(RedactUserLines(entry)).Append('\n');
                        // Stops after two matches. Because results come newest first, these are
                        // the two most recent qualifying events.
                        if (++matched >= 2)
                        {
                            break;
                        }
                    }
                }
            }
            return (matched > 0) ? builder.ToString() : "Windows 이벤트 로그에 해당 기록 없음\n";
        }
        catch (Exception ex)
        {
            return "이벤트 로그 조회 실패: " + ex.Message + "\n";
        }
    }

    /// <summary>
    /// Anything that is neither iOS nor Android, including every desktop OS, reports "desktop".
    /// </summary>
    private static string GetPlatformName()
    {
        if (OperatingSystem.IsIOS())
        {
            return "ios";
        }
        if (OperatingSystem.IsAndroid())
        {
            return "android";
        }
        return "desktop";
    }

    /// <summary>
    /// Runs only once per instance, guarded by crashHandlerInstalled. If creating the data
    /// directory or the running-state file throws, crashPendingPath is cleared so crash records
    /// skip the file. The event handlers are still attached either way.
    /// </summary>
    private void InstallCrashHandlers()
    {
        if (crashHandlerInstalled)
        {
            return;
        }
        crashHandlerInstalled = true;
        try
        {
            string dataRoot = GetStreetDataRoot();
            Directory.CreateDirectory(dataRoot);
            crashPendingPath = Path.Combine(dataRoot, "crash_pending.log");
            InitializeRunningStateFile(dataRoot);
        }
        catch
        {
            crashPendingPath = "";
        }
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    /// <summary>
    /// The crash is written to crash_pending.log before Listener is called. If the process dies
    /// before the listener finishes, ReportPendingCrashes can still send the record on a later run.
    /// Every failure is swallowed, so reporting a crash cannot throw from inside the crash handler.
    /// </summary>
    private void OnUnhandledCrash(string category, Exception exception, bool isTerminating)
    {
        try
        {
            string exceptionType = exception.GetType().Name;
            string message = exception.Message ?? "";
            string stackTrace = exception.StackTrace ?? "";
            if (!string.IsNullOrEmpty(crashPendingPath))
            {
                try
                {
                    // Each record is serialized as a single line and followed by a newline. This
                    // lets ReportPendingCrashes read the file with ReadAllLines and parse each
                    // record separately.
                    string line = JsonSerializer.Serialize(new CrashRecord
                    {
                        ioi = category,
                        a = exceptionType,
                        B = message,
                        b = stackTrace,
                        C = GetPlatformName(),
                        c = isTerminating
                    }, JsonSettings.b().ioj);
                    File.AppendAllText(crashPendingPath, line + "\n");
                }
                catch
                {
                }
            }
            Listener?.A(category, exceptionType, message, stackTrace, GetPlatformName(), "");
        }
        catch
        {
        }
    }

    /// <summary>
    /// First continues the running-state task, then replays saved crashes only when both a file
    /// path and Listener exist. An empty category becomes "crash-pending", an empty platform
    /// becomes the current one, and each replay is tagged "pending".
    /// </summary>
    private void ReportPendingCrashes()
    {
        ContinueRunningStateTask();
        if (string.IsNullOrEmpty(crashPendingPath) || Listener == null)
        {
            return;
        }
        try
        {
            if (!File.Exists(crashPendingPath))
            {
                return;
            }
            string[] lines = File.ReadAllLines(crashPendingPath);
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                // Each line is parsed inside its own try block. A malformed line is skipped
                // without stopping the lines after it.
                try
                {
                    JsonElementHolderC record;
                    using JsonDocument document = JsonDocument.Parse(line);
                    record.Value = document.RootElement;
                    Listener.A(ReadStringValue("category", ref record).Length > 0 ? ReadStringValue("category", ref record) : "crash-pending", ReadStringValue("exType", ref record), ReadStringValue("message", ref record), ReadStringValue("stack", ref record), (ReadStringValue("platform", ref record).Length > 0) ? ReadStringValue("platform", ref record) : GetPlatformName(), "pending");
                }
                catch
                {
                }
            }
            // The file is deleted after the loop, whether or not each line parsed or was sent.
            File.Delete(crashPendingPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Converts a Stopwatch tick difference to milliseconds. For example, 30,000 ticks at a
    /// Frequency of 10,000,000 gives 30,000 × 1000 / 10,000,000 = 3.0 ms.
    /// </summary>
    private static double ElapsedMs(long startTicks, long endTicks)
    {
        return (double)(endTicks - startTicks) * 1000.0 / (double)Stopwatch.Frequency;
    }

    /// <summary>
    /// On mobile this returns at once, so no frame samples are taken there. This timestamp ends the
    /// previous frame: its sample is recorded here, at the start of the next frame. On the first
    /// call frameStartTicks is 0, so only the baseline is set.
    /// </summary>
    private void BeginFrameTiming()
    {
        if (IsMobilePlatform())
        {
            return;
        }
        long now = Stopwatch.GetTimestamp();
        if (frameStartTicks != 0)
        {
            RecordFrameSample(now);
        }
        frameStartTicks = now;
        logicStartTicks = now;
        isDrawPhase = false;
    }

    private void MarkLogicStart()
    {
        logicStartTicks = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// presentStartTicks starts equal to drawStartTicks until EndDraw updates it. Clearing both
    /// flush marks stops a stale pair from an earlier frame from passing the ordering check in
    /// RecordFrameSample.
    /// </summary>
    private void MarkDrawStart()
    {
        drawStartTicks = Stopwatch.GetTimestamp();
        presentStartTicks = drawStartTicks;
        isDrawPhase = true;
        flushStartTicks = (flushEndTicks = 0L);
    }

    /// <summary>
    /// Phase 0 stamps the flush start and any other value stamps the flush end. The two stamps
    /// bound the fx share of the draw time.
    /// </summary>
    private void MarkFlushTimestamp(int phase)
    {
        if (phase == 0)
        {
            flushStartTicks = Stopwatch.GetTimestamp();
        }
        else
        {
            flushEndTicks = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// presentStartTicks is taken before SaveScreenshot and base.EndDraw, so the measured swap time
    /// includes screenshot saving. endDrawTicks marks where the pump segment begins.
    /// </summary>
    protected override void EndDraw()
    {
        presentStartTicks = Stopwatch.GetTimestamp();
        SaveScreenshot();
        base.EndDraw();
        endDrawTicks = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Skips a frame and restarts the window whenever the window is unfocused and not owned, bnv is
    /// null, street sync is active, WindowHelper.D returns true, or the map has changed. Each skip
    /// also sets a 10-unit cooldown.
    /// </summary>
    private void RecordFrameSample(long now)
    {
        double frameMs = ElapsedMs(frameStartTicks, now);
        double frameSeconds = frameMs / 1000.0;
        // reportElapsedMs and hitchCooldownMs both count in seconds, because frameSeconds is added
        // to or taken from them. So 600.0 below is about ten minutes since the last report, and a
        // cooldown of 10.0 is about ten seconds.
        reportElapsedMs += frameSeconds;
        if ((!base.IsActive && !IsForegroundWindowOwned()) || bnv == null || IsStreetSyncActive() || WindowHelper.D(base.Window.Handle) || prevMapName != currentMapName)
        {
            prevMapName = currentMapName;
            hitchCooldownMs = 10.0;
            ResetHitchWindow();
            return;
        }
        if (hitchCooldownMs > 0.0)
        {
            hitchCooldownMs -= frameSeconds;
            ResetHitchWindow();
            return;
        }
        // The first counted frame of a window takes GC counts and the total pause time as
        // baselines. The report then shows only the collections that happened inside the window.
        if (windowFrameCount == 0)
        {
            gcGen0Baseline = GC.CollectionCount(0);
            gcGen1Baseline = GC.CollectionCount(1);
            gcGen2Baseline = GC.CollectionCount(2);
            ElapsedTimeSpan = GC.GetTotalPauseDuration();
        }
        windowFrameCount++;
        slowWindowSeconds += frameSeconds;
        // Only frames over 50 ms add to the phase breakdown. The wait time is the span from frame
        // start to the last MarkLogicStart.
        if (frameMs > 50.0)
        {
            slowFrameCount++;
            slowFrameTotalMs += frameMs;
            if (frameMs > slowFrameMaxMs)
            {
                slowFrameMaxMs = frameMs;
            }
            waitTotalMs += ElapsedMs(frameStartTicks, logicStartTicks);
            composeTotalMs += ItemRenderer.C();
            composeCount += ItemRenderer.c();
            if (!base.IsActive)
            {
                inactiveFrameCount++;
            }
            glSyncTotalMs += lastFrameMs;
            // When drawing happened, the frame is split into logic (logicStart to drawStart), draw
            // (drawStart to presentStart) and present (presentStart to now). For example, marks at
            // 0, 5, 40 and 60 ms give 5 ms of logic, 35 ms of draw and 20 ms of present.
            if (isDrawPhase)
            {
                logicTotalMs += ElapsedMs(logicStartTicks, drawStartTicks);
                drawTotalMs += ElapsedMs(drawStartTicks, presentStartTicks);
                presentTotalMs += ElapsedMs(presentStartTicks, now);
                // The map, fx and ui split is added only when the flush marks fall in order inside
                // the draw span. Frames without both flush marks, which stay 0, are left out.
                if (flushStartTicks >= drawStartTicks && flushEndTicks >= flushStartTicks && presentStartTicks >= flushEndTicks)
                {
                    mapSplitMs += ElapsedMs(drawStartTicks, flushStartTicks);
                    fxSplitMs += ElapsedMs(flushStartTicks, flushEndTicks);
                    uiSplitMs += ElapsedMs(flushEndTicks, presentStartTicks);
                }
                if (endDrawTicks >= presentStartTicks && now >= endDrawTicks)
                {
                    swapSplitMs += ElapsedMs(presentStartTicks, endDrawTicks);
                    pumpSplitMs += ElapsedMs(endDrawTicks, now);
                }
            }
            else
            {
                logicTotalMs += ElapsedMs(logicStartTicks, now);
            }
        }
        // A window closes once it has counted 10 seconds of frames. It reports only with at least
        // 10 slow frames or at least 2000 ms of slow time, with fewer than 4 reports so far, and
        // after at least 600 seconds since the last report. For example, 12 frames of 60 ms
        // qualify through the count rule.
        if (!(slowWindowSeconds < 10.0))
        {
            if ((slowFrameCount >= 10 || slowFrameTotalMs >= 2000.0) && hitchReportCount < 4 && reportElapsedMs >= 600.0)
            {
                LogHitchReport();
            }
            ResetHitchWindow();
        }
    }

    /// <summary>
    /// Clears only the per-window totals. hitchReportCount, reportElapsedMs and the cooldown carry
    /// over, and the GC baselines are taken again when windowFrameCount next goes from 0.
    /// </summary>
    private void ResetHitchWindow()
    {
        slowWindowSeconds = 0.0;
        windowFrameCount = 0;
        slowFrameCount = 0;
        slowFrameTotalMs = (slowFrameMaxMs = (waitTotalMs = (logicTotalMs = (drawTotalMs = (presentTotalMs = (composeTotalMs = 0.0))))));
        composeCount = 0;
        mapSplitMs = (fxSplitMs = (uiSplitMs = (swapSplitMs = (pumpSplitMs = 0.0))));
        inactiveFrameCount = 0;
        glSyncTotalMs = 0.0;
    }

    /// <summary>
    /// The report count and timer are updated before anything that could throw, so a failed report
    /// still counts toward the limit of 4 reports. The summary holds the window statistics and GC
    /// deltas; details holds device, settings, memory and timing-split context. Both go to the boot
    /// log and to Listener.
    /// </summary>
    private void LogHitchReport()
    {
        hitchReportCount++;
        reportElapsedMs = 0.0;
        try
        {
            string adapterName = "?";
            try
            {
                adapterName = GraphicsAdapter.DefaultAdapter.Description ?? "?";
            }
            catch
            {
            }
            PresentationParameters presentation = base.GraphicsDevice.PresentationParameters;
            double gcPauseMs = (GC.GetTotalPauseDuration() - ElapsedTimeSpan).TotalMilliseconds;
            long workingSetMb = 0L;
            try
            {
                using Process process = Process.GetCurrentProcess();
                // 1048576 is the number of bytes in one MiB, so the working set is reported in
                // whole megabytes.
                workingSetMb = process.WorkingSet64 / 1048576;
            }
            catch
            {
            }
            string summary = $"{slowWindowSeconds:0}s 중 느린 프레임 {slowFrameCount}/{windowFrameCount} 합 {slowFrameTotalMs:0}ms 최대 {slowFrameMaxMs:0}ms" + $" | 잠 {waitTotalMs:0} 로직 {logicTotalMs:0} 그리기 {drawTotalMs:0} 표시 {presentTotalMs:0} | GC {GC.CollectionCount(0) - gcGen0Baseline}/{GC.CollectionCount(1) - gcGen1Baseline}/{GC.CollectionCount(2) - gcGen2Baseline} 멈춤 {gcPauseMs:0}ms";
            string details = $"gpu={adapterName} bb={presentation.BackBufferWidth}x{presentation.BackBufferHeight} fpsCap={GetSettingValue("fpsCap")} fx={(fxEnabled ? 1 : 0)} weather={lastKeyCode} map={currentMapName} others={ObjectsById.Count} mem={workingSetMb}MB cpu={Environment.ProcessorCount} lowSpec={lowSpecLevel} idleSkip={GetSettingValue("idleDrawSkip")} os={Environment.OSVersion.Version} compose={composeTotalMs:0}ms/{composeCount} avtex={ItemRenderer.A() / 1048576}MB" + $" split=map{mapSplitMs:0}/fx{fxSplitMs:0}/ui{uiSplitMs:0}/swap{swapSplitMs:0}/pump{pumpSplitMs:0} glsync={glSyncTotalMs:0} vsg={FormatStallStatus()} notFg={inactiveFrameCount} vsync={(GraphicsManager.SynchronizeWithVerticalRetrace ? 1 : 0)} {WindowHelper.b(base.Window.Handle)}";
            LogBoot("[hitch] " + summary + " | " + details);
            Listener?.A("perf", "Hitch", summary, "", "desktop", details);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing unless commandHandlerEnabled is set and OnGameCreated has a subscriber.
    /// Exceptions thrown by the handler are swallowed.
    /// </summary>
    private void InvokeCommandHandler(CommandCodes code)
    {
        if (!commandHandlerEnabled || OnGameCreated == null)
        {
            return;
        }
        try
        {
            OnGameCreated(code);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Codes w0001 and w0005 both map to CommandCodes.b. Codes w0006, Chr/chr00126 and Chr/chr00127
    /// map to CommandCodes.A. Any other string, including w0004, does nothing.
    /// </summary>
    private void DispatchCommandCode(string code)
    {
        switch (code)
        {
            case "w0001":
                InvokeCommandHandler(CommandCodes.b);
                break;
            case "w0002":
                InvokeCommandHandler(CommandCodes.a);
                break;
            case "w0003":
                InvokeCommandHandler(CommandCodes.B);
                break;
            case "w0005":
                InvokeCommandHandler(CommandCodes.b);
                break;
            case "w0006":
                InvokeCommandHandler(CommandCodes.A);
                break;
            case "Chr/chr00126":
            case "Chr/chr00127":
                InvokeCommandHandler(CommandCodes.A);
                break;
        }
    }

    /// <summary>
    /// Each check below returns early, so their order sets priority. Confirm dialogs, selections,
    /// notices, meter mode and input blocking come first, then shift-walk, then shop and actor
    /// hits, then NPCs, and finally targets or movement.
    /// </summary>
    private void HandleLeftClick(Vector2 screenPos)
    {
        if (!IsMobilePlatform() && isPendingClose && IsSettingEnabled("keyboardWalk"))
        {
            ClearInput();
        }
        if (IsConfirmOpen() || HasSelection3() || TryClickNotice(screenPos))
        {
            return;
        }
        if (isMeterActive)
        {
            SendMeterUpdate();
            return;
        }
        if (IsInputBlocked())
        {
            return;
        }
        Vector2 worldPos = scaler.A(screenPos, GameViewport(), bP());
        if (a(worldPos))
        {
            return;
        }
        if (!IsMobilePlatform())
        {
            KeyboardState state = Keyboard.GetState();
            // On desktop, a click with either Shift key steps one tile toward the point and does
            // not interact with anything there.
            if (state.IsKeyDown(Keys.LeftShift) || state.IsKeyDown(Keys.RightShift))
            {
                WalkToTile(worldPos.X, worldPos.Y);
                return;
            }
        }
        foreach (ActorView actor in ObjectsById.Values)
        {
            if (ShouldHideEntity(actor))
            {
                continue;
            }
            // Shops owned by others are hit-tested first. If Listener is null, ownShopId is null
            // and every positive fdh counts as someone else's. The hit box is ±22 px wide and runs
            // from 32 + fdt/2 px above the anchor to 10 px below it; for example, fdt 64 gives a
            // top edge 64 px above.
            if (actor.feb && actor.fdh > 0)
            {
                int? ownShopId = Listener?.a();
                if (actor.fdh != ownShopId)
                {
                    System.Numerics.Vector2 shopPos = actor.fdl.E();
                    float shopTop = 32f + (float)actor.fdt / 2f;
                    if (worldPos.X >= shopPos.X - 22f && worldPos.X <= shopPos.X + 22f && worldPos.Y >= shopPos.Y - shopTop && worldPos.Y <= shopPos.Y + 10f)
                    {
                        if (IsSettingEnabled("noOpenShop"))
                        {
                            return;
                        }
                        if (bS())
                        {
                            Listener.C(actor.fdh);
                        }
                        return;
                    }
                }
            }
            bool isKind101 = actor.G == 101;
            bool isKind102 = actor.G == 102;
            bool isKind8 = actor.G == 8;
            bool isKind5 = actor.G == 5;
            int kind = actor.G;
            bool serviceKind = kind == 4 || kind == 10 || kind == 103 || kind == 104 || kind == 203;
            bool isServiceKind = serviceKind;
            // An actor with empty fea and no recognized kind cannot be clicked, so the loop moves
            // on to the next actor.
            if (actor.fea.Length == 0 && !isKind101 && !isKind102 && !isKind8 && !isKind5 && !isServiceKind)
            {
                continue;
            }
            System.Numerics.Vector2 actorPos = actor.fdl.E();
            float actorTop = 32f + (float)actor.fdt / 2f;
            if (worldPos.X >= actorPos.X - 22f && worldPos.X <= actorPos.X + 22f && worldPos.Y >= actorPos.Y - actorTop && worldPos.Y <= actorPos.Y + 10f)
            {
                // Kind 101 only sets css. Kinds 102, 8, 5 and the service kinds pass their kind to
                // Listener.A, and any other actor passes fea to Listener.J, each only when bS()
                // allows it.
                if (isKind101)
                {
                    css = true;
                }
                else if (isKind102)
                {
                    if (bS())
                    {
                        Listener.A(102, -1, -1, true);
                    }
                }
                else if (isKind8)
                {
                    if (bS())
                    {
                        Listener.A(8, -1, -1, true);
                    }
                }
                else if (isKind5)
                {
                    if (bS())
                    {
                        Listener.A(5, -1, -1, true);
                    }
                }
                else if (isServiceKind)
                {
                    if (bS())
                    {
                        Listener.A(actor.G, -1, -1, true);
                    }
                }
                else if (bS())
                {
                    Listener.J(actor.fea);
                }
                return;
            }
        }
        // This runs only when no actor was hit. If hasCookbook is set or IsBadgeSaturated()
        // returns true, a message is shown and nothing moves. Otherwise the nextActionTime
        // throttle applies before NPC or target lookup.
        if (hasCookbook)
        {
            ShowStallLockedMessage();
        }
        else if (IsBadgeSaturated())
        {
            ShowNotice(dop("탈것에 탑승 중에는 움직일 수 없어요 — /내리기 로 내릴 수 있어요"), null);
        }
        else
        {
            if (elapsedSeconds < nextActionTime)
            {
                return;
            }
            int? npcId = FindNpcIdAt(worldPos.X, worldPos.Y);
            if (npcId.HasValue)
            {
                int id = npcId.GetValueOrDefault();
                if (bS())
                {
                    Listener.c(id);
                }
                return;
            }
            int targetId = B(worldPos.X, worldPos.Y);
            // When B finds no target, or bS() returns false, control falls into the else branch.
            // There hoverTime2 is reset and the world position is passed to brj.A.
            if (targetId != 0 && bS())
            {
                Listener.A(targetId, -1, -1, false);
            }
            else
            {
                hoverTime2 = 0f;
                brj.A(worldPos.ToNumerics(), a_);
            }
        }
    }

    /// <summary>
    /// Checks only entries whose fah is "e", c is 82 and A is nonzero, and returns the first match
    /// in A() order. Positions are tile × 32, with C added to y, and the box extends 40 px to each
    /// side, 90 px above and 8 px below. For example, B=3, b=5, C=0 covers x 56 to 168 and y 70 to
    /// 200.
    /// </summary>
    private int? FindNpcIdAt(float x, float y)
    {
        foreach (SpawnTable.SpawnEntry entry in spawnTable.A())
        {
            if (!(entry.fah != "e") && entry.c == 82 && entry.A != 0)
            {
                float left = (float)entry.B * 32f;
                float top = (float)entry.b * 32f + (float)entry.C;
                if (x >= left - 40f && x <= left + 32f + 40f && y >= top - 90f && y <= top + 32f + 8f)
                {
                    return entry.A;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Uses Floor so negative positions map to negative tiles: x = -5 gives tile -1, not 0. If the
    /// point is on the current tile, nothing changes. Otherwise the step index follows a 3×3 keypad
    /// layout with 5 at the centre; for example, a point to the right and below gives 5 + 1 - 3 =
    /// 3.
    /// </summary>
    private void WalkToTile(float x, float y)
    {
        int tileX = (int)MathF.Floor(x / 32f);
        int tileY = (int)MathF.Floor(y / 32f);
        int stepX = Math.Sign(tileX - brj.A());
        int stepY = Math.Sign(tileY - brj.a());
        if (stepX != 0 || stepY != 0)
        {
            brj.G();
            hoverTime2 = 0f;
            stateSubIndex = 5 + stepX + ((stepY > 0) ? (-3) : ((stepY < 0) ? 3 : 0));
        }
    }

    /// <summary>
    /// Mode 1 handles the click as a right click and mode 2 as a one-tile walk. In every case the
    /// mode and pending flag are cleared and a 2-unit postClickCooldown starts.
    /// </summary>
    private void ResolveClickMode(Vector2 screenPos)
    {
        if (inputMode == 1)
        {
            HandleRightClick(screenPos);
        }
        else if (inputMode == 2)
        {
            Vector2 worldPos = scaler.A(screenPos, GameViewport(), bP());
            WalkToTile(worldPos.X, worldPos.Y);
        }
        inputMode = 0;
        clickPending = false;
        postClickCooldown = 2;
    }

    /// <summary>
    /// Uses the same kind set and hit box as HandleLeftClick but takes no action. Unlike the
    /// left-click path, another player's shop counts as interactable even when its fea is empty.
    /// </summary>
    private bool HasInteractableAt(Vector2 screenPos)
    {
        Vector2 worldPos = scaler.A(screenPos, GameViewport(), bP());
        foreach (ActorView actor in ObjectsById.Values)
        {
            if (ShouldHideEntity(actor))
            {
                continue;
            }
            bool isOtherShop;
            if (actor.feb && actor.fdh > 0)
            {
                int? ownShopId = Listener?.a();
                isOtherShop = actor.fdh != ownShopId;
            }
            else
            {
                isOtherShop = false;
            }
            bool isInteractive = actor.fea.Length > 0;
            if (!isInteractive)
            {
                int kind = actor.G;
                isInteractive = kind == 4 || kind == 5 || kind == 8 || kind == 10 || (kind >= 101 && kind <= 104) || kind == 203;
            }
            if (!isOtherShop && !isInteractive)
            {
                continue;
            }
            System.Numerics.Vector2 actorPos = actor.fdl.E();
            float actorTop = 32f + (float)actor.fdt / 2f;
            if (worldPos.X >= actorPos.X - 22f && worldPos.X <= actorPos.X + 22f && worldPos.Y >= actorPos.Y - actorTop && worldPos.Y <= actorPos.Y + 10f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only actors with fdh &gt;= 0 are candidates, and the width scales with fdu, never below 22
    /// px per side. An actor with b == 0 replaces one with b != 0. Between actors in the same
    /// group, the one with the larger Y wins.
    /// </summary>
    private ActorView FindActorAt(Vector2 worldPos)
    {
        ActorView result = null;
        foreach (ActorView actor in ObjectsById.Values)
        {
            if (actor.fdh >= 0 && !ShouldHideEntity(actor))
            {
                System.Numerics.Vector2 actorPos = actor.fdl.E();
                float actorTop = 32f + (float)actor.fdt / 2f;
                float halfWidth = 22f * MathF.Max(1f, actor.fdu);
                if (worldPos.X >= actorPos.X - halfWidth && worldPos.X <= actorPos.X + halfWidth && worldPos.Y >= actorPos.Y - actorTop && worldPos.Y <= actorPos.Y + 10f && (result == null || (result.b != 0 && actor.b == 0) || (((result.b == 0) == (actor.b == 0)) & (actorPos.Y > result.fdl.E().Y))))
                {
                    result = actor;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The order is: actor under the cursor, then actors with negative fdh and a fea, then B, then
    /// the assetHost.a hit, then world objects to queue, then placing with rcDropItem, and finally
    /// a tile request.
    /// </summary>
    private void HandleRightClick(Vector2 screenPos)
    {
        AppendTrailLog($"우클릭 job={jobId} ui={screen}");
        Vector2 worldPos = scaler.A(screenPos, GameViewport(), bP());
        ActorView target = FindActorAt(worldPos);
        if (target == null)
        {
            foreach (ActorView actor in ObjectsById.Values)
            {
                if (actor.fdh < 0 && actor.fea.Length != 0 && !ShouldHideEntity(actor) && worldPos.X >= actor.fdl.E().X - 22f && worldPos.X <= actor.fdl.E().X + 22f && worldPos.Y >= actor.fdl.E().Y - (32f + (float)actor.fdt / 2f) && worldPos.Y <= actor.fdl.E().Y + 10f)
                {
                    if (bS())
                    {
                        Listener.j(actor.fea);
                    }
                    return;
                }
            }
        }
        if (target == null && B(worldPos))
        {
            return;
        }
        if (target != null)
        {
            // Dialog state is fully reset before Listener.I is called, so options, notes and input
            // from a previous target do not carry into the new dialog.
            dialogTargetId = target.fdh;
            dialogTargetTitle = target.fdi;
            dialogTargetKind = target.a;
            dialogTargetText = target.fdk;
            dialogTargetLevel = target.B;
            dialogOpen = true;
            dialogOptions.Clear();
            dialogLocked = false;
            dialogNote = "";
            dialogInput = "";
            ResetInteractionState();
            Listener?.I(target.fdh);
            return;
        }
        // On mobile, hit tests use an 18 px tolerance so touch input does not need pixel
        // precision. Desktop uses 0.
        if (assetHost.a(worldPos.X, worldPos.Y, animationTick, IsMobilePlatform() ? 18f : 0f) != null)
        {
            z(isMeterActive ? 42 : 62);
            return;
        }
        AssetHost.WorldObject worldObject = assetHost.A(worldPos.X, worldPos.Y, animationTick, IsMobilePlatform() ? 18f : 0f);
        if (worldObject != null && worldObject.eyt > 0 && (worldObject.ezc == "t" || IsPrimaryEvent(worldObject) || IsSecondaryEvent(worldObject) || assetHost.D(worldObject) >= 0))
        {
            // The object is stored together with its screen position and an expiry 0.3 seconds
            // after the current elapsedSeconds.
            queuedObject = worldObject;
            TargetPosition = screenPos;
            queueExpireTime = elapsedSeconds + 0.3f;
            return;
        }
        if (IsSettingEnabled("rcDropItem") && IsGridModeActive() && TryPlaceAtCursor(worldPos))
        {
            return;
        }
        // Floor keeps negative world positions on the correct tile before the request is sent.
        int tileX = (int)MathF.Floor(worldPos.X / 32f);
        int tileY = (int)MathF.Floor(worldPos.Y / 32f);
        if (bS())
        {
            Listener.A(0, tileX, tileY, false);
        }
    }

    /// <summary>
    /// A negative targetX cancels any queued warp. Otherwise the player name, map and current tile
    /// are recorded along with the target.
    /// </summary>
    private void QueueWarp(int targetX, int targetY)
    {
        pendingWarp = (targetX < 0) ? null : (playerName, currentMapName, brj.A(), brj.a(), targetX, targetY);
    }

    /// <summary>
    /// A queued warp is used up on the first call. It is sent only if the player name, map and tile
    /// still match the recorded values, so moving or changing map in between discards it.
    /// </summary>
    private void ApplyPendingWarp()
    {
        if (!pendingWarp.HasValue)
        {
            return;
        }
        var (name, map, tileX, tileY, targetX, targetY) = pendingWarp.Value;
        pendingWarp = null;
        if (name != playerName || map != currentMapName || tileX != brj.A() || tileY != brj.a())
        {
            return;
        }
        Listener?.A(0, targetX, targetY, false);
    }

    /// <summary>
    /// Returns true when the pointer event is consumed, which is always the case while a stack or
    /// the lock dialog is open. A false return leaves the event for other handlers.
    /// </summary>
    private bool UpdatePointerInput(Vector2 screenPos, bool justPressed, bool isHeld, bool justReleased, bool trackHover)
    {
        if (activeStack != null || currentStack != null || lockDialogItemId != 0)
        {
            return true;
        }
        bool isGridScreen = screen == ScreenState.GroupBSecondary;
        float uiScale = scaler.a(base.GraphicsDevice.Viewport);
        if (dragMode != 0)
        {
            // Worn, listed or queued items are locked. A locked item never starts a drag, and
            // releasing it beyond the threshold is ignored instead of clicked.
            bool isLockedItem = dragMode == DragMode.Ready && (IsWornItem(dragSource) || (dragSource != null && (IsItemListed(dragSource.A) || IsMaterialQueued(dragSource.A))));
            // The threshold scales with the UI: 18 px on mobile and 14 px on desktop, so at scale
            // 2 desktop needs 28 px of movement.
            float dragThreshold = (IsMobilePlatform() ? 18f : 14f) * uiScale;
            Item heldItem;
            // On mobile, holding a grid item for at least 500 ms without moving past the threshold
            // opens the lock dialog. Drag state is cleared and dragCompleted is set.
            if (IsMobilePlatform() && isHeld && !dragStarted && dragMode == DragMode.Ready && (heldItem = dragSource) != null && isGridScreen && Vector2.Distance(screenPos, pressOrigin) <= dragThreshold && FrameTimer.ElapsedMilliseconds - pressTimeMs >= 500)
            {
                dragMode = DragMode.Idle;
                dragSource = null;
                dragIndex = -1;
                dragStarted = false;
                dragHoldStart = 0L;
                dragCompleted = true;
                OpenLockDialog(heldItem);
                return true;
            }
            // A drag starts only after the pointer passes the threshold and, on the grid screen,
            // has left its starting slot.
            if (isHeld && !dragStarted && !isLockedItem && Vector2.Distance(screenPos, pressOrigin) > dragThreshold)
            {
                bool sameSlot = false;
                if (dragMode == DragMode.Ready && isGridScreen)
                {
                    sameSlot = GetSlotIndexAt(screenPos.X, screenPos.Y) == dragIndex;
                }
                if (!sameSlot)
                {
                    dragStarted = true;
                    dragHoldStart = 0L;
                }
            }
            if (!justReleased)
            {
                return true;
            }
            if (!isLockedItem || !(Vector2.Distance(screenPos, pressOrigin) > dragThreshold))
            {
                HandleWorldClick(screenPos);
            }
            dragMode = DragMode.Idle;
            dragItem = null;
            dragSource = null;
            dragIndex = -1;
            dragStarted = false;
            return true;
        }
        Vector2 worldPos = scaler.A(screenPos, GameViewport(), bP());
        // Pressing an occupied grid slot arms a Ready drag. If the press and release arrive in the
        // same update, it is handled at once as a click.
        if (justPressed)
        {
            if (isGridScreen)
            {
                int slotIndex = GetSlotIndexAt(screenPos.X, screenPos.Y);
                if (slotIndex >= 0)
                {
                    Item slotItem = inventorySlots[slotIndex];
                    if (slotItem != null)
                    {
                        dragMode = DragMode.Ready;
                        dragSource = slotItem;
                        dragIndex = slotIndex;
                        pressOrigin = screenPos;
                        dragStarted = false;
                        hoverTarget = null;
                        pressTimeMs = FrameTimer.ElapsedMilliseconds;
                        if (justReleased)
                        {
                            HandleWorldClick(screenPos);
                            dragMode = DragMode.Idle;
                            dragSource = null;
                            dragIndex = -1;
                            dragStarted = false;
                        }
                        return true;
                    }
                }
                // A press inside blockedArea is not consumed, so other handlers receive it.
                if (UiRenderer.A(blockedArea, screenPos))
                {
                    return false;
                }
            }
            // Holding Alt skips picking world objects. Objects with negative eyt and neither ezf
            // nor ezi set, or with ezc equal to "t", cannot be grabbed.
            if (!IsAltHeld())
            {
                AssetHost.WorldObject worldObject = assetHost.A(worldPos.X, worldPos.Y, animationTick, IsMobilePlatform() ? 18f : 0f);
                if (worldObject != null)
                {
                    if (worldObject.eyt < 0 && !worldObject.ezf && !worldObject.ezi)
                    {
                        return false;
                    }
                    if (worldObject.ezc == "t")
                    {
                        return false;
                    }
                    dragMode = DragMode.Loading;
                    dragItem = worldObject;
                    pressOrigin = screenPos;
                    dragStarted = false;
                    hoverTarget = null;
                    if (justReleased)
                    {
                        HandleWorldClick(screenPos);
                        dragMode = DragMode.Idle;
                        dragItem = null;
                        dragStarted = false;
                    }
                    return true;
                }
            }
        }
        // Hover picking uses zero tolerance on every platform and runs only while the pointer is
        // not held.
        if (trackHover && !isHeld)
        {
            hoverTarget = assetHost.A(worldPos.X, worldPos.Y, animationTick, 0f);
        }
        return false;
    }
}
