using System;
using System.IO;

namespace HydroStudio;

/// <summary>本機已存啟用碼：讀使用者本機資料夾下的 license.key（首行）；無檔或讀取失敗回 null。</summary>
internal static class LocalLicenseKeyStore
{
    internal static string KeyPath => UserDataPaths.Local("license.key");

    internal static string? TryReadStoredLicenseKey()
    {
        try
        {
            if (!File.Exists(KeyPath)) return null;
            using var r = new StreamReader(KeyPath);
            var line = r.ReadLine()?.Trim();
            return string.IsNullOrEmpty(line) ? null : line;
        }
        catch (Exception) { return null; }
    }
}
