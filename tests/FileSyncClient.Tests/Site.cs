using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using FileSyncClient.Services;
using Microsoft.AspNetCore.Builder;
using WebsiteStandIn;

namespace FileSyncClient.Tests;

/// <summary>
/// The website stand-in (stubs/Website) on 127.0.0.1 with one account, and PCs that sign in to it
/// through ApiClient. Tests that start it change static state (MachineId, the settings file), so
/// they run in the "Network" collection.
/// </summary>
public sealed class Site : IAsyncDisposable
{
    public readonly Account Account;
    public readonly WebApplication App;
    readonly HttpClient _http = new();
    public string Url => Website.BaseUrl(App);

    Site(Account account, WebApplication app) => (Account, App) = (account, app);

    public static async Task<Site> StartAsync()
    {
        // The registry is Windows-only: on Linux the machine id MachineId would read is given instead.
        if (!OperatingSystem.IsWindows())
            typeof(MachineId).GetField("_value", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, "pc|test-machine");
        var account = new Account();
        return new Site(account, await Website.StartAsync(0, account));
    }

    public (AppSettings Settings, ApiClient Api) Pc(string name = "PC-1")
    {
        var settings = new AppSettings { ApiBaseUrl = Url + "/", DeviceName = name };
        return (settings, new ApiClient(settings));
    }

    public async Task<(AppSettings Settings, ApiClient Api)> SignedInPc(string name = "PC-1")
    {
        var pc = Pc(name);
        await pc.Api.LoginAsync(Account.Email, Account.Password);
        return pc;
    }

    /// <summary>A test-only control on the stand-in: what a phone or the owner does on the website.</summary>
    public async Task<JsonElement> Control(string name, object body)
    {
        var response = await _http.PostAsJsonAsync($"{Url}/test/{name}", body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Asks a test-only control again until what it gives fits (for up to 30 s).</summary>
    public async Task<JsonElement> Until(string name, object body, Func<JsonElement, bool> until)
    {
        var state = await Control(name, body);
        for (int i = 0; i < 600 && !until(state); i++) { await Task.Delay(50); state = await Control(name, body); }
        return state;
    }

    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return App.DisposeAsync();
    }
}
