// Stand-in for the BepInEx loader's logging (not BepInEx's code): named log sources writing to the console and LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

public class ManualLogSource
{
    static readonly List<string> lines = new();
    // Every line logged by any source in this process, oldest first.
    public static string[] Lines { get { lock (lines) return lines.ToArray(); } }

    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public string SourceName { get; }

    public void Log(LogLevel level, object data)
    {
        var line = $"[{level,-7}:{SourceName,10}] {data}";
        lock (lines)
        {
            lines.Add(line);
            Console.WriteLine(line);
            try
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}
