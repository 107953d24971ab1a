namespace WiFiStudio.Wlan;

using System.Security.Cryptography;
using System.Text.Json;
using WiFiStudio.Core;

/// <summary>The signed-in session, protected for the current user, in the app's folder.</summary>
public sealed class DpapiSessionStore : ISessionStore
{
    private readonly string directory;
    /// <summary>
    /// With no directory given, the shared application storage path is used.
    /// </summary>
    public DpapiSessionStore(string? directory = null) => this.directory = directory ?? AppStorage.DirectoryPath;

    private string FilePath => Path.Combine(directory, "account-session.bin");

    public AccountSession? Load()
    {
        if (!File.Exists(FilePath)) return null;
        byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
        try { return JsonSerializer.Deserialize<AccountSession>(json, Json.Options); }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public void Save(AccountSession session)
    {
        Directory.CreateDirectory(directory);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(session, Json.Options);
        try
        {
            // Written beside the file, then moved over it, as DpapiSensorStore does.
            string temp = FilePath + ".tmp";
            File.WriteAllBytes(temp, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
            File.Move(temp, FilePath, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public void Delete() => File.Delete(FilePath);
}
