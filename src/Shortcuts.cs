/*
 * Creates and removes Windows .lnk files by driving the WScript.Shell COM object through
 * late-bound reflection calls. Create clears any old file, asks the shell for a shortcut object,
 * sets its properties, then saves it; Delete removes the file and swallows any error.
 */
namespace StreamRelayInstaller;

/// <summary>.lnk 快捷方式工具。使用 WScript.Shell COM；失败时给出可读异常。</summary>
internal static class Shortcuts
{
    /// <summary>创建 .lnk 文件。</summary>
    /// <param name="linkPath">快捷方式完整路径</param>
    /// <param name="targetPath">指向的可执行文件</param>
    /// <param name="description">描述</param>
    /// <param name="arguments">启动参数</param>
    public static void Create(string linkPath, string targetPath, string description, string? arguments = null)
    {
        var dir = Path.GetDirectoryName(linkPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // CreateShortcut opens an existing .lnk with its current settings, so removing it first
        // starts from an empty shortcut; a failed delete is ignored.
        if (File.Exists(linkPath)) { try { File.Delete(linkPath); } catch { } }

        // Null here means the ProgID is not registered on this machine.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new NotSupportedException("系统缺少 WScript.Shell（Windows 脚本宿主被禁用）");
        var shell = Activator.CreateInstance(shellType)
            ?? throw new NotSupportedException("无法创建 WScript.Shell");
        var link = shellType.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
            null, shell, new object[] { linkPath });
        if (link is null) throw new NotSupportedException("创建快捷方式对象失败");
        var linkType = link.GetType();

        Set("TargetPath", targetPath);
        Set("WorkingDirectory", Path.GetDirectoryName(targetPath) ?? "");
        Set("Description", description);
        // The ",0" suffix picks the first icon stored in the target file.
        Set("IconLocation", targetPath + ",0");
        if (!string.IsNullOrEmpty(arguments)) Set("Arguments", arguments);

        // Nothing reaches disk until Save, so every property must be set before this call.
        linkType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);

        // A local function can be called above its declaration; this one uses the method's link
        // and linkType.
        void Set(string prop, object value)
            => linkType.InvokeMember(prop, System.Reflection.BindingFlags.SetProperty, null, link, new[] { value });
    }

    /// <summary>删除快捷方式（不存在或失败时忽略）。</summary>
    public static void Delete(string linkPath)
    {
        try { if (File.Exists(linkPath)) File.Delete(linkPath); } catch { }
    }
}
