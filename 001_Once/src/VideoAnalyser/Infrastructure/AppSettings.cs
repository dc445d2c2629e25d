using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Once.CoachBoard.Drawings.Paths;
using Once.VideoAnalyser.Infrastructure.Resources;

namespace Once.VideoAnalyser.Infrastructure;

/// <summary>
/// The user's settings: text values by key, kept in settings.json in the data directory and
/// written at every change. Values stored with SetEncrypted are AES-encrypted with a key bound to
/// this machine.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// Names of settings read through a constant.
    /// </summary>
    public static class Key
    {
        public const string CurrentLanguageCode = "CurrentLanguageCode";
    }

    private const string DistanceUnitKey = "DistanceUnit";
    private const string WingmanChatShownKey = "WingmanChat.Shown";
    private const string KeepDisplayAwakeDuringLiveKey = "KeepDisplayAwakeDuringLive";
    private const string CustomYtDlpPathKey = "CustomYtDlpPath";
    private const string YtDlpResolverModeKey = "YtDlpResolverMode";
    private const string CurvedMovementEnabledKey = "CurvedMovementEnabled";
    private const string MovementPathDisplayKey = "MovementPathDisplay";

    private static readonly object gate = new();
    private static Dictionary<string, string> values;

    /// <summary>
    /// Raised with the key after a value was set or removed.
    /// </summary>
    public static event Action<string> Changed;

    private static string FilePath => Path.Combine(ResourceManager.GetDataDirectory(), "settings.json");

    /// <summary>
    /// (Re)reads the settings file; a missing or unreadable file gives empty settings.
    /// </summary>
    public static void Load()
    {
        Dictionary<string, string> loaded = ReadFile();
        lock (gate)
        {
            values = loaded;
        }
    }

    /// <summary>
    /// The value of <paramref name="key"/>, or null when it is not set.
    /// </summary>
    public static string Get(string key)
    {
        lock (gate)
        {
            EnsureLoaded();
            return values.TryGetValue(key, out var value) ? value : null;
        }
    }

    public static void Set(string key, string value)
    {
        lock (gate)
        {
            EnsureLoaded();
            if (value == null)
            {
                values.Remove(key);
            }
            else
            {
                values[key] = value;
            }
            Save();
        }
        Changed?.Invoke(key);
    }

    public static void Remove(string key)
    {
        bool removed;
        lock (gate)
        {
            EnsureLoaded();
            removed = values.Remove(key);
            if (removed)
            {
                Save();
            }
        }
        if (removed)
        {
            Changed?.Invoke(key);
        }
    }

    /// <summary>
    /// The decrypted value of <paramref name="key"/>; null when unset or when it cannot be
    /// decrypted on this machine.
    /// </summary>
    public static string GetEncrypted(string key)
    {
        string stored = Get(key);
        if (string.IsNullOrEmpty(stored))
        {
            return null;
        }
        try
        {
            byte[] data = Convert.FromBase64String(stored);
            byte[] iv = data[..16];
            return UserBase.Crypto.Decrypt(data[16..], MachineKey(), iv);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    public static void SetEncrypted(string key, string value)
    {
        if (value == null)
        {
            Remove(key);
            return;
        }
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        byte[] cipher = UserBase.Crypto.Encrypt(value, MachineKey(), iv);
        Set(key, Convert.ToBase64String(iv.Concat(cipher).ToArray()));
    }

    public static bool GetWingmanChatShown() => GetBool(WingmanChatShownKey, true);

    public static void SetWingmanChatShown(bool shown) => Set(WingmanChatShownKey, shown.ToString());

    public static bool GetKeepDisplayAwakeDuringLive() => GetBool(KeepDisplayAwakeDuringLiveKey, true);

    public static void SetKeepDisplayAwakeDuringLive(bool keepAwake) => Set(KeepDisplayAwakeDuringLiveKey, keepAwake.ToString());

    /// <summary>
    /// The yt-dlp executable the user named, or null when none is set.
    /// </summary>
    public static string GetCustomYtDlpPath()
    {
        string path = Get(CustomYtDlpPathKey);
        return string.IsNullOrEmpty(path) ? null : path;
    }

    public static void SetCustomYtDlpPath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            Remove(CustomYtDlpPathKey);
        }
        else
        {
            Set(CustomYtDlpPathKey, path);
        }
    }

    public static YtDlpResolverMode GetYtDlpResolverMode()
    {
        return Enum.TryParse(Get(YtDlpResolverModeKey), out YtDlpResolverMode mode) ? mode : YtDlpResolverMode.Managed;
    }

    public static void SetYtDlpResolverMode(YtDlpResolverMode mode) => Set(YtDlpResolverModeKey, mode.ToString());

    public static bool GetCurvedMovementEnabled() => GetBool(CurvedMovementEnabledKey, true);

    public static MovementPathDisplay GetMovementPathDisplay()
    {
        return Enum.TryParse(Get(MovementPathDisplayKey), out MovementPathDisplay display) ? display : MovementPathFeature.DefaultDisplay;
    }

    /// <summary>
    /// Keeps the movement path display chosen on the coach board as the default of the next start.
    /// </summary>
    public static void SaveMovementSettings(MovementPathDisplay display)
    {
        Set(MovementPathDisplayKey, display.ToString());
    }

    /// <summary>
    /// Metres to the distance unit chosen in Settings ("DistanceUnit": 0 m, 1 ft, 2 yd).
    /// </summary>
    public static float ConvertToUnit(float metres) => (float)(metres * UnitFactor());

    /// <summary>
    /// A distance in the unit chosen in Settings back to metres.
    /// </summary>
    public static float ConvertFromUnit(float value) => (float)(value / UnitFactor());

    /// <summary>
    /// A distance given in metres, written in the chosen unit with <paramref name="decimals"/>
    /// decimals, followed by the unit's symbol when <paramref name="withUnit"/> is set.
    /// </summary>
    public static string PrintValueInUnit(float metres, bool withUnit, int decimals)
    {
        string text = Math.Round(ConvertToUnit(metres), decimals).ToString("F" + decimals, CultureInfo.CurrentCulture);
        return withUnit ? text + " " + UnitSymbol() : text;
    }

    private static double UnitFactor() => Get(DistanceUnitKey) switch
    {
        "1" => 3.280839895d,
        "2" => 1.0936132983d,
        _ => 1d,
    };

    private static string UnitSymbol() => Get(DistanceUnitKey) switch
    {
        "1" => "ft",
        "2" => "yd",
        _ => "m",
    };

    private static bool GetBool(string key, bool defaultValue)
    {
        return bool.TryParse(Get(key), out bool value) ? value : defaultValue;
    }

    private static byte[] MachineKey()
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes("AppSettings|" + UserBase.MachineId.Get("Once.Salt")));
    }

    private static void EnsureLoaded()
    {
        values ??= ReadFile();
    }

    private static Dictionary<string, string> ReadFile()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"AppSettings: cannot read {FilePath}: {ex.Message}");
        }
        return new();
    }

    private static void Save()
    {
        string path = FilePath;
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, true);
    }
}
