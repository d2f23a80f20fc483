/*
 * Checks WindowsSystemService.TryKillProcess, which the dev-port and top-process buttons call: it
 * ends a child process together with the process that child started, and reports a pid that no
 * longer exists as a failure.
 */
using System.Diagnostics;
using GeminiServerWidget.Services;
using Xunit;

namespace GeminiServerWidget.Tests;

public class WindowsSystemServiceTests
{
    [Fact]
    public void TryKillProcess_EndsTheProcessTree_ThenFailsForTheGonePid()
    {
        // bash starts a sleep of its own and prints its pid, so the test can watch the grandchild.
        var psi = new ProcessStartInfo("bash", new[] { "-c", "sleep 300 & echo $!; wait" }) { RedirectStandardOutput = true };
        using var shell = Process.Start(psi)!;
        int sleepPid = int.Parse(shell.StandardOutput.ReadLine()!);
        using var sleeper = Process.GetProcessById(sleepPid);
        var service = new WindowsSystemService();

        Assert.True(service.TryKillProcess(shell.Id, out string message));
        Assert.Contains(shell.Id.ToString(), message);
        Assert.True(shell.WaitForExit(5000));
        Assert.True(sleeper.WaitForExit(5000));

        Assert.False(service.TryKillProcess(shell.Id, out string failure));
        Assert.Contains(shell.Id.ToString(), failure);
    }
}
