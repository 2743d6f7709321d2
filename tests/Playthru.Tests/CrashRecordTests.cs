/*
 * Marks two stages, records a crash and marks a clean exit, then reads the files that CrashHandler
 * and CrashSentinel write. It checks that the stage file holds only the latest stage, that the
 * crash text names that stage, the thread label and the exception message, and that the exit file
 * names this process id.
 */
using Playthru;
using Xunit;

namespace Playthru.Tests;

public class CrashRecordTests
{
    [Fact]
    public void ACrashIsRecordedWithTheLastStageAndACleanExitBesideIt()
    {
        // Deleting the crash and exit files first means the later assertions can only match text
        // written by this run.
        File.Delete(CrashHandler.CrashPath);
        File.Delete(CrashSentinel.ExitPath);

        CrashHandler.MarkStage("composited: background");
        CrashHandler.MarkStage("composited: present");
        // The first stage must be gone from the file, so MarkStage replaces the stage file's
        // content rather than appending to it.
        Assert.EndsWith("composited: present", File.ReadAllText(CrashHandler.StagePath).TrimEnd());
        Assert.DoesNotContain("background", File.ReadAllText(CrashHandler.StagePath));

        CrashHandler.RecordCrash("UI thread", new InvalidOperationException("Forced crash from the menu."));
        string crash = File.ReadAllText(CrashHandler.CrashPath);
        Assert.Contains("crash (UI thread) in stage \"composited: present\"", crash);
        Assert.Contains("Forced crash from the menu.", crash);

        CrashSentinel.MarkCleanExit();
        Assert.Contains("clean exit (pid " + Environment.ProcessId + ")", File.ReadAllText(CrashSentinel.ExitPath));
    }
}
