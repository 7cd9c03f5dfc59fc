/*
 * Wraps the desktop client's HTTP calls to its backend, peer registry and public-IP lookup, and
 * turns each reply into a small result object, a plain string, or nothing. Every request goes
 * through one shared static HttpClient and through ServiceUrl, so the environment override
 * redirects all of them. LoginAsync yields the token that the connect, disconnect and profile
 * calls send as a Bearer header; those calls do nothing, or report failure, when the token is
 * empty. Failures become Success = false results, an empty string, or are swallowed, so none of
 * these methods throws to its caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ValdaLix.Services;

/// <summary>
/// Failed results keep these defaults, so a failure still reads as plan "starter", 3 days left and
/// active; only Success tells a failed fetch apart from a real one.
/// </summary>
public class UserProfileResult
{
    public bool Success { get; set; }
    public string Plan { get; set; } = "starter";
    public string BillingCycle { get; set; } = "monthly";
    public string VpnStatus { get; set; } = "active";
    public string ExpiresAtFormatted { get; set; } = "";
    public long ExpiresAtTimestamp { get; set; }
    public int DaysLeft { get; set; } = 3;
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// ClientIp's default also fills a successful reply that lacks client_ip, and a failed result keeps
/// it too, so ErrorMessage and Success are what mark a failure.
/// </summary>
public class PeerRegisterResult
{
    public bool Success { get; set; }
    public string ClientIp { get; set; } = "10.66.1.15";
    public string PublicIp { get; set; } = "";
    public string Country { get; set; } = "";
    public string City { get; set; } = "";
    public string ErrorMessage { get; set; } = "";
}

/// <summary>
/// UserData stays a default JsonElement (ValueKind Undefined) when the reply has no "user" object
/// and on every failure.
/// </summary>
public class LoginResult
{
    public bool Success { get; set; }
    public string Token { get; set; } = "";
    public JsonElement UserData { get; set; }
    public string Message { get; set; } = "";
    public string ErrorCode { get; set; } = "";
}

public class ApiService
{
    /// <summary>
    /// A single client serves every instance and call, and its 10-second timeout applies to each
    /// request; a timeout surfaces as an exception that each method catches.
    /// </summary>
    private static readonly HttpClient Client;

    static ApiService()
    {
        Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Set in the static constructor, so the version string is read once per process.
        Client.DefaultRequestHeaders.UserAgent.ParseAdd($"ValdaLixDesktop/{UpdateService.CurrentVersion} (Windows NT 10.0; Win64; x64)");
    }

    /// <summary>
    /// Where the environment variable VALDALIX_SERVER is set (e.g. http://127.0.0.1:5080), the
    /// URL's path and query go to that address instead of the URL's own host.
    /// </summary>
    public static string ServiceUrl(string url)
    {
        string? server = Environment.GetEnvironmentVariable("VALDALIX_SERVER");
        // The variable is read on every call, and the query survives the rewrite; for example,
        // "?format=json" is kept. TrimEnd avoids a double slash, because PathAndQuery always
        // starts with '/'. The url must be absolute, or new Uri throws.
        return string.IsNullOrEmpty(server) ? url : server.TrimEnd('/') + new Uri(url).PathAndQuery;
    }

    // Login with the backend
    public async Task<LoginResult> LoginAsync(string email, string password)
    {
        // Everything sits inside the try, including a null email (Trim throws) and an unparsable
        // success body, so any such failure is reported as NETWORK_ERROR rather than AUTH_FAILED.
        try
        {
            var payload = new
            {
                email = email.Trim(),
                password = password,
                device_name = Environment.MachineName,
                device_type = "Desktop"
            };

            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await Client.PostAsync(ServiceUrl("https://vpn-backend.example/api/vpn/login"), content);
            var responseString = await response.Content.ReadAsStringAsync();

            // An error page that isn't JSON gets the same defaults as an error without a message.
            using var doc = JsonDocument.Parse(!response.IsSuccessStatusCode && !responseString.TrimStart().StartsWith('{') ? "{}" : responseString);
            var root = doc.RootElement;

            if (response.IsSuccessStatusCode)
            {
                // "access_token" is consulted only when "token" is missing or empty. Success
                // depends on the status code alone, so a 2xx reply with neither field gives
                // Success with an empty Token.
                var token = root.TryGetProperty("token", out var tVal) ? tVal.GetString() ?? "" : "";
                if (string.IsNullOrEmpty(token) && root.TryGetProperty("access_token", out var tAlt))
                {
                    token = tAlt.GetString() ?? "";
                }

                JsonElement userData = default;
                if (root.TryGetProperty("user", out var uObj))
                {
                    // Clone is needed because doc is disposed when the method returns, and an
                    // uncloned element would then be unusable.
                    userData = uObj.Clone();
                }

                return new LoginResult
                {
                    Success = true,
                    Token = token,
                    UserData = userData
                };
            }
            else
            {
                var message = root.TryGetProperty("message", out var mVal) ? mVal.GetString() ?? "Login failed" : "Login failed";
                // GetString throws if "message" or "code" is not a JSON string, and that lands in
                // the catch as NETWORK_ERROR.
                var code = root.TryGetProperty("code", out var cVal) ? cVal.GetString() ?? "AUTH_FAILED" : "AUTH_FAILED";

                return new LoginResult
                {
                    Success = false,
                    Message = message,
                    ErrorCode = code
                };
            }
        }
        catch (Exception ex)
        {
            return new LoginResult
            {
                Success = false,
                Message = "Network error: " + ex.Message,
                ErrorCode = "NETWORK_ERROR"
            };
        }
    }

    // Register WireGuard Peer on VPS
    public async Task<PeerRegisterResult> RegisterPeerOnVpsAsync(string publicKey, string targetCountry)
    {
        // This text is reported when the reply is non-2xx or its status is not "success"; an
        // exception replaces it with the exception's message.
        string error = "the registry refused the peer";
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ServiceUrl("https://peer-registry.example/app/peer.php"));
            request.Headers.Add("X-API-Key", "YOUR_PEER_API_KEY");

            var formData = new List<KeyValuePair<string, string>>
            {
                new("action", "register"),
                new("pubkey", publicKey),
                new("country", targetCountry)
            };

            // Sent as form-urlencoded fields, not JSON, unlike the backend calls.
            request.Content = new FormUrlEncodedContent(formData);
            var response = await Client.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                var jsonString = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(jsonString);
                var root = doc.RootElement;

                var status = root.TryGetProperty("status", out var sVal) ? sVal.GetString() ?? "" : "";
                // Only the exact string "success" counts. Any other value leaves the try and
                // reaches the shared failure return below.
                if (status == "success")
                {
                    var ip = root.TryGetProperty("client_ip", out var ipVal) ? ipVal.GetString() ?? "" : "";
                    var pubIp = root.TryGetProperty("public_ip", out var pubVal) ? pubVal.GetString() ?? "" : "";
                    var country = root.TryGetProperty("country", out var cVal) ? cVal.GetString() ?? "" : "";
                    var city = root.TryGetProperty("city", out var iVal) ? iVal.GetString() ?? "" : "";

                    return new PeerRegisterResult
                    {
                        Success = true,
                        ClientIp = !string.IsNullOrEmpty(ip) ? ip : "10.66.1.15",
                        PublicIp = pubIp,
                        Country = country,
                        City = city
                    };
                }
            }
        }
        catch (Exception ex) { error = ex.Message; }

        // No endpoint is assigned when the registry fails or refuses the peer.
        return new PeerRegisterResult
        {
            Success = false,
            ErrorMessage = "Peer registration failed: " + error
        };
    }

    // Send connection stats to the backend
    public async Task NotifyBackendConnectAsync(string token, string countryCode, string cityCode)
    {
        // Without a token no request is made at all.
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ServiceUrl("https://vpn-backend.example/api/vpn/connect"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var payload = new
            {
                device_name = Environment.MachineName,
                device_type = "Desktop",
                country_code = countryCode,
                city_code = cityCode
            };

            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // The response status is never inspected, and any exception is discarded, so callers
            // get no signal either way.
            await Client.SendAsync(request);
        }
        catch (Exception) { }
    }

    // Notify backend disconnect
    public async Task NotifyBackendDisconnectAsync(string token)
    {
        // Same contract as the connect call. The request carries no body, only the Bearer header.
        if (string.IsNullOrEmpty(token)) return;

        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ServiceUrl("https://vpn-backend.example/api/vpn/disconnect"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            await Client.SendAsync(request);
        }
        catch (Exception) { }
    }

    // Fetch User Profile Details (Subscription Dates & Plans)
    public async Task<UserProfileResult> FetchUserProfileAsync(string token)
    {
        // Returns without a request, so Success = false here doesn't mean the server was
        // contacted.
        if (string.IsNullOrEmpty(token)) return new UserProfileResult { Success = false };

        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get, ServiceUrl("https://vpn-backend.example/api/vpn/me"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var response = await Client.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var jsonString = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(jsonString);
                var root = doc.RootElement;

                if (root.TryGetProperty("user", out var userProp))
                {
                    var plan = userProp.TryGetProperty("plan", out var planVal) ? planVal.GetString() ?? "starter" : "starter";
                    var cycle = userProp.TryGetProperty("billing_cycle", out var cycleVal) ? cycleVal.GetString() ?? "monthly" : "monthly";
                    var vpnStatus = userProp.TryGetProperty("vpn_status", out var statusVal) ? statusVal.GetString() ?? "active" : "active";
                    var expiresAt = userProp.TryGetProperty("expires_at_formatted", out var expVal) ? expVal.GetString() ?? "" : "";
                    // GetInt32 and GetBoolean throw on the wrong JSON type. The catch then
                    // discards the whole profile instead of defaulting that one field.
                    var daysLeft = userProp.TryGetProperty("days_left", out var daysVal) ? daysVal.GetInt32() : 3;
                    var isActive = userProp.TryGetProperty("is_active", out var actVal) ? actVal.GetBoolean() : true;

                    long timestampMs = 0;
                    // The timestamp stays 0 when expires_at is absent, not a string, or
                    // unparsable. A string without an offset is read in the local time zone by
                    // DateTimeOffset.TryParse.
                    if (userProp.TryGetProperty("expires_at", out var expTimeVal) && expTimeVal.ValueKind == JsonValueKind.String)
                    {
                        if (DateTimeOffset.TryParse(expTimeVal.GetString(), out var dt))
                        {
                            timestampMs = dt.ToUnixTimeMilliseconds();
                        }
                    }

                    return new UserProfileResult
                    {
                        Success = true,
                        Plan = plan,
                        BillingCycle = cycle,
                        VpnStatus = vpnStatus,
                        ExpiresAtFormatted = expiresAt,
                        ExpiresAtTimestamp = timestampMs,
                        DaysLeft = daysLeft,
                        IsActive = isActive
                    };
                }
            }
        }
        catch (Exception) { }

        // Reached on a non-2xx reply, on a body without a "user" object, or after any exception.
        return new UserProfileResult { Success = false };
    }


    // Fetch Real-Time Public IP
    public async Task<string> FetchPublicIpAsync()
    {
        try
        {
            // This lookup also passes through ServiceUrl, so the override redirects it too and
            // keeps its query string.
            var response = await Client.GetAsync(ServiceUrl("https://api.ipify.org?format=json"));
            if (response.IsSuccessStatusCode)
            {
                var jsonString = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(jsonString);
                if (doc.RootElement.TryGetProperty("ip", out var ipElement))
                {
                    var ip = ipElement.GetString() ?? "";
                    if (!string.IsNullOrEmpty(ip)) return ip;
                }
            }
        }
        catch { }
        // An empty string stands for "unknown", covering a failed request, a missing field and an
        // empty value alike.
        return "";
    }
}
