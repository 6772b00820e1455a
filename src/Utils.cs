using Microsoft.Win32;

namespace Torritix.DataVault.DataCollector.Console;

/// <summary>Times kept under the DataVault registry key.</summary>
internal static class Utils
{
    private const string TorritixDataVaultKeyName = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Torritix Inc.\\TorritixDataVault\\";

    public static void SetRegistryValue(string keyName, string valueName, RegistryValueKind valueKind, object value) =>
        Registry.SetValue(keyName, valueName, value, valueKind);

    /// <summary>A FILETIME kept under the DataVault key; 0 when missing.</summary>
    public static long GetFileTimestampDataFromDDVRegistry(string valueName) => ReadDDVRegistryQWord(valueName);

    /// <summary>A Unix time in seconds kept under the DataVault key; 0 when missing.</summary>
    public static long GetTimestampDataFromDDVRegistry(string valueName) => ReadDDVRegistryQWord(valueName);

    private static long ReadDDVRegistryQWord(string valueName) =>
        Convert.ToInt64(Registry.GetValue(TorritixDataVaultKeyName, valueName, 0L) ?? 0L);

    /// <summary>The given FILETIME, or one day ago when it lies before that or after now.</summary>
    public static DateTimeOffset AdjustLastDatetimeToValidRange(long fileTime)
    {
        var now = DateTimeOffset.Now;
        var oldest = now.AddDays(-1);
        var lastTime = DateTimeOffset.FromFileTime(fileTime);
        return lastTime < oldest || lastTime > now ? oldest : lastTime;
    }
}
