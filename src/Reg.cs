/*
 * Writes and deletes values and subtrees under HKEY_CURRENT_USER through direct advapi32 calls.
 * Each value operation opens the key itself, acts on that handle and closes it in a finally block,
 * so no handle outlives a call. Only SetString reports failure; the delete methods ignore their
 * return codes.
 */
using System.Runtime.InteropServices;

namespace StreamRelayInstaller;

/// <summary>当前用户注册表工具（仅 Windows）。所有操作均在 HKEY_CURRENT_USER 下。</summary>
internal static class Reg
{
    // ----- P/Invoke（advapi32） -----
    [DllImport("advapi32.dll", EntryPoint = "RegCreateKeyExW", CharSet = CharSet.Unicode)]
    private static extern int RegCreateKeyEx(IntPtr hKey, string lpSubKey, int Reserved, string? lpClass, uint dwOptions, uint samDesired, IntPtr lpSecurityAttributes, out IntPtr phkResult, out uint lpdwDisposition);

    [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", CharSet = CharSet.Unicode)]
    private static extern int RegSetValueEx(IntPtr hKey, string lpValueName, int Reserved, uint dwType, string lpData, int cbData);

    [DllImport("advapi32.dll", EntryPoint = "RegDeleteTreeW", CharSet = CharSet.Unicode)]
    private static extern int RegDeleteTree(IntPtr hKey, string? lpSubKey);

    [DllImport("advapi32.dll")]
    private static extern int RegCloseKey(IntPtr hKey);

    // HKEY_CURRENT_USER = (HKEY)(ULONG_PTR)((long)0x80000001) = -2147483647（int）
    private static readonly IntPtr HKCU = new IntPtr(unchecked((int)0x80000001));
    private const uint KEY_WRITE = 0x00020006u;          // CREATE_KEY | SET_VALUE
    private const int REG_SZ = 1;                       // 字符串
    private const int REG_EXPAND_SZ = 2;                // 展开型字符串

    /// <summary>设置当前用户下的字符串值。</summary>
    public static void SetString(string keyRelative, string name, string value, bool expandSz = false)
    {
        // RegCreateKeyEx opens the key or creates the whole missing path, so callers never need a
        // separate create step; a nonzero code means no handle was obtained, so it throws before
        // entering the try.
        int rc = RegCreateKeyEx(HKCU, keyRelative, 0, null, 0, KEY_WRITE, IntPtr.Zero, out var hKey, out _);
        if (rc != 0) throw new IOException($"打开注册表失败：{keyRelative}");
        try
        {
            // cbData counts bytes of UTF-16 text plus the terminating null: "abc" gives (3 + 1) *
            // 2 = 8.
            rc = RegSetValueEx(hKey, name, 0, (uint)(expandSz ? REG_EXPAND_SZ : REG_SZ), value, (value.Length + 1) * 2);
            if (rc != 0) throw new IOException($"写注册表失败：{name} (rc={rc})");
        }
        finally { RegCloseKey(hKey); }
    }

    /// <summary>删除值。</summary>
    public static void DeleteValue(string keyRelative, string name)
    {
        // Uses the same create call as SetString, so a missing key path gets created; if opening
        // fails there is nothing to delete and it returns quietly.
        int rc = RegCreateKeyEx(HKCU, keyRelative, 0, null, 0, KEY_WRITE, IntPtr.Zero, out var hKey, out _);
        if (rc != 0) return;
        try
        {
            [DllImport("advapi32.dll", EntryPoint = "RegDeleteValueW", CharSet = CharSet.Unicode)]
            static extern int RegDeleteValue(IntPtr hk, string lpValueName);
            // The return code is discarded, so a missing value is not treated as an error.
            RegDeleteValue(hKey, name);
        }
        finally { RegCloseKey(hKey); }
    }

    /// <summary>删除整棵子树（不关心是否存在）。</summary>
    public static void DeleteTree(string keyRelative)
    {
        // Removes the key with all its subkeys and values; the result code is ignored.
        RegDeleteTree(HKCU, keyRelative);
    }
}
