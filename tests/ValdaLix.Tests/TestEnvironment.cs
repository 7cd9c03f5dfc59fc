using System.Runtime.CompilerServices;
using ValdaLix.Services;

// The settings file and the environment are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdaLix.Tests;

internal static class TestEnvironment
{
    private static readonly string Root = Directory.CreateTempSubdirectory("valdalix-tests").FullName;
    public static readonly string TunnelDir = Path.Combine(Root, "tunnels");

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
        // Nothing listens here yet: no test reaches a real host.
        Environment.SetEnvironmentVariable("VALDALIX_SERVER", "http://127.0.0.1:9");
    }

    /// <summary>A SettingsService as on a first start, with no settings file.</summary>
    public static SettingsService FreshSettings()
    {
        File.Delete(Path.Combine(new SettingsService().GetAppDataPath(), "settings.json"));
        return new SettingsService();
    }

    public static bool TunnelInstalled() => File.Exists(Path.Combine(TunnelDir, "ValdaLix.conf"));
}
