/*
 * Switches the PC's Windows Mobile hotspot on and off through the tethering manager of the current
 * connection profile, and turns the shared network's name and passphrase into a Wi-Fi QR string.
 * StartAsync creates that manager, and State, Current and StopAsync read or act on whichever
 * manager was stored last; before the first StartAsync they report nothing and stop nothing.
 * Failures in starting are returned as sentences in the result tuple and logged rather than
 * thrown, and failures in stopping are only logged. _startedByUs records whether this instance
 * switched the hotspot on, so StopIfOursAsync leaves alone a hotspot that was already running.
 */
using System.Security.Cryptography;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;

namespace FileSyncClient.Services;

// Switches the PC's Mobile hotspot on and off; it never throws when Windows refuses.
public sealed class HotspotService
{
    public sealed record Details(string Ssid, string Passphrase);

    private NetworkOperatorTetheringManager? _manager;
    /// <summary>
    /// Set only after a successful StartTetheringAsync, cleared by every StopAsync; adopting a
    /// hotspot that was already on leaves it false.
    /// </summary>
    private bool _startedByUs;

    /// <summary>
    /// Reports (false, 0) until StartAsync has created a manager, even if Windows is sharing
    /// already.
    /// </summary>
    public (bool Running, int Clients) State =>
        _manager is null ? (false, 0)
        : (_manager.TetheringOperationalState == TetheringOperationalState.On, (int)_manager.ClientCount);

    /// <summary>The hotspot this PC is sharing right now, or null when it is off.</summary>
    public Details? Current
    {
        get
        {
            // Reads the configured access point, so it returns a name whenever the manager has one
            // configured, not only while tethering is on.
            if (_manager is null) return null;
            var cfg = _manager.GetCurrentAccessPointConfiguration();
            return string.IsNullOrEmpty(cfg.Ssid) ? null : new Details(cfg.Ssid, cfg.Passphrase);
        }
    }

