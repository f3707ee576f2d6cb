using System.Diagnostics;

namespace LightCut.Core;

/// <summary>
/// Post-queue power actions. Shutdown gets a minute's grace (`shutdown /s /t 60` can be aborted
/// with `shutdown /a`); sleep is immediate. Best effort — if the platform call fails, the queue
/// still finishes, it just leaves the machine on.
/// </summary>
public static class PowerActions
{
    public static void Run(WhenDone action)
    {
        // Returns before logging, so "Nothing" leaves no log entry.
        if (action == WhenDone.Nothing) return;
        Log.Info($"When done: {action}");
        try
        {
            if (OperatingSystem.IsWindows())
            {
                if (action == WhenDone.Shutdown)
                    Start("shutdown", "/s", "/t", "60", "/c", "LightCut finished exporting. Shutting down in 60 seconds (shutdown /a cancels).");
                else
                    Start("rundll32.exe", "powrprof.dll,SetSuspendState", "0,1,0");
            }
            else if (OperatingSystem.IsMacOS())
            {
                if (action == WhenDone.Shutdown) Start("osascript", "-e", "tell application \"System Events\" to shut down");
                else Start("pmset", "sleepnow");
            }
            else
                Start("systemctl", action == WhenDone.Shutdown ? "poweroff" : "suspend");
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not {action}: {ex.Message}");
        }
    }

    static void Start(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
        // Each argument goes through ArgumentList separately, with no shell involved. The shutdown
        // message with its spaces and parentheses therefore arrives as a single argument.
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The process is neither awaited nor checked for its exit code, so only a failure to
        // launch reaches the catch below.
        Process.Start(psi);
    }
}
