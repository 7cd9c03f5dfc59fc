/*
 * Tests the subscription check and plan text of UserSettings against expiry times taken relative
 * to the clock.
 */
using ValdaLix.Models;

namespace ValdaLix.Tests;

public class UserSettingsTests
{
    /// <summary>
    /// Captured once; offsets of a day or a minute keep each case well clear of the expiry
    /// boundary.
    /// </summary>
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    [Fact]
    public void SubscriptionIsActiveOnlyWithActiveStatusAndNoPastExpiry()
    {
        Assert.False(new UserSettings { VpnStatus = "expired" }.IsSubscriptionActive());
        Assert.False(new UserSettings { VpnStatus = "expired", ExpiresAtTimestamp = Now + 86_400_000 }.IsSubscriptionActive());
        Assert.False(new UserSettings { ExpiresAtTimestamp = Now - 60_000 }.IsSubscriptionActive());
        Assert.True(new UserSettings { ExpiresAtTimestamp = Now + 86_400_000 }.IsSubscriptionActive());
        // A default UserSettings counts as active, so its default status and expiry both pass the
        // check.
        Assert.True(new UserSettings().IsSubscriptionActive());
    }

    [Fact]
    public void PlanTextShowsTheExpiryOrThatItExpired()
    {
        Assert.Equal("Starter plan · expires 1 Jan 2027", new UserSettings { ExpiresAtFormatted = "1 Jan 2027" }.GetFormattedPlanText());
        Assert.Equal("Pro plan", new UserSettings { UserPlan = "pro" }.GetFormattedPlanText());
        // A past timestamp shows "expired" even though a formatted date is set.
        Assert.Equal("Starter plan · expired",
            new UserSettings { ExpiresAtFormatted = "1 Dec 2026", ExpiresAtTimestamp = Now - 60_000 }.GetFormattedPlanText());
    }
}
