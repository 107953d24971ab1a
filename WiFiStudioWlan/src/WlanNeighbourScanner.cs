/*
 * Triggers a scan through IWlanClient and reduces the result to a NeighbourScan. That is either a
 * null status with the found networks, or a status string with an empty list. Unsupported results
 * are classified by their note text, and Win32 errors by their native code.
 */
namespace WiFiStudio.Wlan;

using WiFiStudio.Core;

public sealed class WlanNeighbourScanner : INeighbourScanner
{
    private readonly IWlanClient wlan;
    public WlanNeighbourScanner(IWlanClient wlan) => this.wlan = wlan;

    public async Task<NeighbourScan> ScanAsync(CancellationToken ct)
    {
        try
        {
            WlanScan result = await wlan.ScanAsync(trigger: true, ct);
            if (!result.LocationAuthorised) return new NeighbourScan("location_denied", []);
            if (!result.Supported)
            {
                string note = result.Note ?? "";
                // The note is matched by case-insensitive substring. Any other note maps to
                // "error".
                if (note.Contains("No Wi-Fi", StringComparison.OrdinalIgnoreCase)) return new NeighbourScan("no_wifi", []);
                if (note.Contains("timed out", StringComparison.OrdinalIgnoreCase)) return new NeighbourScan("timeout", []);
                return new NeighbourScan("error", []);
            }
            return new NeighbourScan(null, result.Networks);
        }
        catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 5)
        { return new NeighbourScan("location_denied", []); }
        catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 50)
        { return new NeighbourScan("no_wifi", []); }
        catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode is 170 or 5023)
        { return new NeighbourScan("busy", []); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return new NeighbourScan("timeout", []); }
        catch (System.ComponentModel.Win32Exception) { return new NeighbourScan("error", []); }
    }
}
