using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FileSyncClient.Services.Replica;

namespace FileSyncClient.Services
{
    /// <summary>
    /// Talks to the WELVALIO-FileSync web server: login, linking, heartbeat and the other calls
    /// under /api/, all as JSON POSTs.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// A single client is reused for every call. A request that runs past 15 seconds ends in
        /// TaskCanceledException, which PostAsync reports as "Cannot reach the server".
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
        private readonly AppSettings _settings;

        /// <summary>When true, calls fail with an "offline" ApiException instead of using the
        /// network, except those made with allowOffline.</summary>
        public Func<bool>? IsOffline { get; set; }

        /// <summary>Peers from the last heartbeat reply.</summary>
        public List<ReplicaPeerInfo> LastPeers { get; private set; } = new();

        public ApiClient(AppSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Trimming the slash gives exactly one separator whether or not the base ends in "/": "x/"
        /// and "x" both become "x/api/login.php".
        /// </summary>
        private string Url(string file) => $"{_settings.ApiBaseUrl.TrimEnd('/')}/api/{file}";

        /// <summary>
        /// Signs this device in and stores the credentials it gets back. The hardware id is
        /// sent in the request body.
        /// </summary>
        public async Task LoginAsync(string email, string password)
        {
            // The key pair must exist before PublicKey is read into the body.
            _settings.EnsureKeyPair();
            // Unauthorized, since there is no token yet. ApplyLogin throws if the reply lacks
            // device_id, user_name or device_token.
            ApplyLogin(await PostAsync("login.php", new
            {
                email = email,
                password = password,
                device_name = _settings.DeviceName,
                device_type = "windows",
                public_key = _settings.PublicKey,
                hardware_id = MachineId.Value,
            }, authorized: false));
        }

        /// <summary>
        /// Asks which sign-in methods the server offers and the Google desktop client id.
        /// Off when the reply has no Google section.
        /// </summary>
        public async Task<(bool Enabled, string ClientId)> AuthOptionsAsync()
        {
            var reply = await PostAsync("auth_options.php", new { }, authorized: false);
            if (!reply.TryGetProperty("google", out var g))
                return (false, "");
            // Only a JSON true turns Google on; a string "true" or 1 counts as off.
            bool enabled = g.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True;
            string id = g.TryGetProperty("desktop_client_id", out var c) ? c.GetString() ?? "" : "";
            return (enabled, id);
        }

        /// <summary>
        /// Sends the Google authorization code plus the PKCE pieces, or an id token, and
        /// stores the credentials it gets back. Returns whether the account has a password;
        /// adding one is done with <see cref="SetPasswordAsync"/>.
        /// </summary>
        public async Task<bool> GoogleLoginAsync(string? code, string? redirectUri, string? verifier,
                                                 string? idToken = null, string? password = null)
        {
            _settings.EnsureKeyPair();
            var body = new Dictionary<string, object?>
            {
                ["device_name"] = _settings.DeviceName,
                ["device_type"] = "windows",
                ["public_key"] = _settings.PublicKey,
                ["hardware_id"] = MachineId.Value,
            };
            // An id token wins; code, redirect_uri and verifier are then not sent. Otherwise all
            // three are sent, as JSON null where not given.
            if (idToken != null) body["id_token"] = idToken;
            else { body["code"] = code; body["redirect_uri"] = redirectUri; body["code_verifier"] = verifier; }
            if (password != null) body["password"] = password;

            var reply = await PostAsync("google_login.php", body, authorized: false);
            ApplyLogin(reply);
            // A missing has_password counts as true; only an explicit false reports that the
            // account has no password.
            return !reply.TryGetProperty("has_password", out var hp) || hp.ValueKind != JsonValueKind.False;
        }

        /// <summary>Adds a password login to the account (account.php). Signed-in.</summary>
        public Task<JsonElement> SetPasswordAsync(string newPassword) =>
            PostAsync("account.php", new { action = "set_password", @new = newPassword }, authorized: true);

        /// <summary>Stores the device id and token from a login or approved link.</summary>
        private void ApplyLogin(JsonElement reply)
        {
            // Fields are stored one by one. A missing field throws before Save, but the values set
            // before it stay in memory.
            _settings.DeviceId = reply.GetProperty("device_id").GetInt64();
            // user_id is optional; when it is absent or not an integer, the stored UserId is kept.
            if (reply.TryGetProperty("user_id", out var uid) && uid.TryGetInt64(out var id)) _settings.UserId = id;
            _settings.UserName = reply.GetProperty("user_name").GetString() ?? "";
            _settings.SetToken(reply.GetProperty("device_token").GetString());
            _settings.Save();
        }

        /// <summary>Step 1: a fresh code and a private secret for polling.</summary>
        public async Task<(string code, string secret, int expiresIn)> LinkStartAsync(bool forProfile = false)
        {
            _settings.EnsureKeyPair();
            // A profile link is started from a signed-in session, so it carries the token; a
            // device link starts without one.
            var reply = await PostAsync("link.php", new
            {
                action = "start",
                device_name = _settings.DeviceName,
                public_key = _settings.PublicKey,
                hardware_id = MachineId.Value,
                profile = forProfile,
            }, authorized: forProfile);
            // The server is expected to always return code and secret; a missing field throws
            // KeyNotFoundException.
            return (reply.GetProperty("code").GetString()!,
                    reply.GetProperty("secret").GetString()!,
                    reply.GetProperty("expires_in_seconds").GetInt32());
        }

        /// <summary>
        /// Step 2: one poll. Returns the state ("pending" when the server gives none); when
        /// approved, the credentials are stored and the optional note is returned.
        /// </summary>
        public async Task<(string state, string? note)> LinkPollAsync(string secret)
        {
            var reply = await PostAsync("link.php", new { action = "poll", secret }, authorized: false);
            // A missing state throws; a JSON null state counts as pending.
            var state = reply.GetProperty("state").GetString() ?? "pending";
            if (state != "approved") return (state, null);

            // Stores the same fields in the same order as ApplyLogin, so keep the two in step.
            _settings.DeviceId = reply.GetProperty("device_id").GetInt64();
            if (reply.TryGetProperty("user_id", out var uid) && uid.TryGetInt64(out var id)) _settings.UserId = id;
            _settings.UserName = reply.GetProperty("user_name").GetString() ?? "";
            _settings.SetToken(reply.GetProperty("device_token").GetString());
            _settings.Save();
            return (state, reply.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null);
        }

        /// <summary>
        /// Polls the "add a profile" link (no auth; the link was created with profile:true, so
        /// the server returns the account, not a device). On approval the account is handed
        /// to the caller rather than stored as this device's login.
        /// </summary>
        public async Task<(string state, string? note, (long userId, string name, string email)? account)> LinkPollProfileAsync(string secret)
        {
            var reply = await PostAsync("link.php", new { action = "poll", secret }, authorized: false);
            var state = reply.GetProperty("state").GetString() ?? "pending";
            if (state != "approved") return (state, null, null);
            // Without profile:true the reply is not in the account form read below, so this stops
            // before anything is returned or stored.
            if (!reply.TryGetProperty("profile", out var pr) || pr.ValueKind != JsonValueKind.True)
                throw new ApiException("The WELVALIO-FileSync website has not been updated for adding profiles with a phone yet. Use email and password for now.");
            var note = reply.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
            return (state, note, (reply.GetProperty("user_id").GetInt64(),
                                  reply.GetProperty("user_name").GetString() ?? "",
                                  reply.GetProperty("email").GetString() ?? ""));
        }

        /// <summary>Adds a profile by signing in to Google; nothing is stored as this device's login (google_login.php, signed-in).</summary>
        public async Task<(long userId, string name, string email, bool hasPassword)> GoogleIdentityAsync(
            string? code, string? redirectUri, string? verifier, string? idToken = null, string? password = null)
        {
            // No key pair or hardware id is sent, and the reply never reaches ApplyLogin, so this
            // device's own login is left unchanged.
            var body = new Dictionary<string, object?> { ["device_name"] = _settings.DeviceName, ["device_type"] = "windows", ["profile"] = true };
            if (idToken != null) body["id_token"] = idToken;
            else { body["code"] = code; body["redirect_uri"] = redirectUri; body["code_verifier"] = verifier; }
            if (password != null) body["password"] = password;
            var reply = await PostAsync("google_login.php", body, authorized: true);
            return (reply.GetProperty("user_id").GetInt64(), reply.GetProperty("user_name").GetString() ?? "",
                    reply.GetProperty("email").GetString() ?? "",
                    !reply.TryGetProperty("has_password", out var hp) || hp.ValueKind != JsonValueKind.False);
        }

        /// <summary>Cancels a link; server errors are ignored.</summary>
        public async Task LinkCancelAsync(string secret)
        {
            // Only ApiException is swallowed, which includes the offline-mode refusal.
            try { await PostAsync("link.php", new { action = "cancel", secret }, authorized: false); }
            catch (ApiException) { }
        }

        /// <summary>
        /// Verifies credentials without changing anything: identifies the account so the
        /// caller can decide whether to load or clear existing data before logging in.
        /// </summary>
        public async Task<(long userId, string name, string email)> CheckLoginAsync(string email, string password)
        {
            var reply = await PostAsync("check_login.php", new { email, password }, authorized: false);
            return (reply.GetProperty("user_id").GetInt64(),
                    reply.GetProperty("user_name").GetString() ?? "",
                    reply.GetProperty("email").GetString() ?? email);
        }

        /// <summary>
        /// Nothing is returned. A wrong password surfaces as an ApiException from the non-success
        /// reply.
        /// </summary>
        public async Task VerifyOwnerPasswordAsync(string password) => await PostAsync("verify_password.php", new { password }, authorized: true);

        /// <summary>Replica state from the last heartbeat reply; null if the reply has none.</summary>
        public JsonElement? LastReplica { get; private set; }

        /// <summary>One replica call (replica.php).</summary>
        public Task<JsonElement> ReplicaAsync(object body) => PostAsync("replica.php", body, authorized: true);

        /// <summary>IPv4 addresses of active Ethernet and Wi-Fi adapters that have an IPv4 gateway, at most four.</summary>
        private static string[] LanHosts()
        {
            // Any failure reading the adapters gives an empty list, so the heartbeat still goes
            // out.
            try
            {
                return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                                && (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                                    || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                                && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                                                               && !g.Address.Equals(System.Net.IPAddress.Any)))
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString())
                    .Take(4)
                    .ToArray();
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>What the app is doing right now, sent with the heartbeat, or null.</summary>
        public Func<object?>? StatusProvider { get; set; }

        /// <summary>Updated from plan and heartbeat replies.</summary>
        public FileSyncClient.Services.Plan.PlanState? Plan { get; set; }

        public async Task PlanAsync()
        {
            // allowOffline lets the plan refresh even while offline mode is on.
            var reply = await PostAsync("plan.php", new { }, authorized: true, allowOffline: true);
            Plan?.Update(reply);
        }

        /// <summary>Reports this device online and returns the devices paired with it; also refreshes Plan, LastReplica and LastPeers.</summary>
        public async Task<List<PairedDevice>> HeartbeatAsync()
        {
            // status is sent as null when no StatusProvider is set.
            var reply = await PostAsync("heartbeat.php", new { lan_hosts = LanHosts(), status = StatusProvider?.Invoke(), hardware_id = MachineId.Value }, authorized: true);
            // The server says which account the device belongs to now; keep the stored one in step.
            if (reply.TryGetProperty("device", out var me)
                && me.TryGetProperty("user_id", out var uid) && uid.TryGetInt64(out var userId) && userId != _settings.UserId)
            {
                // Saved only when the account actually changed, not on every heartbeat.
                _settings.UserId = userId;
                _settings.Save();
            }
            Plan?.Update(reply);
            // A replica value that is not an object clears LastReplica.
            LastReplica = reply.TryGetProperty("replica", out var r) && r.ValueKind == JsonValueKind.Object ? r : null;
            LastPeers = reply.TryGetProperty("peers", out var p) && p.ValueKind == JsonValueKind.Array
                ? JsonSerializer.Deserialize<List<ReplicaPeerInfo>>(p) ?? new() : new();
            // A missing "paired" throws, but only after Plan, LastReplica and LastPeers have
            // already been updated from this reply.
            return JsonSerializer.Deserialize<List<PairedDevice>>(reply.GetProperty("paired")) ?? new();
        }

        /// <summary>Fetches a fresh code the phone uses to pair.</summary>
        public async Task<(string code, int expiresIn)> CreatePairingCodeAsync()
        {
            var reply = await PostAsync("pair.php", new { action = "create" }, authorized: true);
            return (reply.GetProperty("code").GetString()!, reply.GetProperty("expires_in_seconds").GetInt32());
        }

        /// <summary>Renames a device (account.php).</summary>
        public async Task RenameDeviceAsync(long deviceId, string name)
            => await PostAsync("account.php", new { action = "rename_device", device_id = deviceId, name }, authorized: true);

        /// <summary>Removes a phone from this device's pairings (pair.php).</summary>
        public async Task UnpairPhoneAsync(long phoneId)
            => await PostAsync("pair.php", new { action = "unpair", phone_id = phoneId }, authorized: true);

        /// <summary>True if the server still lists that phone as paired.</summary>
        public async Task<bool> IsPhonePairedAsync(long phoneId)
        {
            var reply = await PostAsync("pairing_check.php", new { phone_ids = new[] { phoneId } }, authorized: true);
            // Entries that are not integers are ignored.
            return reply.GetProperty("paired").EnumerateArray().Any(p => p.TryGetInt64(out var id) && id == phoneId);
        }

        /// <summary>Consent calls (consent.php).</summary>
        public Task<JsonElement> ConsentAsync(object body) => PostAsync("consent.php", body, authorized: true);

        /// <summary>Key transfer calls (keys.php).</summary>
        public Task<JsonElement> KeysAsync(object body) => PostAsync("keys.php", body, authorized: true);

        /// <summary>Asks the server to wake a phone (push.php wake_phone). Returns the result, or "" when there is none.</summary>
        public async Task<string> WakePhoneAsync(long phoneId)
        {
            var reply = await PostAsync("push.php", new { action = "wake_phone", phone_id = phoneId }, authorized: true);
            // A JSON null result gives "".
            return reply.TryGetProperty("result", out var r) ? r.GetString() ?? "" : "";
        }

        /// <summary>Remote-control relay (rtc.php).</summary>
        public Task<JsonElement> RtcAsync(object body) => PostAsync("rtc.php", body, authorized: true);

        /// <summary>Remote calls (remote.php).</summary>
        public Task<JsonElement> RemoteAsync(object body) => PostAsync("remote.php", body, authorized: true);

        /// <summary>Folder-sharing events (share.php).</summary>
        public Task<JsonElement> ShareAsync(object body) => PostAsync("share.php", body, authorized: true);

        /// <summary>Tuning calls (tuning.php).</summary>
        public Task<JsonElement> TuningAsync(object body) => PostAsync("tuning.php", body, authorized: true);

        /// <summary>The account's devices the website sees on this PC's hotspot (hotspot.php): the
        /// address each called from, the LAN addresses it reports, and whether it was already authorized.</summary>
        public async Task<List<(string Ip, List<string> Addresses, bool AlreadyAuthorized)>> HotspotClientsAsync()
        {
            var reply = await PostAsync("hotspot.php", new { action = "clients" }, authorized: true);
            return reply.GetProperty("clients").EnumerateArray().Select(c => (
                c.GetProperty("ip").GetString() ?? "",
                c.GetProperty("addresses").EnumerateArray().Select(a => a.GetString() ?? "").ToList(),
                c.TryGetProperty("already_authorized", out var ok) && ok.GetBoolean())).ToList();
        }

        private async Task<JsonElement> PostAsync(string file, object body, bool authorized, bool allowOffline = false)
        {
            // Checked before the request is built. The "offline" code lets callers tell this apart
            // from a network failure.
            if (!allowOffline && (IsOffline?.Invoke() ?? false))
                throw new ApiException("Offline mode is on, so this PC is not using the internet.", "offline");

            // The request is disposed in the finally block on every path, including the throwing
            // ones.
            var request = new HttpRequestMessage(HttpMethod.Post, Url(file)) { Content = JsonContent.Create(body) };
            try
            {
                if (authorized)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.Token);

                HttpResponseMessage response;
                try
                {
                    response = await _http.SendAsync(request);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
                {
                    throw new ApiException("Cannot reach the server. Check the address and your internet connection.");
                }

                var text = await response.Content.ReadAsStringAsync();
                JsonElement data;
                try
                {
                    // The body is parsed before the status is checked. A non-JSON reply, including
                    // an empty one or a non-JSON 401, becomes this "unexpected reply" error. Clone
                    // detaches the element from the parsed document.
                    data = JsonDocument.Parse(text).RootElement.Clone();
                }
                catch (JsonException)
                {
                    throw new ApiException($"The server sent an unexpected reply (HTTP {(int)response.StatusCode}). Is the address correct?");
                }

                // A 401 means the device was removed only on signed-in calls. On unsigned calls
                // such as login, it is an ordinary ApiException carrying the server's message.
                if (authorized && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    throw new DeviceRemovedException();

                // Message, code and id_token come from the error body; a missing "error" gives
                // "Request failed.".
                if (!response.IsSuccessStatusCode)
                    throw new ApiException(
                        data.TryGetProperty("error", out var err) ? err.GetString() ?? "Request failed." : "Request failed.",
                        data.TryGetProperty("code", out var code) ? code.GetString() : null,
                        data.TryGetProperty("id_token", out var tk) ? tk.GetString() : null);

                // Any JSON kind is returned, but callers read properties, so a non-object reply
                // throws there.
                return data;
            }
            finally { request.Dispose(); }
        }
    }
}
