/*
 * Initializes GcLog when a log file is given and forwards paired Chinese and English messages at
 * three levels.
 */
using GC.Services;

namespace GC.Savedog;

internal sealed class Log
{
    public Log(string? logFile)
    {
        // Without a log file, GcLog is not initialized here.
        if (!string.IsNullOrWhiteSpace(logFile))
            GcLog.Init(logFile!);
    }

    public void Info(string zh, string en) => GcLog.Info(zh, en);
    public void Warn(string zh, string en) => GcLog.Warn(zh, en);
    public void Error(string zh, string en) => GcLog.Error(zh, en);
}
