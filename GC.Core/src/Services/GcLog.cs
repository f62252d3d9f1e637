using System;
using System.IO;

namespace GC.Services;

/// <summary>
/// 进程级日志：每条同时写中文与英文，写到标准错误；Init 之后再追加到日志文件。
/// </summary>
public static class GcLog
{
    private static readonly object Gate = new();
    private static string? _file;

    public static void Init(string logFile)
    {
        lock (Gate)
        {
            _file = Path.GetFullPath(logFile);
            string? dir = Path.GetDirectoryName(_file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }
    }

    public static void Info(string zh, string en) => Write("INFO", zh, en);
    public static void Warn(string zh, string en) => Write("WARN", zh, en);
    public static void Error(string zh, string en) => Write("ERROR", zh, en);

    private static void Write(string level, string zh, string en)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {zh} | {en}";
        lock (Gate)
        {
            Console.Error.WriteLine(line);
            if (_file is null) return;
            // 日志写不进去不影响调用方。
            try { File.AppendAllText(_file, line + Environment.NewLine); } catch { }
        }
    }
}
