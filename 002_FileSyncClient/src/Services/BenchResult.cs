namespace FileSyncClient.Services;

/// <summary>
/// FirstMs and MedianMs are null when those requests got no answer; Ok counts answers out of Tried.
/// </summary>
public sealed record BenchResult(
    DateTime At,
    string Reason,
    string Network,
    bool Ipv6,
    string Nat,
    double? FirstMs,
    double? MedianMs,
    int Ok,
    int Tried)
{
    // "wifi", "cable" or "none" for this record, read from the stored
    // network text.
    [System.Text.Json.Serialization.JsonIgnore]
    public string Kind => Network switch
    {
        var wifi when wifi.StartsWith("Wi-Fi") => "wifi",
        "Cable" => "cable",
        _ => "none",
    };
}
