using System;
using System.Linq;
using System.Text.Json;

namespace WiFiStudio.Core;

/// <summary>One response from the account service — only the plumbing the two clients share; the requests stay in Wi-Fi Studio.</summary>
public record AccountResponse(int Status, JsonElement Json)
{
    /// <summary>
    /// Serializes with the shared Json options, so test bodies use the same property naming as real
    /// responses.
    /// </summary>
    public static AccountResponse From(int status, object body) =>
        new(status, JsonSerializer.SerializeToElement(body, WiFiStudio.Core.Json.Options));
}

/// <summary>A log line: event + outcome + status, never a token, code, email, or body.</summary>
public interface IAccountLogger
{
    /// <summary>
    /// Status is null when there was no HTTP response, for example when the network failed.
    /// </summary>
    void Write(string eventName, string outcome, int? status = null);
}

/// <summary>
/// Discards every line, for callers that need no logging.
/// </summary>
public sealed class NullAccountLogger : IAccountLogger
{
    public void Write(string eventName, string outcome, int? status = null) { }
}

/// <summary>One thing the tray shows for a sign-in attempt (Settings' Account tab and the tray popup map these).</summary>
public record SignInEvent(string Kind, string? Message = null, string? Email = null, string? Code = null, DateTimeOffset? ResendAfter = null);
