/*
 * Takes one DNS measurement from the command line. It reads options from the process arguments,
 * runs WindowsSensorProbes synchronously, turns the reading into JSON with DnsMeasure.CheckJson
 * and prints it to a console. The process exits with 0 on success, or with 1 after printing only
 * the exception type name.
 */
using System.Runtime.InteropServices;
using WiFiStudio.Core;
using WiFiStudio.Wlan;

namespace WiFiStudio.App;

internal static class DnsCheck
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AllocConsole();
    private const uint AttachParent = 0xFFFFFFFF;

    public static void Run()
    {
        var code = 0;
        try
        {
            Write(DnsMeasure.CheckJson(Measure()));
        }
        catch (Exception error)
        {
            Write(error.GetType().Name);
            code = 1;
        }
        Environment.Exit(code);
    }

    private static DnsReading Measure()
    {
        var names = Names(Value("--names"));
        var minute = Value("--minute");
        // --minute counts Unix minutes and is turned into milliseconds, so 5 gives 300000. A
        // missing or non-numeric value falls back to the current UTC time.
        var instant = minute != null && long.TryParse(minute, out var mark)
            ? mark * 60_000
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // --public passes a reference of 0; otherwise the reference is the same as the instant.
        var reference = Flag("--public") ? 0 : instant;
        var interfaceId = Value("--interface") ?? WifiDns.ActiveInterfaceId();
        return new WindowsSensorProbes(new WindowsPingSampler()).DnsAsync(interfaceId, names, instant, reference, 5, CancellationToken.None).GetAwaiter().GetResult();
    }

    private static IReadOnlyList<string>? Names(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Commas split the list and blank entries are dropped, so "a.com, ,b.com" gives two names.
        // Empty input gives null.
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string? Value(string name)
    {
        var args = Environment.GetCommandLineArgs();
        for (var index = 0; index < args.Length; index++)
        {
            // Accepts both "--name value" and "--name=value" without regard to case, and the first
            // match wins. A bare name at the end with no value is skipped.
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
                return args[index + 1];
            var prefix = name + "=";
            if (args[index].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return args[index][prefix.Length..];
        }
        return null;
    }

    private static bool Flag(string name) => Environment.GetCommandLineArgs().Any(arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));

    private static void Write(string text)
    {
        try
        {
            // Attaches to the parent process console so the output reaches the launching shell, or
            // creates a new console if there is none. Any failure falls back to standard error,
            // and an error there is swallowed as well.
            if (!AttachConsole(AttachParent)) AllocConsole();
            using var stdout = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            stdout.WriteLine(text);
        }
        catch
        {
            try { Console.Error.WriteLine(text); } catch { }
        }
    }
}
