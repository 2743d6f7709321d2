namespace Playthru;

/// <summary>
/// Records, beside the stage markers, that this run ended cleanly: a run that leaves no such line
/// after its last stage marker ended in a crash or a kill.
/// </summary>
internal static class CrashSentinel
{
    public static readonly string ExitPath = Path.Combine(AppContext.BaseDirectory, "exit.log");

    public static void MarkCleanExit()
    {
        try
        {
            File.AppendAllText(ExitPath, DateTime.UtcNow.ToString("O") + " clean exit (pid "
                + Environment.ProcessId + ")" + Environment.NewLine);
        }
        catch (Exception)
        {
        }
    }
}
