/*
 * Persists the sensor's configuration, sample queue, upload timestamps and roam events as four
 * JSON files in one directory. The access token is stored encrypted with DPAPI under the current
 * Windows user. Load rebuilds a SensorState from whichever files exist and treats missing or
 * unreadable ones as empty. Save re-encrypts the token and writes all four files back, each
 * through a temporary file that is then renamed.
 */
namespace WiFiStudio.Wlan;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WiFiStudio.Core;

/// <summary>The one sensor configuration and queue, read under the data-protection key
/// measurement and upload both read from, written through that same key.</summary>
public sealed class DpapiSensorStore : ISensorStore
{
    private readonly string directory;
    /// <summary>
    /// A null directory falls back to AppStorage.DirectoryPath.
    /// </summary>
    public DpapiSensorStore(string? directory = null) => this.directory = directory ?? AppStorage.DirectoryPath;

    private string PathOf(string name) => Path.Combine(directory, name);

    public SensorState Load()
    {
        var state = new SensorState();
        if (File.Exists(PathOf("sensor-config.json")))
            state.Config = AssureJson.ReadConfig(File.ReadAllText(PathOf("sensor-config.json")));
        // Only the protected Base64 form of the token is kept on disk. Token is filled here, or
        // set to null when decryption fails or the text is not valid Base64, so a file written by
        // another user reads as not configured.
        if (!string.IsNullOrEmpty(state.Config.TokenProtected))
        {
            try
            {
                byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(state.Config.TokenProtected), null,
                    DataProtectionScope.CurrentUser);
                try { state.Config.Token = Encoding.UTF8.GetString(bytes); }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            catch (Exception error) when (error is CryptographicException or FormatException) { state.Config.Token = null; /* unreadable for this user — reads as not configured */ }
        }
        state.Queue = Read<List<QueuedSample>>("sensor-queue.json") ?? [];
        state.UploadTimes = Read<List<long>>("sensor-uploads.json") ?? [];
        state.Roams = Read<List<RoamEvent>>("sensor-roams.json") ?? [];
        return state;
    }

    public void Save(SensorState state)
    {
        Directory.CreateDirectory(directory);
        // TokenProtected is recomputed from Token on every save, so an empty or null token also
        // erases the stored ciphertext.
        if (string.IsNullOrEmpty(state.Config.Token))
            state.Config.TokenProtected = null;
        else
        {
            byte[] plaintext = Encoding.UTF8.GetBytes(state.Config.Token);
            try { state.Config.TokenProtected = Convert.ToBase64String(ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser)); }
            finally { CryptographicOperations.ZeroMemory(plaintext); }
        }
        Atomic("sensor-config.json", AssureJson.WriteConfig(state.Config));
        Atomic("sensor-queue.json", AssureJson.Text(state.Queue));
        Atomic("sensor-uploads.json", AssureJson.Text(state.UploadTimes));
        Atomic("sensor-roams.json", AssureJson.Text(state.Roams));
    }

    /// <summary>
    /// Returns default for a missing file, an IO error or a JSON parse error; Load turns that into
    /// an empty list.
    /// </summary>
    private T? Read<T>(string name)
    {
        try
        {
            return File.Exists(PathOf(name)) ? AssureJson.Parse<T>(File.ReadAllText(PathOf(name))) : default;
        }
        catch (Exception exception) when (exception is IOException or JsonException) { return default; }
    }

    private void Atomic(string name, string json)
    {
        string path = PathOf(name);
        string temp = path + ".tmp";
        File.WriteAllText(temp, json);
        // The target is replaced only after the full text has been written to the .tmp file, so an
        // interrupted write leaves the previous file in place.
        File.Move(temp, path, overwrite: true);
    }
}
