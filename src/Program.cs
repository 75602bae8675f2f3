/*
 * Installs, updates and uninstalls a per-user copy of the relay program from a console window. An
 * install fetches a JSON manifest, compares its version with the one on disk, and either only
 * refreshes shortcuts, the uninstall registry entry and autostart, or downloads the new program.
 * It then closes any running copy, copies the program plus the embedded resources into the install
 * folder, and copies itself there as the uninstaller. Uninstall reverses those steps and removes
 * the folder. Exit codes are 0 for success or nothing to do, 1 for a failure, and 3 when a running
 * copy was not closed.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StreamRelayInstaller;

/// 接流服务器 安装程序。
/// 先联网取云端 update.json，有新版就下载并安装（桌面 + 开始菜单快捷方式、写「已安装的应用」+ 开机自启）。
/// 已是最新版则只补回快捷方式与开机自启。
internal static class Program
{
    // RELAY_UPDATES_URL, when set, points the installer at another update server.
    private static readonly string UpdateBase = (Environment.GetEnvironmentVariable("RELAY_UPDATES_URL") ?? "https://relay-updates.example").TrimEnd('/') + "/";
    /// <summary>
    /// Tried in order by FetchManifestAsync; the first URL that yields a usable manifest wins.
    /// </summary>
    private static readonly string[] ManifestUrls =
    { UpdateBase + "relay/update.json" };
    /// <summary>
    /// One shared client serves both the manifest request and the download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Per-user folder under local application data; like the other paths here it is recomputed on
    /// each access.
    /// </summary>
    private static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "接流服务器");
    private static string AppExe => Path.Combine(InstallDir, "StreamRelay.exe");
    private static string VersionFile => Path.Combine(InstallDir, "version.txt");
    private static string UninstallExe => Path.Combine(InstallDir, "卸载接流服务器.exe");
    private static string StartMenuDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "galroria");
    private static string DesktopDir => Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

    /// <summary>
    /// Flags are matched case-insensitively anywhere in args, and --uninstall takes precedence over
    /// an install.
    /// </summary>
    private static int Main(string[] args)
    {
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        bool silent = args.Any(x => x.Equals("--silent", StringComparison.OrdinalIgnoreCase));
        bool uninstall = args.Any(x => x.Equals("--uninstall", StringComparison.OrdinalIgnoreCase));
        bool force = args.Any(x => x.Equals("--force", StringComparison.OrdinalIgnoreCase));
        Console.Title = "接流服务器 安装程序";
        Line("════ galroria · 接流服务器 安装程序 ════");
        if (uninstall) return DoUninstall(silent);
        // The async install is blocked on so Main can stay synchronous and return the exit code.
        return DoInstall(silent, force).GetAwaiter().GetResult();
    }

    private static async Task<int> DoInstall(bool silent, bool force)
    {
        Directory.CreateDirectory(InstallDir);
        // Read before anything is written, so an empty string reliably means no earlier install
        // was found.
        string installed = InstalledVersion();
        Line("安装位置：" + InstallDir);
        Line("已安装版本：" + (installed.Length > 0 ? "v" + installed : "（未安装）"));

        ManifestInfo? info = await FetchManifestAsync();
        if (info is null)
        {
            Line("⚠ 联网获取版本信息失败：无法下载主程序。");
            Line("   请确认这台电脑能访问 relay-updates.example，或联网后重试安装。");
            if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); }
            return 1;
        }
        // Shows the size with one decimal, e.g. 52428800 bytes prints as 50.0 MB.
        Line($"云端版本：v{info.Version} · {info.Size / 1048576.0:F1} MB");

        string cloudVersion = info.Version;
        if (!force && installed.Length > 0 && SameVersion(installed, cloudVersion))
        {
            Line("✅ 已是最新版本 v" + installed + "，无需重复安装。");
            CreateShortcuts(); WriteArp(installed); RegisterAutostart();
            Line("   已检查/补回 桌面与开始菜单快捷方式、开机自启。");
            if (!silent)
            {
                Line("回车 = 直接启动接流服务器；输入 r 回车 = 重新安装；其它键 = 退出。");
                var k = Console.ReadKey(true);
                // In the up-to-date case only R falls through to the download below; Enter
                // launches the program and any other key just exits.
                if (k.Key != ConsoleKey.R)
                {
                    if (k.Key == ConsoleKey.Enter) Start(AppExe);
                    return 0;
                }
            }
            else return 0;
        }
        // Only announces an upgrade; a forced or R-triggered reinstall of the same version prints
        // nothing here.
        if (installed.Length > 0 && !SameVersion(installed, cloudVersion))
            Line($"发现新版本：v{installed} → v{cloudVersion}，开始升级…");

        // The version in the temp name keeps downloads of different versions apart.
        string dest = Path.Combine(Path.GetTempPath(), "接流服务器-" + cloudVersion + ".exe");
        Line("正在下载 接流服务器 主程序…");
        try { await DownloadAsync(info, dest); }
        catch (Exception ex)
        {
            Line("❌ 下载失败：" + ex.Message);
            if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); }
            return 1;
        }

        // Checked after the download, so a failed download returns before any running copy is
        // closed.
        if (!await EnsureNotRunningAsync(silent)) { Line("❌ 接流服务器正在运行且未能关闭，取消安装。"); if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); } return 3; }

        Line("安装中…");
        try
        {
            // version.txt is written only after the program and all three resources were copied,
            // so any throw here skips it.
            File.Copy(dest, AppExe, overwrite: true);
            ExtractEmbedded("mediamtx.exe", Path.Combine(InstallDir, "mediamtx.exe"));
            ExtractEmbedded("mediamtx.yml", Path.Combine(InstallDir, "mediamtx.yml"));
            ExtractEmbedded("readme.txt", Path.Combine(InstallDir, "使用说明.txt"));
            File.WriteAllText(VersionFile, cloudVersion);
        }
        catch (Exception ex) { Line("❌ 写入安装目录失败：" + ex.Message); if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); } return 1; }
        // The installer copies itself as the uninstaller; if the path is unavailable the copy
        // fails silently and CreateShortcuts then skips the uninstall shortcut.
        try { File.Copy(Environment.ProcessPath ?? "", UninstallExe, overwrite: true); } catch { }
        CreateShortcuts(); WriteArp(cloudVersion); RegisterAutostart();
        Line(""); Line("✅ 安装完成：接流服务器 v" + cloudVersion);
        Line("   桌面快捷方式：" + Path.Combine(DesktopDir, "接流服务器.lnk"));
        Line("   开始菜单：" + Path.Combine(StartMenuDir, "接流服务器.lnk"));
        Line("   卸载：开始菜单 → galroria → 卸载接流服务器（或 设置 → 已安装的应用）");
        Line("   首次运行请点击窗口右上角「开放防火墙 1935」（弹 UAC 点是），否则手机推不进来。");
        try { File.Delete(dest); } catch { }
        if (!silent) { Line(""); Line("回车 = 立即启动接流服务器；其它键 = 退出。"); if (Console.ReadKey(true).Key == ConsoleKey.Enter) Start(AppExe); }
        return 0;
    }

    private static int DoUninstall(bool silent)
    {
        if (!Directory.Exists(InstallDir))
        {
            Line("未检测到安装目录，无需卸载。");
            if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); }
            return 0;
        }
        if (!silent)
        {
            Line($"将卸载 接流服务器（安装目录：{InstallDir}）"); Line("输入 y 回车确认：");
            var k = Console.ReadKey(true);
            if (k.Key != ConsoleKey.Y) { Line("已取消。"); Line("按任意键退出…"); Console.ReadKey(true); return 0; }
        }
        // Same running-copy check as install, so files are not locked while being deleted.
        if (!EnsureNotRunningAsync(silent).GetAwaiter().GetResult()) { Line("❌ 接流服务器正在运行且未能关闭，取消卸载。"); if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); } return 3; }
        try
        {
            UnregisterAutostart();
            Shortcuts.Delete(Path.Combine(DesktopDir, "接流服务器.lnk"));
            Shortcuts.Delete(Path.Combine(StartMenuDir, "接流服务器.lnk"));
            Shortcuts.Delete(Path.Combine(StartMenuDir, "卸载接流服务器.lnk"));
            // The start menu subfolder is removed only when nothing else remains in it.
            try { if (Directory.Exists(StartMenuDir) && !Directory.EnumerateFileSystemEntries(StartMenuDir).Any()) Directory.Delete(StartMenuDir); } catch { }
            Reg.DeleteTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\接流服务器");
            // Files are deleted one by one with errors ignored, so one locked file, such as this
            // running uninstaller, does not stop the rest.
            foreach (string f in Directory.GetFiles(InstallDir)) { try { File.Delete(f); } catch { } }
            try { Directory.Delete(InstallDir, true); } catch { }
            Line("✅ 已卸载。");
        }
        catch (Exception ex) { Line("❌ 卸载失败：" + ex.Message); if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); } return 1; }
        if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); }
        // Started only after the last key press, so the running uninstaller copy no longer holds the folder.
        if (Directory.Exists(InstallDir))
        {
            try { Process.Start(new ProcessStartInfo("cmd.exe") { Arguments = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + InstallDir + "\"", UseShellExecute = true, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden }); } catch { }
        }
        return 0;
    }

    private static void CreateShortcuts()
    {
        try
        {
            Shortcuts.Create(Path.Combine(DesktopDir, "接流服务器.lnk"), AppExe, "galroria · 接流服务器 现场接流中转");
            Shortcuts.Create(Path.Combine(StartMenuDir, "接流服务器.lnk"), AppExe, "galroria · 接流服务器 现场接流中转");
            // The uninstall shortcut is created only when the uninstaller copy actually exists.
            if (File.Exists(UninstallExe))
                Shortcuts.Create(Path.Combine(StartMenuDir, "卸载接流服务器.lnk"), UninstallExe, "卸载 接流服务器", "--uninstall");
        }
        catch (Exception ex) { Line("⚠ 创建快捷方式失败（程序已装好，可到安装目录直接运行）：" + ex.Message); }
    }

    private static void WriteArp(string version)
    {
        try
        {
            // The same key is deleted by DoUninstall, so both places must stay in step.
            const string key = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\接流服务器";
            Reg.SetString(key, "DisplayName", "接流服务器");
            Reg.SetString(key, "DisplayVersion", version);
            Reg.SetString(key, "Publisher", "galroria");
            Reg.SetString(key, "InstallLocation", InstallDir);
            Reg.SetString(key, "DisplayIcon", AppExe);
            string uninst = "\"" + UninstallExe + "\" --uninstall";
            Reg.SetString(key, "UninstallString", uninst);
            // The quiet variant only appends --silent, which makes uninstall skip its confirmation
            // and key prompts.
            Reg.SetString(key, "QuietUninstallString", uninst + " --silent");
            Reg.SetString(key, "NoModify", "1"); Reg.SetString(key, "NoRepair", "1");
            Reg.SetString(key, "HelpLink", "https://relay-updates.example/");
        }
        catch (Exception ex) { Line("⚠ 写入「已安装的应用」失败（不影响使用）：" + ex.Message); }
    }

    private static void RegisterAutostart()
    {
        // The path is quoted so spaces in the install folder survive as a single argument.
        try { Reg.SetString("Software\\Microsoft\\Windows\\CurrentVersion\\Run", "接流服务器", "\"" + AppExe + "\""); }
        catch (Exception ex) { Line("⚠ 注册开机自启失败（可在程序内勾选「开机自动启动」）：" + ex.Message); }
    }
    private static void UnregisterAutostart() { try { Reg.DeleteValue("Software\\Microsoft\\Windows\\CurrentVersion\\Run", "接流服务器"); } catch { } }

    private static string InstalledVersion()
    {
        // version.txt wins over the executable's file version; any read error falls back to an
        // empty string.
        try { if (File.Exists(VersionFile)) return File.ReadAllText(VersionFile).Trim(); if (File.Exists(AppExe)) return FileVer(AppExe); } catch { }
        return "";
    }
    private static string FileVer(string path) { try { return FileVersionInfo.GetVersionInfo(path).FileVersion ?? ""; } catch { return ""; } }
    private static bool SameVersion(string a, string b) => Norm(a) == Norm(b);
    private static string Norm(string v)
    {
        var parts = (v ?? "").Split('.');
        var nums = new List<int>();
        foreach (var p in parts) if (int.TryParse(p.Trim(), out int n)) nums.Add(n);
        while (nums.Count < 4) nums.Add(0);
        return string.Join(".", nums.Take(4));
    }
    private static void Start(string exe)
    {
        // The working directory is set to the program's folder so it starts beside its installed
        // files.
        try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" }); Line("已启动。"); }
        catch (Exception ex) { Line("启动失败：" + ex.Message); }
    }
    private static void Line(string s) => Console.WriteLine(s);

    private static void ExtractEmbedded(string resNameEndsWith, string dest)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        // Matches by name suffix and takes the first hit; a missing resource throws, which the
        // install step reports and turns into exit code 1.
        string resName = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(resNameEndsWith, StringComparison.OrdinalIgnoreCase)) ?? throw new FileNotFoundException("内嵌资源缺失：" + resNameEndsWith);
        using Stream s = asm.GetManifestResourceStream(resName) ?? throw new FileNotFoundException("无法打开内嵌资源：" + resName);
        using var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        s.CopyTo(fs);
    }

    /// <summary>
    /// Absolute URLs pass through; relative ones join the update base, e.g. "/files/a.exe" becomes
    /// UpdateBase + "files/a.exe".
    /// </summary>
    private static string ResolveUrl(string u) => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? u : UpdateBase + u.TrimStart('/');

    private static async Task<ManifestInfo?> FetchManifestAsync()
    {
        foreach (string url in ManifestUrls)
        {
            try
            {
                // The seconds timestamp makes each request URL differ, so an intermediate cache is
                // less likely to return an old manifest.
                using var resp = await Http.GetAsync(url + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                if (!resp.IsSuccessStatusCode) continue;
                using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var r = doc.RootElement;
                // Returns string values as-is and numbers as their raw text, so "size" may be
                // either; a missing or other-typed property gives "".
                string J(string name) => r.TryGetProperty(name, out var p) ? (p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : (p.ValueKind == JsonValueKind.Number ? p.GetRawText() : "")) : "";
                var info = new ManifestInfo { Version = J("version"), Url = J("url"), Md5 = J("md5"), Note = J("note") };
                // An unparseable or missing size stays 0, which later disables both the length
                // check and the manifest fallback for progress.
                long.TryParse(J("size"), out long sz); info.Size = sz;
                // A manifest lacking a version or URL is treated like a failed request and the
                // next URL is tried; null means none worked.
                if (!string.IsNullOrWhiteSpace(info.Version) && !string.IsNullOrWhiteSpace(info.Url)) return info;
            }
            catch { }
        }
        return null;
    }

    private static async Task DownloadAsync(ManifestInfo info, string dest)
    {
        string url = ResolveUrl(info.Url);
        using HttpResponseMessage resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // The manifest size stands in when the server sends no Content-Length; if both are 0 the
        // percentage stays at 0.
        long total = resp.Content.Headers.ContentLength ?? info.Size;
        await using Stream src = await resp.Content.ReadAsStreamAsync();
        long recv = 0; int lastPct = -1;
        byte[] buf = new byte[1 << 20];
        using (var outFs = new FileStream(dest + ".part", FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        {
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await outFs.WriteAsync(buf.AsMemory(0, n));
                recv += n;
                // Progress prints only when the integer percent changes to a multiple of 5, e.g.
                // 0, 5, 10, overwriting the same console line via carriage return.
                int pct = total > 0 ? (int)(recv * 100 / total) : 0;
                if (pct != lastPct && pct % 5 == 0) { Console.Write($"\r   下载 {pct}%  ({recv / 1048576}/{total / 1048576} MB)   "); lastPct = pct; }
            }
        }
        Console.WriteLine();
        long len = new FileInfo(dest + ".part").Length;
        // Length and MD5 are checked on the .part file, so a short or corrupt download throws
        // before dest is touched.
        if (info.Size > 0 && len != info.Size) throw new IOException($"下载不完整：{len} / {info.Size} 字节");
        if (!string.IsNullOrWhiteSpace(info.Md5))
        {
            // Hex is lowercased and the comparison ignores case and surrounding whitespace, so
            // either case in the manifest matches.
            string actual = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(dest + ".part"))).ToLowerInvariant();
            if (!string.Equals(actual, info.Md5.Trim(), StringComparison.OrdinalIgnoreCase)) throw new IOException($"MD5 校验失败（{actual}）");
            Line("   MD5 校验通过");
        }
        // The two-argument File.Move throws if the target exists, so an older file of the same
        // name is removed first.
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(dest + ".part", dest);
    }

    private static async Task<bool> EnsureNotRunningAsync(bool silent)
    {
        // The name matches AppExe without its extension; in silent mode any found copies are
        // closed without asking.
        var procs = Process.GetProcessesByName("StreamRelay");
        if (procs.Length == 0) return true;
        if (!silent)
        {
            Line("⚠ 检测到 接流服务器 正在运行，需要关闭后才能替换文件。输入 y 回车自动关闭并继续：");
            var k = Console.ReadKey(true);
            if (k.Key != ConsoleKey.Y) return false;
        }
        // Each copy gets 8 seconds to exit after a close request before it is killed; errors are
        // ignored and true is still returned.
        foreach (var p in procs) { try { p.CloseMainWindow(); if (!p.WaitForExit(8000)) p.Kill(); } catch { } }
        // A short pause after closing, before callers replace or delete files.
        await Task.Delay(1200);
        return true;
    }

    /// <summary>
    /// Holds the manifest values parsed by FetchManifestAsync; the string fields default to empty.
    /// </summary>
    private sealed class ManifestInfo
    {
        public long Size { get; set; }
        public string Note { set { note = value; } }
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Md5 { get; set; } = "";
        private string note = "";
    }
}
