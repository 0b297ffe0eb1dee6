/*
 * Tracks how many seconds of a time-limited trial have been used and stores that count twice, once
 * in a per-user registry key and once in a backup file. Each copy is signed with HMAC-SHA256 over
 * a device fingerprint plus the seconds, and encrypted with Windows DPAPI for the current user.
 * TrialStateStore.Load takes the larger of the two stored counts, so resetting one copy alone does
 * not lower the total, and a signature that fails to verify reads back as a fully used trial.
 * TrialLicenseService resolves the fingerprint and loads state in its constructor. It then counts
 * seconds on a WPF DispatcherTimer between StartTracking and StopTracking, saving every fifth
 * second, on stop and on expiry. Lead registration details are kept separately under the same
 * registry key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Kriptografi untuk penyimpanan ganda status trial (anti hapus registry / bypass).
/// </summary>
public static class TrialStateCrypto
{
    /// <summary>
    /// Key material for the HMAC, shared by ComputeSignature and VerifySignature; changing it makes
    /// every previously saved registry and file signature fail verification, which the loaders turn
    /// into an expired trial.
    /// </summary>
    private const string SecretHmacSalt = "<HMAC_SALT_PLACEHOLDER>";

    /// <summary>
    /// Menghasilkan Fingerprint unik perangkat (hash SHA-256 dari material mentah).
    /// </summary>
    public static string ComputeFingerprint(string rawMaterial)
    {
        using var sha256 = SHA256.Create();
        byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawMaterial));
        // Convert.ToHexString emits uppercase hex, so a SHA-256 fingerprint is always 64
        // characters.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Menghitung validasi integritas HMAC-SHA256 agar data detik tidak bisa dipalsukan secara manual.
    /// </summary>
    public static string ComputeSignature(string deviceHash, int seconds)
    {
        // Binding the count to the device hash means a value copied from another machine or edited
        // by hand yields a different MAC, e.g. payload "<hash>:120" signs only 120 for that hash.
        string payload = $"{deviceHash}:{seconds}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SecretHmacSalt));
        byte[] signature = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(signature);
    }

    /// <summary>
    /// Melakukan verifikasi signature dengan membandingkan hasil hitung ulang (tanpa membedakan huruf besar/kecil).
    /// </summary>
    public static bool VerifySignature(string deviceHash, int seconds, string expectedSignature)
    {
        string computed = ComputeSignature(deviceHash, seconds);
        // Case-insensitive because ToHexString produces uppercase while a stored signature may
        // have been written in either case.
        return string.Equals(computed, expectedSignature, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mengenkripsi teks menggunakan Data Protection API (DPAPI) Windows bawaan.
    /// </summary>
    public static string Encrypt(string plainText)
    {
        byte[] data = Encoding.UTF8.GetBytes(plainText);
        // CurrentUser scope means only the same Windows user on the same machine can unprotect the
        // data; any other ciphertext makes Unprotect throw, and every caller here catches that.
        byte[] encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encrypted);
    }

    /// <summary>
    /// Mendekripsi teks Base64 bawaan Windows DPAPI.
    /// </summary>
    public static string Decrypt(string cipherBase64)
    {
        // Malformed Base64 throws FormatException here; callers treat it the same as a failed
        // decryption.
        byte[] data = Convert.FromBase64String(cipherBase64);
        byte[] decrypted = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(decrypted);
    }
}

/// <summary>
/// Status trial yang tersimpan: detik terpakai dan data registrasi lead.
/// </summary>
public readonly struct TrialPersistedState(int usedSeconds, bool isRegistered, string registeredName, string registeredContact)
{
    public int UsedSeconds { get; } = usedSeconds;
    public bool IsRegistered { get; } = isRegistered;
    public string RegisteredName { get; } = registeredName;
    public string RegisteredContact { get; } = registeredContact;

    /// <summary>
    /// Returned whenever nothing usable is stored: zero seconds, not registered, empty name and
    /// contact.
    /// </summary>
    public static readonly TrialPersistedState Empty = new TrialPersistedState(0, false, string.Empty, string.Empty);
}

/// <summary>
/// deviceHash is both the signing input and the owner check for the file copy; maxTrialSeconds is
/// the value returned when stored data fails verification.
/// </summary>
public sealed class TrialStateStore(string deviceHash, int maxTrialSeconds, string backupFilePath)
{
    private const string RegistrySubKey = @"Software\SpeechTranslatorEnterprise\Licensing";

    public TrialPersistedState Load()
    {
        // Only the lead fields come from this result; its UsedSeconds is always 0 and is replaced
        // below.
        TrialPersistedState leadState = LoadLeadFromRegistry();
        int regSeconds = LoadSecondsFromRegistry();
        int fileSeconds = LoadSecondsFromFile();
        // Taking the maximum keeps the highest usage seen, e.g. registry 40 and file 120 gives
        // 120; a missing copy contributes 0.
        return new TrialPersistedState(Math.Max(regSeconds, fileSeconds), leadState.IsRegistered, leadState.RegisteredName, leadState.RegisteredContact);
    }

    public void Save(int usedSeconds)
    {
        // Each write catches its own errors, so a failed registry write still leaves the file copy
        // written, and vice versa.
        SaveToRegistry(usedSeconds);
        SaveToFile(usedSeconds);
    }

    public void SaveLead(string name, string contact)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistrySubKey);
            if (key is not null)
            {
                key.SetValue("LeadName", TrialStateCrypto.Encrypt(name));
                key.SetValue("LeadContact", TrialStateCrypto.Encrypt(contact));
                // The presence of this value, whatever it holds, is what LoadLeadFromRegistry
                // checks before reading the ciphertexts.
                key.SetValue("IsRegistered", 1);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[TrialLicense] Gagal menyimpan lead ke registry: " + ex.Message, ex);
        }
    }

    private TrialPersistedState LoadLeadFromRegistry()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistrySubKey);
            if (key is null || key.GetValue("IsRegistered") is null)
                return TrialPersistedState.Empty;

            string? nameCipher = key.GetValue("LeadName") as string;
            string? contactCipher = key.GetValue("LeadContact") as string;
            if (string.IsNullOrEmpty(nameCipher) || string.IsNullOrEmpty(contactCipher))
                return TrialPersistedState.Empty;

            try
            {
                string name = TrialStateCrypto.Decrypt(nameCipher);
                string contact = TrialStateCrypto.Decrypt(contactCipher);
                // Seconds are 0 here because Load takes the count from the separate seconds
                // stores.
                return new TrialPersistedState(0, true, name, contact);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[TrialLicense] Gagal mendekripsi data lead: " + ex.Message, ex);
                return TrialPersistedState.Empty;
            }
        }
        catch
        {
            // Any failure opening or reading the key is treated as no registration.
            return TrialPersistedState.Empty;
        }
    }

    private int LoadSecondsFromRegistry()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistrySubKey);
            // No key at all reads as a fresh trial with 0 seconds used.
            if (key is null) return 0;

            string? dataCipher = key.GetValue("DataSec") as string;
            string? signature = key.GetValue("Signature") as string;

            if (string.IsNullOrEmpty(dataCipher) || string.IsNullOrEmpty(signature))
                return 0;

            string plain = TrialStateCrypto.Decrypt(dataCipher);
            // Decryption must succeed and yield an integer before the signature is checked against
            // it.
            if (!int.TryParse(plain, out int seconds))
                return 0;

            // Verification uses this instance's deviceHash, so a registry value signed for another
            // fingerprint also fails here.
            if (!TrialStateCrypto.VerifySignature(deviceHash, seconds, signature))
                return maxTrialSeconds; // Deteksi upaya hack angka: Otomatis kunci masa trial habis

            return seconds;
        }
        catch
        {
            // Any open, decode or decrypt exception counts as no stored value rather than as
            // tampering.
            return 0;
        }
    }

    private void SaveToRegistry(int seconds)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistrySubKey);
            if (key is null) return;

            key.SetValue("DeviceHash", deviceHash);
            // The signature is computed over the plaintext count while the count itself is stored
            // encrypted, so loading must decrypt first and then verify.
            key.SetValue("DataSec", TrialStateCrypto.Encrypt(seconds.ToString()));
            key.SetValue("Signature", TrialStateCrypto.ComputeSignature(deviceHash, seconds));
            // Round-trip ISO 8601 format in UTC.
            key.SetValue("LastUpdated", DateTime.UtcNow.ToString("o"));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[TrialLicense] Gagal menyimpan status trial ke registry: " + ex.Message, ex);
        }
    }

    private int LoadSecondsFromFile()
    {
        try
        {
            // A missing file yields 0, so Load falls back to the registry count.
            if (!File.Exists(backupFilePath)) return 0;
            byte[] encryptedBytes = File.ReadAllBytes(backupFilePath);
            // The file holds raw DPAPI bytes; they are re-encoded to Base64 only because Decrypt
            // expects that form.
            string cipher = Convert.ToBase64String(encryptedBytes);
            string plain = TrialStateCrypto.Decrypt(cipher);
            // Format: "DeviceHash|Seconds|Signature"
            string[] parts = plain.Split('|');
            // All four conditions must hold, e.g. "H|120|S" with S equal to ComputeSignature(H,
            // 120) returns 120.
            if (parts.Length >= 3 && parts[0] == deviceHash &&
                int.TryParse(parts[1], out int sec) &&
                TrialStateCrypto.VerifySignature(deviceHash, sec, parts[2]))
            {
                return sec;
            }
            // Decryptable content with a different device hash, non-numeric seconds or a bad
            // signature all read as a used-up trial.
            return maxTrialSeconds;
        }
        catch
        {
            // Read or decrypt exceptions yield 0, like an absent file.
            return 0;
        }
    }

    private void SaveToFile(int seconds)
    {
        try
        {
            string signature = TrialStateCrypto.ComputeSignature(deviceHash, seconds);
            // Same layout that LoadSecondsFromFile splits on '|'.
            string plain = $"{deviceHash}|{seconds}|{signature}";
            string cipher = TrialStateCrypto.Encrypt(plain);
            // Writes the DPAPI bytes rather than Base64 text and replaces the whole file each
            // time.
            File.WriteAllBytes(backupFilePath, Convert.FromBase64String(cipher));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[TrialLicense] Gagal menyimpan backup trial ke file: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Hashes the machine GUID, computer name and processor count, so changing any of them produces
    /// a new fingerprint under which earlier signatures no longer verify; on any exception the
    /// plain machine name is returned instead of a hash.
    /// </summary>
    public static string ResolveDeviceFingerprint()
    {
        try
        {
            string machineGuid = string.Empty;
            // The 64-bit view makes a 32-bit process read the same Cryptography key that a 64-bit
            // process would.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey? cryptoKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (cryptoKey is not null)
                {
                    machineGuid = cryptoKey.GetValue("MachineGuid")?.ToString() ?? string.Empty;
                }
            }

            string raw = $"{machineGuid}_{Environment.MachineName}_{Environment.ProcessorCount}";
            return TrialStateCrypto.ComputeFingerprint(raw);
        }
        catch
        {
            return Environment.MachineName;
        }
    }
}

/// <summary>
/// Layanan pembatasan waktu demo trial 5 menit yang persisten dan anti-bypass.
/// </summary>
public class TrialLicenseService
{
    private readonly TrialStateStore _store;
    private readonly System.Windows.Threading.DispatcherTimer _usageTimer;
    private readonly string _deviceHash;

    public int MaxTrialSeconds { get; }
    public int UsedSeconds { get; private set; }

    public string RegisteredName { get; private set; } = string.Empty;
    public string RegisteredContact { get; private set; } = string.Empty;
    public bool IsRegistered { get; private set; }

    /// <summary>
    /// DevMode: jika diaktifkan, membypass timer 5 menit trial sehingga bisa dipakai tanpa batas waktu.
    /// </summary>
    public bool IsDevMode { get; set; }

    /// <summary>
    /// Dev mode overrides the count entirely; otherwise reaching exactly MaxTrialSeconds already
    /// counts as expired.
    /// </summary>
    public bool IsExpired => !IsDevMode && UsedSeconds >= MaxTrialSeconds;
    /// <summary>
    /// In dev mode a fixed large value is reported instead of a real remainder.
    /// </summary>
    public int RemainingSeconds => IsDevMode ? 999999 : Math.Max(0, MaxTrialSeconds - UsedSeconds);
    public string DeviceId => _deviceHash;

    public event Action<int>? OnTimeTick;
    public event Action? OnTrialExpired;

    /// <summary>
    /// The default of 300 seconds is five minutes. State is loaded before the timer exists, and the
    /// timer only begins counting when StartTracking is called. Being a DispatcherTimer, it ticks
    /// on the dispatcher of the thread that constructs this service.
    /// </summary>
    public TrialLicenseService(int maxTrialSeconds = 300, bool isDevMode = false)
    {
        MaxTrialSeconds = maxTrialSeconds;
        IsDevMode = isDevMode;
        _deviceHash = TrialStateStore.ResolveDeviceFingerprint();

        string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpeechTranslatorEnterprise");

        // Must exist before SaveToFile writes the backup; CreateDirectory does nothing if the
        // folder is already there.
        Directory.CreateDirectory(appDataDir);

        string backupPath = Path.Combine(appDataDir, ".sys_cache_dat.bin");
        _store = new TrialStateStore(_deviceHash, MaxTrialSeconds, backupPath);

        LoadState();

        _usageTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _usageTimer.Tick += UsageTimer_Tick;
    }

    public void RegisterLead(string name, string contact)
    {
        // Both arguments must be non-null because Trim is called on them; the trimmed values are
        // what get persisted.
        RegisteredName = name.Trim();
        RegisteredContact = contact.Trim();
        IsRegistered = true;
        _store.SaveLead(RegisteredName, RegisteredContact);
    }

    public void StartTracking()
    {
        // An already expired trial raises OnTrialExpired immediately and never starts the timer.
        if (IsExpired)
        {
            OnTrialExpired?.Invoke();
            return;
        }

        // Prevents a second Start; calling StartTracking repeatedly does not speed up the count.
        if (!_usageTimer.IsEnabled)
        {
            _usageTimer.Start();
        }
    }

    public void StopTracking()
    {
        if (_usageTimer.IsEnabled)
        {
            _usageTimer.Stop();
        }
        // Saves even when the timer was not running, so every stop persists the current count.
        SaveState();
    }

    private void UsageTimer_Tick(object? sender, EventArgs e)
    {
        // Catches expiry that was not reached by this timer's own increment, e.g. IsDevMode
        // switched off after UsedSeconds had already passed the limit.
        if (IsExpired)
        {
            _usageTimer.Stop();
            SaveState();
            OnTrialExpired?.Invoke();
            return;
        }

        UsedSeconds++;
        OnTimeTick?.Invoke(RemainingSeconds);

        // Persisting every fifth second limits the seconds lost to a crash to at most four, e.g.
        // saves happen at 295 and at 300.
        if (UsedSeconds % 5 == 0 || IsExpired)
        {
            SaveState();
        }

        // With a maximum of 300, the tick that moves 299 to 300 saves, stops the timer and raises
        // OnTrialExpired once.
        if (IsExpired)
        {
            _usageTimer.Stop();
            OnTrialExpired?.Invoke();
        }
    }

    private void LoadState()
    {
        TrialPersistedState state = _store.Load();
        UsedSeconds = state.UsedSeconds;
        IsRegistered = state.IsRegistered;
        RegisteredName = state.RegisteredName;
        RegisteredContact = state.RegisteredContact;

        if (UsedSeconds >= MaxTrialSeconds)
        {
            // Clamping means RemainingSeconds reads exactly 0, even when a tampered copy was
            // loaded.
            UsedSeconds = MaxTrialSeconds;
        }
    }

    private void SaveState()
    {
        _store.Save(UsedSeconds);
    }
}
