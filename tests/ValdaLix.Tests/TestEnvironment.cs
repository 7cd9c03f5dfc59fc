using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using ValdaLix.Backend;
using ValdaLix.Services;

// The settings file and the environment are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdaLix.Tests;

internal static class TestEnvironment
{
    public const string Password = "secret";
    private static readonly string Root = Directory.CreateTempSubdirectory("valdalix-tests").FullName;
    public static readonly string TunnelDir = Path.Combine(Root, "tunnels");
    public static readonly string UpdatesDir = Directory.CreateDirectory(Path.Combine(Root, "updates", "windows")).Parent!.FullName;
    public static readonly BackendStandIn Backend = new(
        new[] { "unpaid@example.com", "trial@example.com", "paid@example.com" }.ToDictionary(email => email, _ => Password),
        UpdatesDir);
    private static string _serverUrl = "";

    // Runs before any test touches SettingsService, whose folder is fixed when it is first used.
    [ModuleInitializer]
    internal static void Initialize()
    {
        // LocalApplicationData is "" unless this folder exists.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Environment.SetEnvironmentVariable("WIREGUARD_STANDIN_DIR", TunnelDir);
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs", "wireguard"))) repo = Path.GetDirectoryName(repo)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        var app = Backend.Build("http://127.0.0.1:0");
        app.StartAsync().GetAwaiter().GetResult();
        _serverUrl = app.Urls.First();
        Environment.SetEnvironmentVariable("VALDALIX_SERVER", _serverUrl);
    }

    /// <summary>A SettingsService as on a first start, with no settings file.</summary>
    public static SettingsService FreshSettings()
    {
        File.Delete(Path.Combine(new SettingsService().GetAppDataPath(), "settings.json"));
        return new SettingsService();
    }

    /// <summary>Signs in on a first start as LoginDialog does, then syncs the profile as MainWindow's startup does.</summary>
    public static async Task<SettingsService> SignInAsync(string email)
    {
        var settings = FreshSettings();
        var login = await new ApiService().LoginAsync(email, Password);
        Assert.True(login.Success, login.Message);
        var current = settings.Current;
        current.IsLoggedIn = true;
        current.AuthToken = login.Token;
        current.UserEmail = email;
        current.UserPlan = login.UserData.GetProperty("plan").GetString()!;
        current.VpnStatus = login.UserData.GetProperty("vpn_status").GetString()!;
        current.ExpiresAtFormatted = login.UserData.GetProperty("expires_at_formatted").GetString()!;
        settings.Save();
        await SyncProfileAsync(settings);
        return settings;
    }

    public static async Task SyncProfileAsync(SettingsService settings)
    {
        var profile = await new ApiService().FetchUserProfileAsync(settings.Current.AuthToken);
        Assert.True(profile.Success);
        settings.Current.UserPlan = profile.Plan;
        settings.Current.VpnStatus = profile.VpnStatus;
        settings.Current.ExpiresAtFormatted = profile.ExpiresAtFormatted;
        settings.Current.ExpiresAtTimestamp = profile.ExpiresAtTimestamp;
        settings.Save();
    }

    /// <summary>The test's own call to the stand-in that makes an account paid.</summary>
    public static async Task PayAsync(string email)
    {
        using var client = new HttpClient();
        var response = await client.PostAsJsonAsync(_serverUrl + "/stub/subscription", new { email, plan = "pro", days = 30 });
        response.EnsureSuccessStatusCode();
    }

    public static bool TunnelInstalled() => File.Exists(Path.Combine(TunnelDir, "ValdaLix.conf"));

    public static string TunnelConfig() => File.ReadAllText(Path.Combine(TunnelDir, "ValdaLix.conf"));

    /// <summary>Waits up to 15 seconds for a condition that a timer brings about.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = Stopwatch.StartNew(); !condition() && waited.Elapsed < TimeSpan.FromSeconds(15);)
            await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>Sets an environment variable until the result is disposed.</summary>
    public static IDisposable Setting(string name, string value)
    {
        string? previous = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        return new Restore(() => Environment.SetEnvironmentVariable(name, previous));
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
