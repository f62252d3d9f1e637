/*
 * Locates the updater executable and starts it to apply a pending update after a given process
 * exits. Find checks a fixed series of locations and returns the first existing file. TryStart
 * requires the apply-request file in UpdateRoot and builds an apply command with the update
 * folder, install folder, PID to wait for and timeout. On non-Windows systems it sets the owner
 * execute bit, then starts the process without waiting. Errors come back through the error out
 * parameter rather than as exceptions, and ReadState and ReadLastGood read JSON files from
 * UpdateRoot.
 */
using System.Diagnostics;
using System.Text.Json;

namespace GC.Services;

/// <summary>
/// 拉起 GC-SAVEDOG 桌面 App 完成更新。
/// 失败不抛出，通过返回值与错误信息告知调用方。
/// </summary>
public static class SavedogLauncher
{
    /// <summary>
    /// 按顺序定位 GC-SAVEDOG 可执行文件：
    /// SafedogRoot、安装目录下 .GC/bin、安装目录根、安装目录下 safedog、
    /// 安装目录中的 .app 包、HOME/bin、当前进程所在目录。
    /// 找不到返回 null。
    /// </summary>
    public static string? Find(AppPaths paths)
    {
        var name = SavedogFiles.ExecutableName;
        var installRoot = paths.InstallDirectory;
        var candidates = new[]
        {
            Path.Combine(paths.SafedogRoot, name),
            Path.Combine(installRoot, ".GC", "bin", name),
            Path.Combine(installRoot, name),
            Path.Combine(installRoot, "safedog", name),
        };
        // The first existing file wins, so a copy under SafedogRoot takes precedence over one in
        // the install directory.
        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // macOS：.app 包
        try
        {
            foreach (var app in Directory.GetDirectories(installRoot, "*.app"))
            {
                var inner = Path.Combine(app, "Contents", "MacOS", name);
                if (File.Exists(inner))
                {
                    return inner;
                }
            }
        }
        catch
        {
            // 安装目录读取失败忽略
        }

        // 旧位置兜底：HOME/bin（兼容历史布局）
        var home = Path.Combine(paths.HomeRoot, "bin", name);
        if (File.Exists(home))
        {
            return home;
        }

        // 开发环境兜底：使用当前 GC 进程同目录
        try
        {
            // ProcessPath can be null or blank, in which case this step is skipped and Find
            // returns null.
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                var candidate = Path.Combine(Path.GetDirectoryName(processPath)!, name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        catch
        {
            // ProcessPath 不可用时继续返回 null
        }

        return null;
    }

    /// <summary>以非阻塞方式拉起桌面 App 完成更新。</summary>
    public static bool TryStart(AppPaths paths, int waitForPid, out string? error)
    {
        error = null;
        // The executable is located before the request file is checked, so a missing executable is
        // the error reported first.
        var exe = Find(paths);
        if (exe is null)
        {
            error = "未找到 GC-SAVEDOG";
            return false;
        }

        try
        {
            // 必须存在 apply-request.json 后才启动桌面端
            var bundle = Path.Combine(paths.UpdateRoot, SavedogFiles.ApplyRequest);
            if (!File.Exists(bundle))
            {
                error = "缺少 apply-request.json";
                return false;
            }

            // 使用 ArgumentList 避免路径拼接对转义字符的边界问题
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = paths.InstallDirectory,
            };
            psi.ArgumentList.Add("apply");
            psi.ArgumentList.Add("--update");
            psi.ArgumentList.Add(paths.UpdateRoot);
            psi.ArgumentList.Add("--install");
            psi.ArgumentList.Add(paths.InstallDirectory);
            psi.ArgumentList.Add("--wait-pid");
            // The PID is passed as text, and the timeout is a fixed value rather than one taken
            // from paths.
            psi.ArgumentList.Add(waitForPid.ToString());
            psi.ArgumentList.Add("--timeout");
            psi.ArgumentList.Add("45");

            // Unix 下主动给可执行文件加执行位
            if (!OperatingSystem.IsWindows())
            {
                try
                {
                    // Only the owner execute bit is added to the existing mode; if that fails, the
                    // start is still attempted.
                    var unixMode = File.GetUnixFileMode(exe);
                    File.SetUnixFileMode(exe, unixMode | UnixFileMode.UserExecute);
                }
                catch
                {
                    // 无权限时忽略
                }
            }

            // Disposing the Process handle on return does not stop the started program, and this
            // method never waits for it to exit.
            using var proc = Process.Start(psi);
            if (proc is null)
            {
                error = "无法启动 GC-SAVEDOG：Process.Start 返回 null（参数或路径问题）";
                return false;
            }
            Console.WriteLine($"[update] GC-SAVEDOG 已启动: {exe}（PID {proc.Id}）");
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    public static SavedogState? ReadState(AppPaths paths)
        => Json.Read<SavedogState>(Path.Combine(paths.UpdateRoot, SavedogFiles.State));

    public static LastGoodVersion? ReadLastGood(AppPaths paths)
        => Json.Read<LastGoodVersion>(Path.Combine(paths.UpdateRoot, SavedogFiles.LastGood));
}
