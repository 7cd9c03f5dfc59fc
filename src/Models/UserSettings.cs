using System;
using System.Globalization;

namespace ValdaLix.Models;

public class UserSettings
{
    public bool IsLoggedIn { get; set; }
    public string AuthToken { get; set; } = "";
    public string UserEmail { get; set; } = "";
    public string UserName { get; set; } = "";
    public string UserPlan { get; set; } = "starter";
    /// <summary>
    /// With this default and an ExpiresAtTimestamp of 0, a new UserSettings counts as an active
    /// subscription.
    /// </summary>
    public string VpnStatus { get; set; } = "active";
    public string ExpiresAtFormatted { get; set; } = "";
    // Unix time in milliseconds; 0 when the backend reported no expiry.
    public long ExpiresAtTimestamp { get; set; }

    public string SelectedServerName { get; set; } = "Singapore";
    public string SelectedServerCode { get; set; } = "SG";
    public string SelectedServerCity { get; set; } = "Singapore";
    public string SelectedServerFlag { get; set; } = "🇸🇬";

    public string DevicePrivateKey { get; set; } = "";
    public string DevicePublicKey { get; set; } = "";
    public string AssignedClientIp { get; set; } = "";

    public bool ConnectOnStartup { get; set; }
    public bool IsCleanWebEnabled { get; set; }
    public bool IsAdultFilterEnabled { get; set; }
    public bool IsGamingModeEnabled { get; set; }
    public bool IsKillSwitchEnabled { get; set; }

    /// <summary>
    /// Both conditions must hold. The status match is exact and case-sensitive, and an expiry equal
    /// to the current millisecond already counts as expired.
    /// </summary>
    public bool IsSubscriptionActive()
    {
        return VpnStatus == "active" &&
               (ExpiresAtTimestamp == 0 || ExpiresAtTimestamp > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public string GetFormattedPlanText()
    {
        // Invariant culture keeps the casing the same on every machine, so "pro" becomes "Pro
        // plan".
        string plan = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(UserPlan) + " plan";
        // Expired wins over any date, so a stale ExpiresAtFormatted is never shown.
        if (!IsSubscriptionActive()) return plan + " · expired";
        return string.IsNullOrEmpty(ExpiresAtFormatted) ? plan : $"{plan} · expires {ExpiresAtFormatted}";
    }
}
