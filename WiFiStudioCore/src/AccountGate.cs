using System.Threading;

namespace WiFiStudio.Core;

/// <summary>
/// The shared unlock state: the single per-process holder both apps ask, over the
/// platform-neutral AccountSnapshot — not an app-specific window state — so neither knows about
/// the other.
/// </summary>
public sealed class AccountGate
{
    /// <summary>
    /// Starts as Unknown, so nothing unlocks until a snapshot is set.
    /// </summary>
    private AccountSnapshot snapshot = new(AccountState.Unknown);

    /// <summary>
    /// Snapshots are immutable records swapped whole, so a volatile read and write are enough to
    /// share one between threads without a lock.
    /// </summary>
    public AccountSnapshot Snapshot => Volatile.Read(ref snapshot);
    /// <summary>
    /// Reads the snapshot once, so the answer never mixes two states.
    /// </summary>
    public bool IsUnlocked => Snapshot.CanInspect;

    public void Set(AccountSnapshot s) => Volatile.Write(ref snapshot, s);

    /// <summary>The one next step for a blocked user (the apps show this verbatim).</summary>
    public string Note => Snapshot.State switch
    {
        AccountState.NoInspect => "This Wi-Fi Studio account doesn't include Inspect. Create a free account from the Wi-Fi Studio menu.",
        AccountState.OfflineExpired => "Connect to the internet so Wi-Fi Studio can confirm your account.",
        _ => ProductInfo.SignInNote,
    };
}