    /// <summary>Start the hotspot, returning what it serves, or an explanation that reads like a sentence.</summary>
    public async Task<(Details? Details, string? Error)> StartAsync()
    {
        try
        {
            // Prefers the profile that reaches the internet; otherwise falls back to any
            // connection profile Windows lists.
            var profile = NetworkInformation.GetInternetConnectionProfile() ?? NetworkInformation.GetConnectionProfiles().FirstOrDefault();
            if (profile is null)
                return (null, "Windows has no network connection on this PC to share, so it will not start a hotspot. Connect this PC to a network first (Wi-Fi, ethernet or mobile data), then try again.");
            // Every capability except Enabled returns a sentence before a manager is stored, so a
            // refusal leaves any earlier manager in place.
            switch (NetworkOperatorTetheringManager.GetTetheringCapabilityFromConnectionProfile(profile))
            {
                case TetheringCapability.Enabled:
                    break;
                case TetheringCapability.DisabledByGroupPolicy:
                    return (null, "A policy on this PC (set by an administrator) switches the Mobile hotspot off.");
                case TetheringCapability.DisabledByHardwareLimitation:
                    return (null, "This PC's Wi-Fi hardware cannot host a hotspot.");
                case TetheringCapability.DisabledByOperator:
                    return (null, "The mobile operator does not allow a hotspot on this connection.");
                case TetheringCapability.DisabledByRequiredAppNotInstalled:
                    return (null, "Windows needs an extra app from the mobile operator before it can start a hotspot.");
                case TetheringCapability.DisabledBySku:
                    return (null, "This edition of Windows does not include the Mobile hotspot.");
                case TetheringCapability.DisabledBySystemCapability:
                    return (null, "WELVALIO-FileSync is not allowed to control the Wi-Fi on this PC.");
                default:
                    return (null, "Windows says the Mobile hotspot cannot be used here.");
            }
            _manager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile);

            // Returns without setting _startedByUs, so StopIfOursAsync will not switch this
            // hotspot off.
            if (_manager.TetheringOperationalState == TetheringOperationalState.On)
                return (Current, null);   // someone got there first — adopt it, leave it running

            // A hotspot needs a name and a passphrase; when none has been set, or the name is
            // ours, configure one — keeping a passphrase that is long enough.
            var cfg = _manager.GetCurrentAccessPointConfiguration();
            // Reconfigures when the name is empty or starts with FileSync-, or the passphrase is
            // empty. For example, "Home" with passphrase "secret123" is left untouched, while
            // "Home" with an empty passphrase becomes FileSync-<machine> with a new password,
            // because a name without the prefix is always replaced here.
            if (string.IsNullOrEmpty(cfg.Ssid) || cfg.Ssid.StartsWith("FileSync-", StringComparison.Ordinal) ||
                string.IsNullOrEmpty(cfg.Passphrase))
            {
                // A passphrase shorter than 8 characters is replaced: "FileSync-OFFICE" with "abc"
                // keeps its name and gets a generated 12-character passphrase.
                await _manager.ConfigureAccessPointAsync(new NetworkOperatorTetheringAccessPointConfiguration
                {
                    Ssid = string.IsNullOrEmpty(cfg.Ssid) || !cfg.Ssid.StartsWith("FileSync-", StringComparison.Ordinal)
                        ? MakeName() : cfg.Ssid,
                    Passphrase = string.IsNullOrEmpty(cfg.Passphrase) || cfg.Passphrase.Length < 8
                        ? MakePassword() : cfg.Passphrase,
                });
            }

            var result = await _manager.StartTetheringAsync();
            // A non-success status is turned into a sentence by Explain instead of throwing.
            if (result.Status != TetheringOperationStatus.Success)
            {
                AppLog.Warn("hotspot", $"Windows would not start the hotspot: {result.Status} {result.AdditionalErrorMessage}");
                return (null, Explain(result));
            }

            _startedByUs = true;
            AppLog.Info("hotspot", "The hotspot was switched on from WELVALIO-FileSync");
            return (Current, null);
        }
        catch (Exception e)
        {
            AppLog.Warn("hotspot", $"Could not start the hotspot: {e.Message}", e);
            return (null, $"Windows could not start the hotspot ({e.Message}).");
        }
    }

    /// <summary>Starts the hotspot; null once it is on, otherwise why it is not.</summary>
    public async Task<string?> TryStartAsync() => (await StartAsync()).Error;

    public async Task StopAsync()
    {
        try
        {
            // Stops any hotspot the stored manager reports as on, whoever started it.
            if (_manager is not null && _manager.TetheringOperationalState == TetheringOperationalState.On)
            {
                await _manager.StopTetheringAsync();
                AppLog.Info("hotspot", "The hotspot was switched off from WELVALIO-FileSync");
            }
        }
        catch (Exception e)
        {
            AppLog.Warn("hotspot", $"Could not stop the hotspot: {e.Message}", e);
        }
        // Cleared even when stopping failed, so a later StopIfOursAsync does nothing.
        _startedByUs = false;
    }

    /// <summary>Stop the hotspot only if this process was the one that started it.</summary>
    public Task StopIfOursAsync() => _startedByUs ? StopAsync() : Task.CompletedTask;

    private static string Explain(NetworkOperatorTetheringOperationResult r)
    {
        // The extra message from Windows is shown only in the fallback sentence.
        var detail = string.IsNullOrWhiteSpace(r.AdditionalErrorMessage) ? "" : $" ({r.AdditionalErrorMessage})";
        return r.Status switch
        {
            TetheringOperationStatus.WiFiDeviceOff => "The Wi-Fi on this PC is switched off. Switch it on, then try again.",
            TetheringOperationStatus.EntitlementCheckTimeout => "Windows could not check the connection in time. Try again.",
            TetheringOperationStatus.BluetoothDeviceOff => "Bluetooth is switched off on this PC.",
            TetheringOperationStatus.MobileBroadbandDeviceOff => "The mobile data on this PC is switched off.",
            TetheringOperationStatus.OperationInProgress => "Windows is still busy with the hotspot. Wait a moment and try again.",
            _ => $"Windows could not start the hotspot{detail}.",
        };
    }

    private static string MakeName()
    {
        // Keeps letters and digits only and cuts to 16, so "OFFICE-PC-7" gives
        // "FileSync-OFFICEPC7"; a name with none left gives "FileSync-PC".
        var n = new string(Environment.MachineName.Where(char.IsLetterOrDigit).ToArray());
        if (n.Length > 16) n = n.Substring(0, 16);
        return "FileSync-" + (n.Length == 0 ? "PC" : n);
    }

    private static string MakePassword()
    {
        // 54 characters: lowercase and uppercase letters without i, l, o (and I, L, O), plus
        // digits 2 to 9, leaving out 0 and 1.
        const string alphabet = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKMNPQRSTUVWXYZ23456789";
        // Twelve characters meet the 8-character minimum that StartAsync enforces for kept
        // passphrases.
        var chars = new char[12];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        return new string(chars);
    }

    /// <summary>The Wi-Fi join string a phone camera understands when it opens a QR code.</summary>
    public static string QrText(Details d) =>
        $"WIFI:T:WPA;S:{Escape(d.Ssid)};P:{Escape(d.Passphrase)};;";

    /// <summary>
    /// Backslashes are doubled first so the backslashes added for the other characters are not
    /// doubled again; "a;b" becomes "a\;b".
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace(":", "\\:").Replace("\"", "\\\"");
}
