using ValdaLix.Models;
using ValdaLix.Services;

namespace ValdaLix.Tests;

public class TunnelServiceTests
{
    [Fact]
    public async Task LoggedOutUserStaysDisconnectedAndInstallsNoTunnel()
    {
        var settings = TestEnvironment.FreshSettings();
        var tunnel = new TunnelService(settings, new ApiService(), new LocationService());
        var states = new List<VpnConnectionState>();
        tunnel.StateChanged += states.Add;

        await tunnel.ConnectAsync();

        Assert.Equal(VpnConnectionState.Disconnected, tunnel.State);
        Assert.Empty(states);
        Assert.False(TestEnvironment.TunnelInstalled());
    }
}
