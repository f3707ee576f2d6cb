using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LightCut.Core;

/// <summary>
/// Pausing and resuming a running export process — ffmpeg stops doing any work at all while it is paused,
/// so the machine is genuinely free for other things.
/// </summary>
public static partial class ProcessControl
{
    [LibraryImport("ntdll.dll")]
    private static partial int NtSuspendProcess(nint processHandle);

    [LibraryImport("ntdll.dll")]
    private static partial int NtResumeProcess(nint processHandle);

    [LibraryImport("libc", SetLastError = true)]
    private static partial int kill(int pid, int sig);

    /// <summary>
    /// Signal numbers differ by platform: macOS uses 17/19 for SIGSTOP/SIGCONT, Linux uses 19/18.
    /// </summary>
    private static int SigStop => OperatingSystem.IsMacOS() ? 17 : 19;  // SIGSTOP
    private static int SigCont => OperatingSystem.IsMacOS() ? 19 : 18;  // SIGCONT

    public static bool Suspend(Process p)
    {
        // Every failure, including a process that has gone away, is reported as false and never
        // thrown.
        try
        {
            if (p.HasExited) return false;
            // NtSuspendProcess returns NTSTATUS 0 on success, just as kill returns 0 on success.
            if (OperatingSystem.IsWindows()) return NtSuspendProcess(p.Handle) == 0;
            return kill(p.Id, SigStop) == 0;
        }
        catch { return false; }
    }

    public static bool Resume(Process p)
    {
        try
        {
            if (p.HasExited) return false;
            if (OperatingSystem.IsWindows()) return NtResumeProcess(p.Handle) == 0;
            return kill(p.Id, SigCont) == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Make an export process polite right after it starts: lower the scheduling class so a playing video
    /// or a video call keeps its CPU — the render still uses every core it can when nothing else is busy.
    /// </summary>
    public static void LowerPriority(Process p)
    {
        try { p.PriorityClass = ProcessPriorityClass.BelowNormal; }
        catch { /* a process that has already finished, or insufficient rights — harmless */ }
    }
}
