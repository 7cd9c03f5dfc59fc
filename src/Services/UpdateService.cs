using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ValdaLix.Services;

public class UpdateInfo
{
    public bool IsAvailable { get; set; }
    public string Version { get; set; } = "";
    public string FileSize { get; set; } = "";
    public string Changelog { get; set; } = "";
    public bool ForceUpdate { get; set; }
    public string DownloadUrl { get; set; } = "";
}

public class UpdateService
{
    public const string CurrentVersion = "2.6.0";

    private const string LatestUrl = "https://www.secure-tunnel.example/updates/windows/latest.json";
    private static readonly HttpClient Client = new();
    // latest.json names its fields in snake_case, like the backend.
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public event Action<UpdateInfo>? UpdateAvailable;

    /// <summary>
    /// Reads the latest release's description. A failed request throws, so that the caller can
    /// show it.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        string json = await Client.GetStringAsync(ApiService.ServiceUrl(LatestUrl));
        var info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonOptions);
        if (info == null) return null;

        info.IsAvailable = Version.TryParse(info.Version, out var latest) && latest > Version.Parse(CurrentVersion);
        if (info.IsAvailable) UpdateAvailable?.Invoke(info);
        return info;
    }

    /// <summary>
    /// Downloads the installer into the temp folder, reporting percent done, then starts it and
    /// ends this process so that it can replace the files. Returns false on any failure.
    /// </summary>
    public async Task<bool> DownloadAndApplyUpdateAsync(string url, Action<int> progress)
    {
        try
        {
            string installerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
            using (var response = await Client.GetAsync(ApiService.ServiceUrl(url), HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(installerPath);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                progress(0);
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    if (total > 0) progress((int)(received * 100 / total));
                }
            }

            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
            Environment.Exit(0);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
