// Stand-in for the servers that ValdaLix talks to and that can't be had here: the VPN backend
// (sign-in, the profile with the subscription, connect and disconnect reports), the WireGuard
// peer registry, the public-IP lookup and the update files. Every account answers unpaid; only
// POST /stub/subscription, a test's own call, makes one active.
using System.Globalization;
using System.Security.Cryptography;

namespace ValdaLix.Backend;

public class BackendStandIn
{
    private sealed class Account(string password)
    {
        public string Password { get; } = password;
        public string Plan { get; set; } = "starter";
        public DateTimeOffset ExpiresAt { get; set; } = DateTimeOffset.UtcNow.AddDays(-1);
        public bool IsActive => ExpiresAt > DateTimeOffset.UtcNow;
        public string VpnStatus => IsActive ? "active" : "expired";
        public string ExpiresAtFormatted => ExpiresAt.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
    }

    private record LoginRequest(string Email, string Password);
    private record SubscriptionRequest(string Email, string Plan, int Days);

    private readonly Dictionary<string, Account> _accounts;
    private readonly string? _updatesDir;
    private readonly Dictionary<string, string> _tokens = new();
    // Each peer's public key with its client address number and the country it was registered for.
    private readonly Dictionary<string, (int Number, string Country)> _peers = new();

    public BackendStandIn(IReadOnlyDictionary<string, string> accounts, string? updatesDir)
    {
        _accounts = accounts.ToDictionary(a => a.Key, a => new Account(a.Value));
        _updatesDir = updatesDir;
    }

    /// <summary>The country that the peer with this public key was last registered for.</summary>
    public string? PeerCountry(string publicKey)
    {
        lock (_peers) return _peers.TryGetValue(publicKey, out var peer) ? peer.Country : null;
    }

    public WebApplication Build(string urls)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(urls);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.MapPost("/api/vpn/login", (LoginRequest login) =>
        {
            if (!_accounts.TryGetValue(login.Email ?? "", out var account) || account.Password != login.Password)
                return Results.Json(new { message = "Invalid email or password.", code = "AUTH_FAILED" }, statusCode: 401);

            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            lock (_tokens) _tokens[token] = login.Email!;
            return Results.Json(new
            {
                token,
                user = new
                {
                    name = login.Email!.Split('@')[0],
                    plan = account.Plan,
                    vpn_status = account.VpnStatus,
                    expires_at_formatted = account.ExpiresAtFormatted
                }
            });
        });

        app.MapGet("/api/vpn/me", (HttpRequest request) =>
        {
            if (FindAccount(request) is not { } account) return Results.Unauthorized();
            return Results.Json(new
            {
                user = new
                {
                    plan = account.Plan,
                    billing_cycle = "monthly",
                    vpn_status = account.VpnStatus,
                    expires_at = account.ExpiresAt.ToString("o"),
                    expires_at_formatted = account.ExpiresAtFormatted,
                    days_left = account.IsActive ? (int)Math.Ceiling((account.ExpiresAt - DateTimeOffset.UtcNow).TotalDays) : 0,
                    is_active = account.IsActive
                }
            });
        });

        app.MapPost("/api/vpn/connect", (HttpRequest request) => FindAccount(request) != null ? Results.Ok() : Results.Unauthorized());
        app.MapPost("/api/vpn/disconnect", (HttpRequest request) => FindAccount(request) != null ? Results.Ok() : Results.Unauthorized());

        app.MapPost("/stub/subscription", (SubscriptionRequest paid) =>
        {
            if (!_accounts.TryGetValue(paid.Email ?? "", out var account)) return Results.NotFound();
            account.Plan = paid.Plan;
            account.ExpiresAt = DateTimeOffset.UtcNow.AddDays(paid.Days);
            return Results.Ok();
        });

        app.MapPost("/app/peer.php", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            string publicKey = form["pubkey"].ToString();
            if (publicKey == "") return Results.Json(new { status = "error" });

            string country = form["country"].ToString();
            int number;
            lock (_peers)
            {
                // The same key keeps its address; a new key gets the next free one from .2 on.
                number = _peers.TryGetValue(publicKey, out var peer) ? peer.Number : _peers.Count + 2;
                _peers[publicKey] = (number, country);
            }
            return Results.Json(new
            {
                status = "success",
                client_ip = $"10.66.1.{number}",
                public_ip = context.Connection.LocalIpAddress?.ToString(),
                country,
                city = ""
            });
        });

        app.MapGet("/", (HttpContext context) => Results.Json(new { ip = context.Connection.RemoteIpAddress?.ToString() }));

        app.MapGet("/updates/{**path}", (string path) =>
        {
            string? file = _updatesDir == null ? null : Path.GetFullPath(Path.Combine(_updatesDir, path));
            return file != null && File.Exists(file) ? Results.File(file) : Results.NotFound();
        });

        return app;
    }

    private Account? FindAccount(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ")) return null;
        lock (_tokens)
            return _tokens.TryGetValue(header["Bearer ".Length..], out var email) ? _accounts[email] : null;
    }
}
