namespace WiFiStudio.Core;

/// <summary>Measurement result record with HTTP status and JSON body.</summary>
public record MeasureResult(int Status, Dictionary<string, object?> Body)
{
    /// <summary>
    /// The error body holds one "error" field, with the status carried alongside.
    /// </summary>
    public static MeasureResult Error(int status, string error)
        => new(status, Json.Obj(("error", error)));
}
