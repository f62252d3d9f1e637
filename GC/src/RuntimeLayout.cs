using GC.Services;

namespace GC;

/// <summary>启动器运行时目录布局中 AppPaths 之外的部分。</summary>
internal static class RuntimeLayout
{
    /// <summary>账户数据目录 .GC/user（UserService 读写其中的用户与会话）。</summary>
    public static void Ensure(AppPaths paths) => Directory.CreateDirectory(Path.Combine(paths.HomeRoot, "user"));
}
