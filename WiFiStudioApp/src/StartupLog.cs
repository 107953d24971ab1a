using System.Runtime.CompilerServices;

namespace WiFiStudio.App;

internal static class StartupLog
{
    /// <summary>
    /// Runs when the module loads, before Main, so the start is logged even if later startup fails.
    /// </summary>
    [ModuleInitializer]
    internal static void First()
    {
        AppLog.Write($"process start 1.1.5 win-1.1.5 pid {Environment.ProcessId}, before the single-instance check and before Wi-Fi is opened");
    }
}
