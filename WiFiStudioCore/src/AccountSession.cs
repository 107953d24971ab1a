using System;

namespace WiFiStudio.Core;

/// <summary>The stored sign-in: the token, its lifetime and what the server last confirmed.</summary>
public record AccountSession(
    string Token,
    DateTimeOffset ExpiresAt,
    string Email,
    DateTimeOffset? LastVerifiedAt,
    bool Inspect,
    string? Plan = null,
    DateTimeOffset? LastRefreshAt = null,
    DateTimeOffset? LastRefreshExpiry = null);

/// <summary>The platform-neutral account state both apps read.</summary>
public record AccountSnapshot(
    AccountState State,
    string? Email = null,
    string? Plan = null,
    bool Offline = false,
    DateTimeOffset? LastVerifiedAt = null,
    bool SessionExists = false)
{
    /// <summary>
    /// Only a confirmed SignedIn state unlocks; NoInspect, OfflineExpired and Unknown all stay
    /// locked, so offline grace is decided upstream.
    /// </summary>
    public bool CanInspect => State == AccountState.SignedIn;
}

/// <summary>Where the account stands; only SignedIn unlocks.</summary>
public enum AccountState { Unknown, SignedOut, SigningIn, SignedIn, NoInspect, OfflineExpired, NotEntitled, WrongEdition, Offline }
