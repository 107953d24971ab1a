namespace WiFiStudio.Wlan;

/// <summary>The app's own folder under the user's local application data, and this install's id.</summary>
public static class AppStorage
{
    public static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WiFiStudio");

    /// <summary>
    /// Read from the folder; made once, on the first call that finds none, and kept from then on.
    /// </summary>
    public static string DeviceId()
    {
        string path = Path.Combine(DirectoryPath, "device-id");
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
        Directory.CreateDirectory(DirectoryPath);
        string created = Guid.NewGuid().ToString();
        File.WriteAllText(path, created);
        return created;
    }
}
