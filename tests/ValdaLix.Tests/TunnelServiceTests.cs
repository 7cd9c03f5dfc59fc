/*
 * Tests TunnelService for a paid, signed-in user: connecting and disconnecting, config rewrites
 * driven by settings toggles, pausing and resuming, switching location, and falling back after
 * failures, plus the signed-out case. Each test records every StateChanged value in _states, so
 * comparing that list checks the exact order of transitions. Whether the tunnel is installed, and
 * its config text, are read back through TestEnvironment rather than from the service.
 */
using ValdaLix.Models;
using ValdaLix.Services;
using static ValdaLix.Models.VpnConnectionState;

namespace ValdaLix.Tests;

public class TunnelServiceTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so this list starts empty in every
    /// test.
    /// </summary>
    private readonly List<VpnConnectionState> _states = new();

    /// <summary>A paid user's services, joined as MainWindow joins them.</summary>
    private async Task<(SettingsService Settings, TunnelService Tunnel)> SignedInAndPaidAsync()
    {
        await TestEnvironment.PayAsync("paid@example.com");
        var settings = await TestEnvironment.SignInAsync("paid@example.com");
        var tunnel = new TunnelService(settings, new ApiService(), new LocationService());
        // The handler is attached before any connect call, so _states holds every transition the
        // test causes.
        tunnel.StateChanged += _states.Add;
        return (settings, tunnel);
    }

    [Fact]
    public async Task LoggedOutUserStaysDisconnectedAndInstallsNoTunnel()
    {
        var settings = TestEnvironment.FreshSettings();
        var tunnel = new TunnelService(settings, new ApiService(), new LocationService());
        tunnel.StateChanged += _states.Add;

        await tunnel.ConnectAsync();

        Assert.Equal(Disconnected, tunnel.State);
        // No transition at all, not even Connecting, so ConnectAsync gives up before changing
        // state for a signed-out user.
        Assert.Empty(_states);
        Assert.False(TestEnvironment.TunnelInstalled());
    }

    [Fact]
    public async Task ConnectsThroughTheRegistryAndTheTunnelHostThenDisconnects()
    {
        var (settings, tunnel) = await SignedInAndPaidAsync();
        // The lookup made on construction.
        await TestEnvironment.Until(() => tunnel.CurrentPublicIp == "127.0.0.1");
        // Read and written through Interlocked so the handler and the polling below exchange a
        // whole 64-bit value.
        long lastTick = 0;
        tunnel.DurationTick += seconds => Interlocked.Exchange(ref lastTick, seconds);

        await tunnel.ConnectAsync();

        Assert.Equal(new[] { Connecting, Connected }, _states);
        // Registering the same key for SG again returns the client IP the connection was given,
        // which the test uses as the expected address; the next check shows it was also saved,
        // since a fresh SettingsService reads it back.
        var registered = await new ApiService().RegisterPeerOnVpsAsync(settings.Current.DevicePublicKey, "SG");
        Assert.Equal(registered.ClientIp, settings.Current.AssignedClientIp);
        Assert.Equal(registered.ClientIp, new SettingsService().Current.AssignedClientIp);
        Assert.Equal("127.0.0.1", tunnel.CurrentPublicIp);
        string config = TestEnvironment.TunnelConfig();
        Assert.Contains($"PrivateKey = {settings.Current.DevicePrivateKey}", config);
        Assert.Contains($"Address = {registered.ClientIp}/32", config);
        Assert.Contains("Endpoint = 127.0.0.1:51820", config);
        Assert.Contains("PersistentKeepalive = 25", config);
        // Passes once a DurationTick of at least one second arrives while connected.
        await TestEnvironment.Until(() => Interlocked.Read(ref lastTick) >= 1);

        await tunnel.DisconnectAsync();

        Assert.Equal(new[] { Connecting, Connected, Disconnecting, Disconnected }, _states);
        Assert.False(TestEnvironment.TunnelInstalled());
    }

    [Fact]
    public async Task ConfigFollowsTheTogglesAndIsRewrittenOnlyWhileConnected()
    {
        var (settings, tunnel) = await SignedInAndPaidAsync();
        var current = settings.Current;
        await tunnel.ConnectAsync();
        string config = TestEnvironment.TunnelConfig();
        Assert.Contains("DNS = 1.1.1.1", config);
        Assert.Contains("AllowedIPs = 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1", config);
        Assert.DoesNotContain("MTU", config);

        foreach (var (cleanWeb, adultFilter, dns) in new[] { (true, true, "94.140.14.15"), (true, false, "94.140.14.14"), (false, true, "1.1.1.3") })
        {
            (current.IsCleanWebEnabled, current.IsAdultFilterEnabled) = (cleanWeb, adultFilter);
            await tunnel.RefreshTunnelSettingsIfConnectedAsync();
            Assert.Contains($"DNS = {dns}", TestEnvironment.TunnelConfig());
        }
        current.IsKillSwitchEnabled = true;
        await tunnel.RefreshTunnelSettingsIfConnectedAsync();
        config = TestEnvironment.TunnelConfig();
        // With the kill switch on, the halves give way to the /0 routes for both families.
        Assert.Contains("AllowedIPs = 0.0.0.0/0, ::/0", config);
        Assert.DoesNotContain("MTU", config);
        current.IsGamingModeEnabled = true;
        await tunnel.RefreshTunnelSettingsIfConnectedAsync();
        // Gaming mode adds the MTU line on top of the kill-switch config, and none of these
        // refreshes leave Connected.
        Assert.Contains("MTU = 1280", TestEnvironment.TunnelConfig());
        Assert.Equal(Connected, tunnel.State);

        await tunnel.DisconnectAsync();
        // A refresh after disconnecting must not put the tunnel back.
        await tunnel.RefreshTunnelSettingsIfConnectedAsync();
        Assert.False(TestEnvironment.TunnelInstalled());
    }

    [Fact]
    public async Task PauseTakesTheTunnelDownUntilResumedOrCancelled()
    {
        var (_, tunnel) = await SignedInAndPaidAsync();
        // Starts at -1 so the wait below passes only after a real tick.
        int lastTick = -1;
        tunnel.SnoozeTick += seconds => lastTick = seconds;
        await tunnel.ConnectAsync();

        await tunnel.SnoozeAsync(5);
        // The argument is in minutes: 5 gives 300 seconds remaining, and the tunnel is taken down
        // while paused.
        Assert.Equal((Paused, 300), (tunnel.State, tunnel.SnoozeRemainingSeconds));
        Assert.False(TestEnvironment.TunnelInstalled());
        // A tick strictly between 0 and 300 shows the countdown is running.
        await TestEnvironment.Until(() => lastTick is > 0 and < 300);

        await tunnel.ResumeFromSnoozeAsync();
        Assert.Equal(Connected, tunnel.State);
        Assert.True(TestEnvironment.TunnelInstalled());

        await tunnel.SnoozeAsync(5);
        // Cancelling a pause ends in Disconnected, not Connected, and needs no await.
        tunnel.CancelSnooze();
        Assert.Equal(Disconnected, tunnel.State);
        Assert.False(TestEnvironment.TunnelInstalled());
    }

    [Fact]
    public async Task PauseResumesByItselfWhenTheCountdownEnds()
    {
        var (_, tunnel) = await SignedInAndPaidAsync();
        await tunnel.ConnectAsync();

        // Zero minutes still passes through Paused first; the countdown then resumes on its own,
        // so the test polls for Connected.
        await tunnel.SnoozeAsync(0);
        Assert.Equal(Paused, tunnel.State);

        await TestEnvironment.Until(() => tunnel.State == Connected);
        Assert.True(TestEnvironment.TunnelInstalled());
        await tunnel.DisconnectAsync();
    }

    [Fact]
    public async Task SwitchingLocationWhileConnectedReconnectsToTheNewCountry()
    {
        var (settings, tunnel) = await SignedInAndPaidAsync();
        string publicKey = settings.Current.DevicePublicKey;
        await tunnel.ConnectAsync();
        // The backend reports which country the device key is registered under, SG by default.
        Assert.Equal("SG", TestEnvironment.Backend.PeerCountry(publicKey));

        await tunnel.SwitchLocationAsync("United States", "US", "Miami", "🇺🇸");

        Assert.Equal(Connected, tunnel.State);
        Assert.Equal("US", TestEnvironment.Backend.PeerCountry(publicKey));
        // A switch runs a full disconnect then a connect with the same key.
        Assert.Equal(new[] { Connecting, Connected, Disconnecting, Disconnected, Connecting, Connected }, _states);
        await tunnel.DisconnectAsync();
    }

    [Fact]
    public async Task FailingRegistryOrTunnelHostLeadsBackToDisconnected()
    {
        var (_, tunnel) = await SignedInAndPaidAsync();

        // Pointing VALDALIX_SERVER at an unreachable address makes registration fail, as the
        // direct call below confirms.
        using (TestEnvironment.Setting("VALDALIX_SERVER", "http://127.0.0.1:9"))
            await tunnel.ConnectAsync();
        Assert.False(TestEnvironment.TunnelInstalled());
        Assert.False((await new ApiService().RegisterPeerOnVpsAsync("", "SG")).Success);

        // With PATH reduced to a missing directory, no program launched by name can be found.
        using (TestEnvironment.Setting("PATH", "/nonexistent"))
            await tunnel.ConnectAsync();
        // The stand-in exits non-zero when it cannot record the tunnel.
        using (TestEnvironment.Setting("WIREGUARD_STANDIN_DIR", "/dev/null/tunnels"))
            await tunnel.ConnectAsync();

        // Each failure yields Connecting then Disconnected, never Connected.
        Assert.Equal(new[] { Connecting, Disconnected, Connecting, Disconnected, Connecting, Disconnected }, _states);
    }
}
