using FileSyncClient.Services;
using FileSyncClient.Services.Plan;
using Xunit;

namespace FileSyncClient.Tests;

/// <summary>ApiClient against the website stand-in (stubs/Website) on 127.0.0.1.</summary>
[Collection("Network")]
public sealed class ApiClientTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync before each test runs, hence the null! start.
    /// </summary>
    Site _site = null!;

    public async Task InitializeAsync() => _site = await Site.StartAsync();

    public async Task DisposeAsync() => await _site.DisposeAsync();

    [Fact]
    public async Task SignIn_WithPassword_AndWithPhoneQrLink()
    {
        // Signs in a PC with the owner's password; its settings then hold the token the website
        // issued.
        var (settings, api) = await _site.SignedInPc();
        Assert.True(settings.IsLoggedIn);
        Assert.Equal(_site.Account.Devices[settings.DeviceId].Token, settings.Token);
        Assert.Equal((_site.Account.UserId, "Owner"), (settings.UserId, settings.UserName));

        // A new PC that is not signed in, so the wrong password fails in login.php itself.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => _site.Pc().Api.LoginAsync(_site.Account.Email, "nope"));
        Assert.Equal("wrong_password", wrong.Code);
        // Signed in, a wrong password is still a refusal, not a removed device.
        Assert.Equal("wrong_password", (await Assert.ThrowsAsync<ApiException>(() => api.VerifyOwnerPasswordAsync("nope"))).Code);

        // A second PC signs in by QR link instead of password and must get its own device.
        var (linked, linkApi) = _site.Pc("PC-2");
        var (code, secret, _) = await linkApi.LinkStartAsync();
        // Polling before approval leaves the settings signed out.
        Assert.Equal("pending", (await linkApi.LinkPollAsync(secret)).state);
        Assert.False(linked.IsLoggedIn);
        // Approval is given by the shown code, while the PC only ever polls by its secret.
        await _site.Control("link_confirm", new { code });
        Assert.Equal("approved", (await linkApi.LinkPollAsync(secret)).state);
        Assert.True(linked.IsLoggedIn);
        Assert.NotEqual(settings.DeviceId, linked.DeviceId);
        Assert.Equal(_site.Account.Devices[linked.DeviceId].Token, linked.Token);
    }

    [Fact]
    public async Task PairPhone_HeartbeatListsIt()
    {
        var (settings, api) = await _site.SignedInPc();
        var (code, expiresIn) = await api.CreatePairingCodeAsync();
        Assert.True(expiresIn > 0);
        // A real P-256 public key, so the test shows the key passes unchanged through the
        // heartbeat, the cache and TrustedPhones.
        string key = Convert.ToBase64String(System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo());
        var phone = await _site.Control("pair_phone", new { code, name = "Pixel", public_key = key });
        long phoneId = phone.GetProperty("phone_id").GetInt64();

        var devices = await api.HeartbeatAsync();
        var paired = Assert.Single(devices);
        Assert.Equal((phoneId, "Pixel", "android", key), (paired.Id, paired.Name, paired.Type, paired.PublicKey));
        Assert.Equal(_site.Account.UserId, paired.UserId);
        // As MainWindow does after each heartbeat: the list is kept for the next start, key and all.
        PairedPhonesCache.Init(Path.Combine(Path.GetTempPath(), "apiclient-tests-" + Guid.NewGuid().ToString("N")));
        PairedPhonesCache.Save(devices);
        Assert.Equal(key, Assert.Single(PairedPhonesCache.Load()!).PublicKey);
        TrustedPhones.Init(Path.Combine(Path.GetTempPath(), "apiclient-tests-" + Guid.NewGuid().ToString("N")), "");
        TrustedPhones.Update(devices);
        Assert.NotNull(TrustedPhones.Get(phoneId));
        Assert.True(await api.IsPhonePairedAsync(phoneId));
        // The PC wakes the phone for a file sent to it; the website keeps the wake for it.
        await api.WakePhoneAsync(phoneId);
        // The website keeps each wake with the PC that sent it; exactly one wake from this PC is
        // expected.
        Assert.Equal(settings.DeviceId, Assert.Single((await _site.Control("wakes", new { phone_id = phoneId })).GetProperty("wakes").EnumerateArray()).GetProperty("pc_id").GetInt64());

        // After unpairing, both the heartbeat and the pairing check must see the phone gone.
        await api.UnpairPhoneAsync(phoneId);
        Assert.Empty(await api.HeartbeatAsync());
        Assert.False(await api.IsPhonePairedAsync(phoneId));
    }

    [Fact]
    public async Task Heartbeat_ReadsPlanServerTimeAndPeers()
    {
        var (_, main) = await _site.SignedInPc("Main");
        // The PC's clock is three hours slow; the website's time corrects it.
        var plan = new PlanState(null, () => DateTime.UtcNow.AddHours(-3));
        main.Plan = plan;
        await main.HeartbeatAsync();
        Assert.Equal("Free", plan.OwnerPlan()!.Value.Tier);
        Assert.False(plan.Allows(PlanState.Chat));
        Assert.InRange(plan.TrustedNow(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

        // The free plan has no duplicate PC: the website refuses the claim.
        var (copySettings, copy) = await _site.SignedInPc("Copy");
        // The main PC can make a code on the free plan; the refusal only comes when the copy
        // claims it.
        var first = await main.ReplicaAsync(new { action = "create_code" });
        var refused = await Assert.ThrowsAsync<ApiException>(() => copy.ReplicaAsync(new { action = "claim", code = first.GetProperty("code").GetString() }));
        Assert.Equal("upgrade_required", refused.Code);

        // After the plan changes on the website, PlanAsync alone must refresh what the plan
        // allows.
        await _site.Control("set_plan", new { tier = "Plus", features = new { duplicates = 1 } });
        await main.PlanAsync();
        Assert.True(plan.Allows(PlanState.Chat));
        var code = (await main.ReplicaAsync(new { action = "create_code" })).GetProperty("code").GetString();
        await copy.ReplicaAsync(new { action = "claim", code });
        await copy.HeartbeatAsync();
        Assert.Equal("main", Assert.Single(copy.LastPeers).Role);

        await main.HeartbeatAsync();
        var peer = Assert.Single(main.LastPeers);
        // The main PC sees the copy as its peer with the role "copy", while the copy sees the main
        // as "main".
        Assert.Equal((copySettings.DeviceId, "Copy", "copy", copySettings.PublicKey), (peer.Id, peer.Name, peer.Role, peer.PublicKey));
        Assert.NotNull(peer.LanHosts);
        Assert.Equal("main", main.LastReplica!.Value.GetProperty("role").GetString());
    }

    [Fact]
    public async Task RevokedToken_IsDeviceRemoved()
    {
        var (settings, api) = await _site.SignedInPc();
        await api.HeartbeatAsync();
        // Once its token is revoked, the next call must throw DeviceRemovedException, not a plain
        // ApiException.
        await _site.Control("revoke_token", new { device_id = settings.DeviceId });
        await Assert.ThrowsAsync<DeviceRemovedException>(() => api.HeartbeatAsync());
    }

    [Fact]
    public async Task OfflineMode_RefusesEveryCallButPlan_BeforeSending()
    {
        var (settings, api) = await _site.SignedInPc();
        var me = _site.Account.Devices[settings.DeviceId];
        // Cleared so that any request reaching the website would show up as a last-seen time.
        me.LastSeenUtc = null;
        int devices = _site.Account.Devices.Count;
        // Every call below must fail with the code offline before anything is sent.
        api.IsOffline = () => true;
        var calls = new Func<Task>[]
        {
            () => api.LoginAsync(_site.Account.Email, _site.Account.Password), () => api.AuthOptionsAsync(),
            () => api.GoogleLoginAsync("c", "r", "v"), () => api.LinkStartAsync(), () => api.LinkPollAsync("s"),
            () => api.CheckLoginAsync(_site.Account.Email, _site.Account.Password), () => api.VerifyOwnerPasswordAsync("x"),
            () => api.SetPasswordAsync("x"), () => api.HeartbeatAsync(), () => api.CreatePairingCodeAsync(),
            () => api.RenameDeviceAsync(1, "x"), () => api.UnpairPhoneAsync(1), () => api.IsPhonePairedAsync(1),
            () => api.ConsentAsync(new { action = "status" }), () => api.KeysAsync(new { action = "pc_state" }),
            () => api.WakePhoneAsync(1), () => api.ReplicaAsync(new { action = "status" }), () => api.RtcAsync(new { action = "poll" }),
            () => api.RemoteAsync(new { }), () => api.ShareAsync(new { action = "hold" }), () => api.TuningAsync(new { }),
        };
        foreach (var call in calls)
            Assert.Equal("offline", (await Assert.ThrowsAsync<ApiException>(call)).Code);
        // Nothing reached the website: no device signed in, and this one was never seen.
        Assert.Equal(devices, _site.Account.Devices.Count);
        Assert.Null(me.LastSeenUtc);

        // PlanAsync is the one call allowed offline; the last-seen time proves it reached the
        // website.
        api.Plan = new PlanState(null);
        await api.PlanAsync();
        Assert.NotNull(me.LastSeenUtc);
        Assert.Equal("Free", api.Plan.OwnerPlan()!.Value.Tier);
    }
}
