namespace FileSyncClient.Services;

/// <summary>
/// A call to the website that did not succeed: its message is shown to the user. Code is the
/// website's error code ("offline" for offline mode, "upgrade_required", "link_required", ...),
/// and IdToken is the Google id token a "link_required" reply hands back.
/// </summary>
public class ApiException : Exception
{
    public string? Code { get; }
    public string? IdToken { get; }

    public ApiException(string message, string? code = null, string? idToken = null) : base(message)
    {
        Code = code;
        IdToken = idToken;
    }
}

/// <summary>The website answered 401 to a signed-in call: this device was removed from the account.</summary>
public class DeviceRemovedException : Exception
{
    public DeviceRemovedException() : base("This device was removed from the account.") { }
}
