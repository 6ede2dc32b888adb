/*
 * Gives the entry assembly's version as major.minor.build, or "0.0.0" when none is found.
 */
using System.Reflection;

namespace GarbeTra.Infrastructure;

public static class AppVersion
{
    public static string GetVersionString() =>
        (Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly).GetName().Version?.ToString(3) ?? "0.0.0";
}
