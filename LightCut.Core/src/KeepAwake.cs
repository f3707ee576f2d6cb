using System.Diagnostics;

namespace LightCut.Core;

/// <summary>
/// Keeps the computer from going to sleep while an export runs, until disposed. On Linux this holds
/// a <c>systemd-inhibit</c> lock, on macOS a <c>caffeinate</c> assertion; both end with the helper
/// process. Where neither helper exists the export simply runs without it.
/// </summary>
public sealed class KeepAwake : IDisposable
{
    private Process? _helper;

    private KeepAwake(Process? helper) => _helper = helper;

    public static KeepAwake Start(string reason, bool keepScreenOn)
    {
        try
        {
            ProcessStartInfo? psi = null;
            if (OperatingSystem.IsLinux())
            {
                psi = new ProcessStartInfo("systemd-inhibit");
                // "idle" also keeps the screen from blanking.
                foreach (var a in new[] { "--what=" + (keepScreenOn ? "sleep:idle" : "sleep"), "--who=LightCut", "--why=" + reason, "--mode=block", "sleep", "infinity" })
                    psi.ArgumentList.Add(a);
            }
            else if (OperatingSystem.IsMacOS())
            {
                psi = new ProcessStartInfo("caffeinate");
                psi.ArgumentList.Add(keepScreenOn ? "-di" : "-i");
            }
            if (psi is null) return new KeepAwake(null);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            var p = Process.Start(psi);
            Log.Info($"Keeping the computer awake: {reason}{(keepScreenOn ? " (screen on)" : "")}");
            return new KeepAwake(p);
        }
        catch (Exception e)
        {
            Log.Warn("Could not keep the computer awake: " + e.Message);
            return new KeepAwake(null);
        }
    }

    public void Dispose()
    {
        var p = Interlocked.Exchange(ref _helper, null);
        if (p is null) return;
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
        p.Dispose();
    }
}
