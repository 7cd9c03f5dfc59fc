/*
 * Tests UpdateService against a latest.json written into TestEnvironment.UpdatesDir: a newer
 * version is reported and raises UpdateAvailable, the current version is not, a missing manifest
 * throws, and a failed download returns false without reporting progress.
 */
using ValdaLix.Services;

namespace ValdaLix.Tests;

public class UpdateServiceTests
{
    private static readonly string LatestJson = Path.Combine(TestEnvironment.UpdatesDir, "windows", "latest.json");

    private static void Publish(string version)
    {
        // The $$ raw string keeps single braces as JSON, while {{version}} is interpolated.
        File.WriteAllText(LatestJson, $$"""
            {"version": "{{version}}", "download_url": "https://www.secure-tunnel.example/updates/windows/ValdaLix-{{version}}.exe",
             "file_size": "48 MB", "changelog": "Fixes", "force_update": true}
            """);
    }

    [Fact]
    public async Task OnlyANewerVersionIsAvailableAndRaisesTheEvent()
    {
        var updates = new UpdateService();
        var raised = new List<UpdateInfo>();
        updates.UpdateAvailable += raised.Add;

        Publish("2.10.0");
        var newer = await updates.CheckForUpdateAsync();
        Assert.True(newer!.IsAvailable);
        Assert.Equal(("2.10.0", "48 MB", "Fixes", true), (newer.Version, newer.FileSize, newer.Changelog, newer.ForceUpdate));
        Assert.EndsWith("/updates/windows/ValdaLix-2.10.0.exe", newer.DownloadUrl);
        Assert.Equal(new[] { newer }, raised);

        // Publishing the version already running must report no update and leave the event count
        // at one.
        Publish(UpdateService.CurrentVersion);
        Assert.False((await updates.CheckForUpdateAsync())!.IsAvailable);
        Assert.Single(raised);
    }

    [Fact]
    public async Task FailedRequestThrowsAndAMissingDownloadReturnsFalse()
    {
        // Without the manifest the check throws HttpRequestException instead of returning null.
        File.Delete(LatestJson);
        await Assert.ThrowsAsync<HttpRequestException>(() => new UpdateService().CheckForUpdateAsync());

        var percents = new List<int>();
        Assert.False(await new UpdateService().DownloadAndApplyUpdateAsync(
            "https://www.secure-tunnel.example/updates/windows/ValdaLix-9.9.9.exe", percents.Add));
        Assert.Empty(percents);
    }
}
