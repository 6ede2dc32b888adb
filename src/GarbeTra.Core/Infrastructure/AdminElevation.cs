using System.Diagnostics;

namespace GarbeTra.Infrastructure;

public static class AdminElevation
{
    public static bool IsRunningAsAdmin() => Environment.IsPrivilegedProcess;

    /// <summary>Starts an elevated copy of the program; false when it could not be started (e.g. the prompt was declined).</summary>
    public static bool TryRelaunchAsAdmin()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe)) return false;
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
