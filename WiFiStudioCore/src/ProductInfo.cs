namespace WiFiStudio.Core;

/// <summary>
/// Release metadata for the Windows app.
/// </summary>
public static class ProductInfo
{
    /// <summary>Build version.</summary>
    public const string Version = "1.1.5";

    /// <summary>Inspect upload <c>client</c> value.</summary>
    public const string Client = "windows";

    /// <summary>
    /// Shown verbatim to users; the sign-in prompts repeat this product name, so renaming it means
    /// updating that text too.
    /// </summary>
    public const string Name = "Wi-Fi Studio for Windows";

    /// <summary>Shared WiFi-Assure web.</summary>
    public const string AssureUrl = "https://wifi-portal.example/assure/";

    /// <summary>Registration entry: download landing page.</summary>
    public const string SignupUrl =
        "https://wifi-portal.example/inspect-download/?src=windows-app";

    /// <summary>
    /// Same host as AssureUrl; only the workspace query value picks the Inspect view.
    /// </summary>
    public const string InspectUrl =
        "https://wifi-portal.example/?workspace=inspect";

    /// <summary>
    /// Differs from InspectUrl only in the workspace value, so the two must stay distinct to open
    /// different views.
    /// </summary>
    public const string SurveyUrl =
        "https://wifi-portal.example/?workspace=survey";

    /// <summary>User-facing failure when scanning returns nothing.</summary>
    public const string LocationNote =
        "Wi-Fi scan failed. Check Location access in Settings > Privacy & security > Location: " +
        "turn on Location services and Let desktop apps access your location, then try again.";

    /// <summary>Sign-in prompt for Inspect.</summary>
    public const string SignInNote =
        "Sign in to Wi-Fi Studio for Windows to use Inspect: click the Wi-Fi Studio icon in the system tray and choose Sign in…";

    /// <summary>Sign-in prompt for Measure.</summary>
    public const string MeasureSignInNote =
        "Sign in to the Wi-Fi Studio app: click the Wi-Fi Studio icon in the system tray and choose Sign in…";
}
