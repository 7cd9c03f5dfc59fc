using System;
using System.IO;
using System.Text.Json;
using ValdaLix.Models;

namespace ValdaLix.Services;

public class SettingsService
{
    private static readonly string AppDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdaLix");
    private static readonly string SettingsFile = Path.Combine(AppDataFolder, "settings.json");

    public UserSettings Current { get; private set; }
    private bool _keepSettingsFile;

    public SettingsService()
    {
        // The folder must exist before Load and before the key pair is saved.
        Directory.CreateDirectory(AppDataFolder);
        Current = Load();
        // Runs after Load so existing keys are checked instead of overwritten, and new keys are
        // written to disk at once.
        EnsureKeyPair();
    }

    public string GetAppDataPath()
    {
        return AppDataFolder;
    }

    private UserSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                string json = File.ReadAllText(SettingsFile);
                var settings = JsonSerializer.Deserialize<UserSettings>(json);
                if (settings != null)
                    return settings;
            }
        }
        catch (Exception)
        {
            // An existing file that can't be read is moved aside rather than overwritten; while it
            // can't be moved either, nothing is saved over it.
            try { File.Move(SettingsFile, SettingsFile + ".bak", true); }
            catch (Exception) { _keepSettingsFile = true; }
        }
        
        // A missing, unreadable or null-valued file gives default settings, which then triggers
        // key generation.
        return new UserSettings();
    }

    public void Save()
    {
        if (_keepSettingsFile) return;
        try
        {
            Directory.CreateDirectory(AppDataFolder);
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(Current, options);
            File.WriteAllText(SettingsFile, json);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Ensures the client's persistent Curve25519 key pair exists and that the stored
    /// public key matches the one derived from the private key.
    /// </summary>
    private void EnsureKeyPair()
    {
        if (string.IsNullOrEmpty(Current.DevicePrivateKey) || string.IsNullOrEmpty(Current.DevicePublicKey))
        {
            var (priv, pub) = Curve25519.GenerateKeyPair();
            Current.DevicePrivateKey = priv;
            Current.DevicePublicKey = pub;
            Save();
        }
        else
        {
            string derivedPub = Curve25519.GetPublicKeyFromPrivateKey(Current.DevicePrivateKey);
            // An empty derived key leaves the stored public key untouched; only a real mismatch
            // replaces it and is saved.
            if (!string.IsNullOrEmpty(derivedPub) && Current.DevicePublicKey != derivedPub)
            {
                // Fix the mismatch by storing the derived public key
                Current.DevicePublicKey = derivedPub;
                Save();
            }
        }
    }

    public void UpdateSelectedServer(string name, string code, string city, string flag)
    {
        Current.SelectedServerName = name;
        Current.SelectedServerCode = code;
        Current.SelectedServerCity = city;
        Current.SelectedServerFlag = flag;
        // Every selection is written to disk immediately.
        Save();
    }
}
