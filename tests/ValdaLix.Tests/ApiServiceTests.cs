using ValdaLix.Models;
using ValdaLix.Services;

namespace ValdaLix.Tests;

public class ApiServiceTests
{
    [Fact]
    public async Task RightPasswordGivesATokenAndTheUser()
    {
        // The padded address must still sign in, so the email has to be trimmed before the
        // backend's exact match. "unpaid" is the part before '@', and accounts start expired.
        var result = await new ApiService().LoginAsync(" unpaid@example.com ", TestEnvironment.Password);

        Assert.True(result.Success);
        Assert.NotEmpty(result.Token);
        Assert.Equal("unpaid", result.UserData.GetProperty("name").GetString());
        Assert.Equal("expired", result.UserData.GetProperty("vpn_status").GetString());
    }

    [Fact]
    public async Task WrongPasswordAndUnreachableServerFailWithTheirCodes()
    {
        var wrong = await new ApiService().LoginAsync("unpaid@example.com", "wrong");
        Assert.Equal((false, "Invalid email or password.", "AUTH_FAILED"), (wrong.Success, wrong.Message, wrong.ErrorCode));

        // Nothing answers at this address, so the failure must come back as NETWORK_ERROR rather
        // than as an exception.
        using (TestEnvironment.Setting("VALDALIX_SERVER", "http://127.0.0.1:9"))
        {
            var unreachable = await new ApiService().LoginAsync("unpaid@example.com", TestEnvironment.Password);
            Assert.Equal((false, "NETWORK_ERROR"), (unreachable.Success, unreachable.ErrorCode));
            Assert.StartsWith("Network error: ", unreachable.Message);
        }
    }

    [Fact]
    public async Task UnpaidAccountIsHeldAtTheGateUntilItsSubscriptionIsPaid()
    {
        var settings = await TestEnvironment.SignInAsync("trial@example.com");
        Assert.False(settings.Current.IsSubscriptionActive());
        Assert.Equal("Starter plan · expired", settings.Current.GetFormattedPlanText());

        // While unpaid, a connect must change no state and install no tunnel.
        var tunnel = new TunnelService(settings, new ApiService(), new LocationService());
        await tunnel.ConnectAsync();
        Assert.Equal(VpnConnectionState.Disconnected, tunnel.State);
        Assert.False(TestEnvironment.TunnelInstalled());

        await TestEnvironment.PayAsync("trial@example.com");
        // Paying alone changes nothing locally; only the profile sync brings in the plan and the
        // millisecond expiry.
        await TestEnvironment.SyncProfileAsync(settings);
        Assert.True(settings.Current.IsSubscriptionActive());
        Assert.Equal("pro", settings.Current.UserPlan);
        Assert.True(settings.Current.ExpiresAtTimestamp > DateTimeOffset.UtcNow.AddDays(29).ToUnixTimeMilliseconds());
    }

    [Fact]
    public async Task UnknownTokenGetsNoProfile()
    {
        // The backend answers 401 for an unknown token, and that must come back as Success false.
        Assert.False((await new ApiService().FetchUserProfileAsync("not-a-token")).Success);
    }
}
