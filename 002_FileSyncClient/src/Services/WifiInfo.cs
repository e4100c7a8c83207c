using System.Diagnostics;
using System.Net.NetworkInformation;

namespace FileSyncClient.Services;

/// <summary>How this PC is connected, for the network button and the speed test's description.</summary>
public sealed record NetworkStatus(NetworkKind Kind, string? Ssid = null, string? Band = null, int? LinkMbps = null,
    string? SlowReason = null)
{
    /// <summary>Only Wi-Fi is ever slow here; the reason says why.</summary>
    public bool IsSlow => SlowReason != null;
}

/// <summary>Reads the connection: a cable that is up wins, then Wi-Fi (details from netsh wlan).</summary>
public static class WifiInfo
{
    /// <summary>Below this many Mbps to the router, photos and videos crawl.</summary>
    const int SlowMbps = 50;

    public static NetworkStatus Read()
    {
        var up = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.GetIPProperties().GatewayAddresses.Count > 0)
            .ToList();
        if (up.Any(n => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet))
            return new NetworkStatus(NetworkKind.Wired);
        if (!up.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
            return new NetworkStatus(NetworkKind.None);

        var fields = Netsh();
        fields.TryGetValue("SSID", out var ssid);
        fields.TryGetValue("Band", out var band);
        // Older Windows has no Band line: channels 1-14 are 2.4 GHz, the rest 5 GHz.
        if (band == null && fields.TryGetValue("Channel", out var ch) && int.TryParse(ch, out var channel))
            band = channel <= 14 ? "2.4 GHz" : "5 GHz";
        int? mbps = fields.TryGetValue("Receive rate (Mbps)", out var rate) && double.TryParse(rate,
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r)
            ? (int)r : null;
        string? slow = band == "2.4 GHz"
            ? "This PC is on the 2.4 GHz band, which is slow and crowded. Connect it to the 5 GHz network of your router, or use a network cable."
            : mbps < SlowMbps
                ? $"The Wi-Fi link to the router runs at only {mbps} Mbps. Move the PC closer to the router, or use a network cable."
                : null;
        return new NetworkStatus(NetworkKind.WiFi, ssid, band, mbps, slow);
    }

    /// <summary>The "Name : value" lines of "netsh wlan show interfaces"; empty when netsh fails.</summary>
    static Dictionary<string, string> Netsh()
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var p = Process.Start(new ProcessStartInfo("netsh", "wlan show interfaces")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            })!;
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            foreach (var line in text.Split('\n'))
            {
                var colon = line.IndexOf(" : ", StringComparison.Ordinal);
                // The first interface wins when there are several.
                if (colon > 0) fields.TryAdd(line[..colon].Trim(), line[(colon + 3)..].Trim());
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Info("network", "netsh could not be read: " + ex.Message);
        }
        return fields;
    }
}
