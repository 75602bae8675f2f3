/*
 * Runs the built installer as a process, as a user runs it with --silent: HOME is a fresh temporary
 * folder (so the install folder and the registry stand-in's folder are the test's own) and
 * RELAY_UPDATES_URL points at an HttpListener on 127.0.0.1 that serves the manifest and the main
 * program each case chooses.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace StreamRelayInstaller;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own HOME folder, port,
/// listener and download count, and Dispose removes them afterwards.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Relative to HOME; each value under this key is a file whose name is the value name and whose
    /// content is the value data, as ArpValue reads it.
    /// </summary>
    private const string ArpKey = ".registry/HKEY_CURRENT_USER/Software/Microsoft/Windows/CurrentVersion/Uninstall/接流服务器";
    private const string RunValue = ".registry/HKEY_CURRENT_USER/Software/Microsoft/Windows/CurrentVersion/Run/接流服务器";

    private readonly string home = Directory.CreateTempSubdirectory("relay-installer-").FullName;
    private readonly HttpListener listener = new();
    private readonly string baseUrl;
    /// <summary>
    /// While empty, the manifest path answers 404; the unreachable-manifest case uses this.
    /// </summary>
    private string manifest = "";
    private byte[] payload = [];
    /// <summary>
    /// Counts only responses that sent the program bytes, so a test can prove a download did or did
    /// not happen.
    /// </summary>
    private int downloads;

    public InstallerTests()
    {
        foreach (string dir in new[] { ".local/share", ".config", "Desktop", "tmp" }) Directory.CreateDirectory(Path.Combine(home, dir));
        // Binding port 0 lets the OS pick a free loopback port; the probe is stopped right away so
        // the HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // Serve runs in the background until Dispose closes the listener.
        _ = Task.Run(Serve);
    }

    private string InstallDir => Path.Combine(home, ".local/share/Programs/接流服务器");
    private string Installed(string name) => File.ReadAllText(Path.Combine(InstallDir, name));
    private byte[] InstalledProgram() => File.ReadAllBytes(Path.Combine(InstallDir, "StreamRelay.exe"));
    private string ArpValue(string name) => File.ReadAllText(Path.Combine(home, ArpKey, name));

    /// <summary>先正常安装该版本，作为升级、失败与卸载的起点。</summary>
    private void InstallFirst(string version)
    {
        Publish(version);
        Assert.Equal(0, Run("--silent").Code);
    }

    /// <summary>发布该版本的清单与主程序；md5 与 size 默认按主程序计算。</summary>
    private void Publish(string version, string? md5 = null, long? size = null, string? url = "relay/StreamRelay.exe")
    {
        payload = Encoding.UTF8.GetBytes("StreamRelay.exe " + version);
        // Lowercase hex of the payload's MD5; a caller passes 32 zeros instead to force a checksum
        // mismatch.
        md5 ??= Convert.ToHexString(MD5.HashData(payload)).ToLowerInvariant();
        // With $$ the single braces stay literal JSON and only {{…}} interpolates; for "1.0.0" the
        // default size is the 21 bytes of "StreamRelay.exe 1.0.0".
        manifest = $$"""{"version":"{{version}}","url":"{{url}}","size":{{size ?? payload.Length}},"md5":"{{md5}}"}""";
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener makes the pending wait throw, which ends the loop.
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            byte[]? body = ctx.Request.Url!.AbsolutePath switch
            {
                "/relay/update.json" when manifest.Length > 0 => Encoding.UTF8.GetBytes(manifest),
                "/relay/StreamRelay.exe" => payload,
                _ => null,
            };
            // This compares array references, so only a response that sent the current payload
            // counts, whatever the manifest holds.
            if (body == payload) Interlocked.Increment(ref downloads);
            ctx.Response.StatusCode = body is null ? 404 : 200;
            // A 404 goes out with an empty body.
            if (body is not null) await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    private (int Code, string Output) Run(params string[] args)
    {
        // The installer runs through the dotnet host from the test output folder, with both
        // streams captured.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "StreamRelayInstaller.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        psi.Environment["TMPDIR"] = Path.Combine(home, "tmp");
        psi.Environment["RELAY_UPDATES_URL"] = baseUrl;
        // Inherited XDG folders are removed so the child sees only the HOME-based .local/share and
        // .config that the assertions read.
        psi.Environment.Remove("XDG_DATA_HOME");
        psi.Environment.Remove("XDG_CONFIG_HOME");
        using var p = Process.Start(psi)!;
        // Stderr drains asynchronously while stdout is read, so neither pipe can fill and block
        // the child; the output is stdout followed by stderr.
        Task<string> err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void InstallWritesTheProgramItsFilesAndRegistryEntries()
    {
        Publish("1.0.0");
        var (code, output) = Run("--silent");

        // The installer's output becomes the failure message, so a failed run shows its log.
        Assert.True(code == 0, output);
        Assert.Contains("✅ 安装完成：接流服务器 v1.0.0", output);
        Assert.Equal(payload, InstalledProgram());
        Assert.Equal("1.0.0", Installed("version.txt"));
        Assert.Contains("rtmpAddress: :1935", Installed("mediamtx.yml"));
        Assert.Contains("1935", Installed("使用说明.txt"));
        Assert.True(File.Exists(Path.Combine(InstallDir, "mediamtx.exe")));
        Assert.True(File.Exists(Path.Combine(InstallDir, "卸载接流服务器.exe")));

        Assert.Equal("1.0.0", ArpValue("DisplayVersion"));
        Assert.Equal($"\"{InstallDir}/卸载接流服务器.exe\" --uninstall", ArpValue("UninstallString"));
        Assert.Equal($"\"{InstallDir}/StreamRelay.exe\"", File.ReadAllText(Path.Combine(home, RunValue)));
    }

    [Fact]
    public void SameVersionIsNotDownloadedAgainUnlessForced()
    {
        Directory.CreateDirectory(InstallDir);
        // The installed "1.2" and the published "1.2.0" must count as the same version, so the
        // first run downloads nothing and DisplayVersion keeps "1.2".
        File.WriteAllText(Path.Combine(InstallDir, "version.txt"), "1.2");
        Publish("1.2.0");

        var (code, output) = Run("--silent");
        Assert.Equal(0, code);
        Assert.Contains("已是最新版本 v1.2", output);
        Assert.Equal(0, downloads);
        Assert.Equal("1.2", ArpValue("DisplayVersion"));

        (code, output) = Run("--silent", "--force");
        Assert.True(code == 0, output);
        Assert.Equal(1, downloads);
        Assert.Equal(payload, InstalledProgram());
        Assert.Equal("1.2.0", Installed("version.txt"));
    }

    [Fact]
    public void NewerVersionUpgradesTheInstalledProgram()
    {
        InstallFirst("1.0.0");
        Publish("1.1.0");

        var (code, output) = Run("--silent");
        Assert.True(code == 0, output);
        Assert.Contains("发现新版本：v1.0.0 → v1.1.0", output);
        Assert.Equal(payload, InstalledProgram());
        Assert.Equal("1.1.0", Installed("version.txt"));
        Assert.Equal("1.1.0", ArpValue("DisplayVersion"));
    }

    [Theory]
    [InlineData("manifest unreachable", "联网获取版本信息失败")]
    [InlineData("manifest without url", "联网获取版本信息失败")]
    [InlineData("download not found", "下载失败")]
    [InlineData("size mismatch", "下载不完整")]
    [InlineData("md5 mismatch", "MD5 校验失败")]
    public void FailedUpdateLeavesTheInstalledProgramAlone(string fault, string message)
    {
        InstallFirst("1.0.0");
        // The first install's bytes, kept to check that the failed update left the program
        // untouched.
        byte[] installed = payload;

        // Each fault changes one manifest field: an empty url, a path that answers 404, a size of
        // 1, or an MD5 of zeros.
        Publish("2.0.0", url: fault == "manifest without url" ? "" : fault == "download not found" ? "relay/missing.exe" : "relay/StreamRelay.exe",
            size: fault == "size mismatch" ? 1 : null, md5: fault == "md5 mismatch" ? new string('0', 32) : null);
        // Clearing the manifest after publishing makes update.json answer 404 while the program is
        // still served.
        if (fault == "manifest unreachable") manifest = "";

        var (code, output) = Run("--silent");
        Assert.Equal(1, code);
        Assert.Contains(message, output);
        Assert.Equal(installed, InstalledProgram());
        Assert.Equal("1.0.0", Installed("version.txt"));
    }

    [Fact]
    public void UninstallRemovesTheFolderAndRegistryEntries()
    {
        InstallFirst("1.0.0");
        // The autostarted program is running: a copy of sleep named StreamRelay.
        string app = Path.Combine(home, "StreamRelay");
        // The copy runs for 60 seconds unless something kills it.
        File.Copy("/bin/sleep", app);
        using var running = Process.Start(app, "60");

        var (code, output) = Run("--uninstall", "--silent");
        Assert.True(code == 0, output);
        Assert.Contains("✅ 已卸载。", output);
        // This is checked right after the installer returns, so the uninstall must already have
        // ended the running program.
        Assert.True(running.HasExited);
        Assert.False(Directory.Exists(InstallDir));
        Assert.False(Directory.Exists(Path.Combine(home, ArpKey)));
        Assert.False(File.Exists(Path.Combine(home, RunValue)));
    }

    [Fact]
    public void UninstallWithNothingInstalledSaysSo()
    {
        // The fresh HOME holds no install folder, yet the run still exits with 0.
        var (code, output) = Run("--uninstall", "--silent");
        Assert.Equal(0, code);
        Assert.Contains("未检测到安装目录", output);
    }

    public void Dispose()
    {
        listener.Close();
        // Failures while deleting the folder are ignored so that cleanup never fails a test.
        try { Directory.Delete(home, true); } catch { }
    }
}
