using System;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace WiFiStudio.Core;

/// <summary>The gate over the platform-neutral AccountSnapshot: the pure decisions the apps make from it.</summary>
public static class AccountPolicy
{
    /// <summary>
    /// A session last verified more than 14 days ago stops unlocking offline, even if the token has
    /// not expired.
    /// </summary>
    public const int OfflineGraceDays = 14;
    /// <summary>
    /// Refresh starts once fewer than 21 days remain, which leaves more than the 14-day offline
    /// window to renew in.
    /// </summary>
    public const int RefreshWhenRemainingDays = 21;
    public const int CheckIntervalHours = 6;

    /// <summary>The snapshot when no network/auth work has happened yet: from the session file alone.</summary>
    public static AccountSnapshot OfflineSnapshot(AccountSession? s, DateTimeOffset now)
    {
        if (s is null)
            return new AccountSnapshot(AccountState.Unknown);
        // Allows 10 minutes of clock skew for a verification stamped slightly in the future;
        // anything further ahead, or missing, counts as unverified.
        var verifiedRecently = s.LastVerifiedAt is { } v && now - v >= TimeSpan.FromMinutes(-10) && now - v <= TimeSpan.FromDays(OfflineGraceDays);
        var usable = s.ExpiresAt > now && verifiedRecently;
        // A usable session without the Inspect flag maps to NoInspect, so its note points at the
        // account rather than at connecting.
        return new AccountSnapshot(usable ? (s.Inspect ? AccountState.SignedIn : AccountState.NoInspect) : AccountState.OfflineExpired, s.Email, s.Plan, Offline: true, s.LastVerifiedAt, SessionExists: true);
    }

    /// <summary>The snapshot after the server confirmed the session (/me, or a refresh).</summary>
    public static AccountSnapshot VerifiedSnapshot(AccountSession s) =>
        new(s.Inspect ? AccountState.SignedIn : AccountState.NoInspect, s.Email, s.Plan, Offline: false, s.LastVerifiedAt, SessionExists: true);

    /// <summary>Proactive renewal: capped, and only when the remaining lifetime is short.</summary>
    public static bool ShouldRefresh(AccountSession s, DateTimeOffset now, DateTimeOffset? lastRefresh)
        => s.ExpiresAt - now < TimeSpan.FromDays(RefreshWhenRemainingDays)
           && (lastRefresh is null || now - lastRefresh.Value >= TimeSpan.FromDays(1));

    /// <summary>Whole-value, not `[^@\s]+@...`: a multi-line ".text" would pass a line-anchored check.</summary>
    public static bool ValidEmail(string text) =>
        Encoding.UTF8.GetByteCount(text) <= 254
        && !text.Any(char.IsWhiteSpace)
        && text.IndexOf('@') is var at and > 0
        && text[(at + 1)..] is var host
        && host.LastIndexOf('.') is var dot and > 0 && dot < host.Length - 1 && !host.Contains('@');

    /// <summary>
    /// Only a JSON true counts; the string "true", 1 or a missing value all read as false.
    /// </summary>
    public static bool IsJsonTrue(JsonElement v) => v.ValueKind == JsonValueKind.True;

    /// <summary>Strict ISO-8601 + timezone, like the server's expires_at; never throws on garbage.</summary>
    public static DateTimeOffset? ParseDate(string? text)
        => DateTimeOffset.TryParseExact(text, ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"],
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
}
