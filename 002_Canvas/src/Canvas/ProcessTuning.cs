using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Canvas;

/// <summary>Windows 시간 정밀도와 전력 스로틀: 시작 때 타이머를 1ms로 올리고 스로틀을 끈다.
///           백그라운드 전환 때는 우선순위와 실행 속도 스로틀을 바꾼다.</summary>
[SupportedOSPlatform("windows")]
internal static class ProcessTuning
{
    private const int ProcessPowerThrottling = 4;
    private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
    private const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
    private const uint PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION = 0x4;
    /// <summary>
    /// Tracks whether timeBeginPeriod(1) succeeded, so timeEndPeriod(1) is called only to match a
    /// successful begin.
    /// </summary>
    private static bool timerPeriodRaised;
    /// <summary>
    /// Starts false, so SetHighPriority(false) before any change returns at once and leaves the
    /// priority untouched.
    /// </summary>
    private static bool lowPowerApplied;

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint period);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint period);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(nint hProcess, int infoClass, ref PowerThrottlingState state, uint size);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    /// <summary>프로세스 전체의 Windows 전력 스로틀 상태 구조체.</summary>
    private struct PowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [SupportedOSPlatform("windows")]
    public static void RaiseTimerResolution()
    {
        try
        {
            // timeBeginPeriod returns 0 on success; on failure the flag stays false and a later
            // call tries again.
            if (!timerPeriodRaised && timeBeginPeriod(1) == 0) timerPeriodRaised = true;
        }
        catch { }
        ApplyThrottling(false); // 스로틀을 명시적으로 끈다
    }

    /// <summary>종료 때 타이머를 되돌린다.</summary>
    [SupportedOSPlatform("windows")]
    public static void RestoreTimerResolution()
    {
        try
        {
            if (timerPeriodRaised) { timeEndPeriod(1); timerPeriodRaised = false; }
        }
        catch { }
    }

    /// <summary>저전력 상태 전환: 켜면 우선순위를 Idle로 낮추고 실행 속도 스로틀을 허용하며, 끄면 Normal로 되돌리고 스로틀을 끈다.</summary>
    [SupportedOSPlatform("windows")]
    public static void SetHighPriority(bool lowPower)
    {
        // Repeated calls with the same state do nothing, so no extra priority or throttling calls
        // are made.
        if (lowPowerApplied == lowPower) return; // 이전 상태와 다를 때만 호출
        lowPowerApplied = lowPower;
        ApplyThrottling(lowPower);
        try
        {
            using Process proc = Process.GetCurrentProcess();
            proc.PriorityClass = lowPower ? ProcessPriorityClass.Idle : ProcessPriorityClass.Normal;
        }
        catch { }
    }

    /// <summary>SetProcessInformation으로 실행 속도 스로틀을 켜거나 끈다(타이머 정밀도 무시 비트는 끈 채 둔다).</summary>
    [SupportedOSPlatform("windows")]
    private static void ApplyThrottling(bool throttle)
    {
        PowerThrottlingState state = new PowerThrottlingState
        {
            Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
            ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED | PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION,
            StateMask = throttle ? PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0u
        };
        uint size = (uint)Marshal.SizeOf<PowerThrottlingState>();
        try
        {
            if (SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, size))
                return;
            // 타이머 정밀도 비트를 모르는 구형 Windows는 실행 속도 비트만
            state.ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED;
            SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, size);
        }
        catch { }
    }
}
