namespace FileSyncClient.Services.Nearby;

/// <summary>Nearby mode settings (LAN, without a server).</summary>
public sealed record NearbyOptions(
    bool Enabled,            // whether the mode is on at all
    bool Visible,            // whether the device shows up to others
    string Name,             // name broadcast to others
    string ReceiveFolder);   // where received files end up
