/*
 * Runs the launcher build from the test's own output folder with --self-test as a separate process
 * and expects exit code 0, reporting its standard error otherwise.
 */
using System.Diagnostics;

namespace Evvilio.Tests;

public class LauncherTests
{
    [Fact]
    public async Task The_launcher_self_test_exits_zero()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Evvilio.dll"));
        start.ArgumentList.Add("--self-test");
        using var process = Process.Start(start)!;
        // Standard error is read to the end before the wait, so a full pipe cannot hang the
        // process.
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.True(process.ExitCode == 0, error);
    }
}
