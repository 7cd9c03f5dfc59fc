using ValdaLix.Services;

namespace ValdaLix.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void Curve25519MatchesRfc7748()
    {
        byte[] alicePrivate = Convert.FromHexString("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");

        // Public and private keys are raw 32-byte values here; the settings hold them as strings.
        string alicePublic = Convert.ToHexString(Curve25519.GetPublicKey(alicePrivate));

        Assert.Equal("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a", alicePublic, ignoreCase: true);
    }

    [Fact]
    public void FirstStartMakesAKeyPairAndALaterStartRepairsAMismatchedPublicKey()
    {
        var settings = TestEnvironment.FreshSettings();
        string privateKey = settings.Current.DevicePrivateKey;
        string publicKey = Curve25519.GetPublicKeyFromPrivateKey(privateKey);
        Assert.NotEmpty(publicKey);
        Assert.Equal(publicKey, settings.Current.DevicePublicKey);

        // The private key is what is kept. On load the public key is recomputed from it, so a
        // saved mismatched public key gets replaced.
        var (_, otherPublicKey) = Curve25519.GenerateKeyPair();
        settings.Current.DevicePublicKey = otherPublicKey;
        settings.Save();

        var restarted = new SettingsService();
        Assert.Equal(privateKey, restarted.Current.DevicePrivateKey);
        Assert.Equal(publicKey, restarted.Current.DevicePublicKey);
    }

    [Fact]
    public void UnreadableSettingsFileIsKeptAsideInsteadOfOverwritten()
    {
        string file = Path.Combine(TestEnvironment.FreshSettings().GetAppDataPath(), "settings.json");
        // A string where a bool belongs makes the file fail to load. This relies on the indented
        // "IsLoggedIn": false form; if nothing is replaced, no .bak is made and the read below
        // throws.
        string unreadable = File.ReadAllText(file).Replace("\"IsLoggedIn\": false", "\"IsLoggedIn\": \"no\"");
        File.WriteAllText(file, unreadable);

        // A file that fails to load still leads to a new key pair rather than an error.
        Assert.NotEmpty(new SettingsService().Current.DevicePrivateKey);

        // The unreadable content is kept unchanged beside the new file.
        Assert.Equal(unreadable, File.ReadAllText(file + ".bak"));
    }

    [Fact]
    public void ChosenLocationPersists()
    {
        TestEnvironment.FreshSettings().UpdateSelectedServer("United States", "US", "Miami", "🇺🇸");

        var current = new SettingsService().Current;

        Assert.Equal(("United States", "US", "Miami", "🇺🇸"),
            (current.SelectedServerName, current.SelectedServerCode, current.SelectedServerCity, current.SelectedServerFlag));
    }
}
