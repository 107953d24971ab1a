namespace WiFiStudio.App;

/// <summary>
/// Faults of tasks nobody awaited: the first of each kind is logged in full, repeats are only
/// counted, and the counts go to the exit log.
/// </summary>
internal sealed class UnobservedTaskLog
{
    private readonly Dictionary<string, int> seen = new();

    public sealed record Fault(string Message, Exception Error);

    /// <summary>
    /// The kind is the type of the innermost exception. The handler can run on the finalizer
    /// thread, so the counts are locked.
    /// </summary>
    public Fault? Entry(AggregateException error)
    {
        var kind = error.GetBaseException().GetType().FullName ?? "unknown";
        lock (seen)
        {
            seen[kind] = seen.GetValueOrDefault(kind) + 1;
            return seen[kind] == 1 ? new Fault("unobserved task fault: " + kind, error) : null;
        }
    }

    public string? Summary()
    {
        lock (seen)
            return seen.Count == 0 ? null : "unobserved task faults: " + string.Join(", ", seen.Select(kind => $"{kind.Key} x{kind.Value}"));
    }
}
