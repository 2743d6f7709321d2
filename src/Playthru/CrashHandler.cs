using System.Text;
using SD = System.Diagnostics.Debug;

namespace Playthru;

/// <summary>
/// Records the render stage the program is in, so that after a crash the last stage reached is
/// known, and writes the crash itself beside it. Both files sit next to the executable, like the
/// settings.
/// </summary>
internal static class CrashHandler
{
    public static readonly string StagePath = Path.Combine(AppContext.BaseDirectory, "stage.log");
    public static readonly string CrashPath = Path.Combine(AppContext.BaseDirectory, "crash.log");

    private static readonly object Gate = new();
    private static FileStream? _stageFile;
    private static string _lastStage = string.Empty;

    /// <summary>
    /// Also echoes each stage marker to the debugger; the file always records.
    /// </summary>
    public static bool EchoToDebugger { get; set; }

    /// <summary>
    /// Overwrites the stage file with the latest marker. Called many times a frame, so the file is
    /// kept open and rewritten in place.
    /// </summary>
    public static void MarkStage(string stage)
    {
        if (EchoToDebugger)
            SD.WriteLine("[Playthru] stage: " + stage);
        lock (Gate)
        {
            _lastStage = stage;
            try
            {
                _stageFile ??= new FileStream(StagePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                byte[] line = Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("O") + " " + stage + Environment.NewLine);
                _stageFile.SetLength(0);
                _stageFile.Write(line, 0, line.Length);
                _stageFile.Flush();
            }
            catch (Exception)
            {
                // A marker that cannot be written must never take the render path down with it.
            }
        }
    }

    /// <summary>
    /// Appends an unhandled exception, with the last stage reached, to the crash file.
    /// </summary>
    public static void RecordCrash(string source, Exception? exception)
    {
        string entry;
        lock (Gate)
        {
            entry = DateTime.UtcNow.ToString("O") + " crash (" + source + ") in stage \"" + _lastStage + "\""
                + Environment.NewLine + exception + Environment.NewLine;
        }
        SD.WriteLine("[Playthru] " + entry);
        try
        {
            File.AppendAllText(CrashPath, entry);
        }
        catch (Exception)
        {
        }
    }
}
