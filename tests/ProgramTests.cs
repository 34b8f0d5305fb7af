/*
 * Tests run Program end to end. One calls Main in-process and checks that probe.txt, replaced
 * rather than appended, holds the expected step messages in order. The other launches Program.exe
 * under mono with DISPLAY removed and checks exit code zero, a reported WinForms failure and a
 * final DONE line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace LanroVex.Tests;

public class ProgramTests
{
    private static readonly string Dir = AppContext.BaseDirectory;

    [Fact]
    public void WholeRunUnderDisplayLogsEveryStepInOrderToAFreshProbeFile()
    {
        var log = Path.Combine(Dir, "probe.txt");
        // Seeding a stale line proves Main overwrites the log instead of appending.
        File.WriteAllText(log, "stale line from an earlier run" + Environment.NewLine);

        Assert.Equal(0, Program.Main(new string[0]));

        var text = File.ReadAllText(log);
        Assert.DoesNotContain("stale line", text);
        var at = 0;
        foreach (var expected in new[]
        {
            "fib(25)=75025", "count=715, pick=1008", "keys=500", "counter=400000",
            "s=17999985", "s=17999985", "s=17999985", "7 GC ok", "8 System.Windows.Forms loaded",
            "11 window shown", "12 window shown for 4 s, closing", "13 message loop ended", "DONE",
        })
        {
            // Searching from just past the previous match enforces order, so each of the three
            // "s=17999985" entries must appear separately.
            var found = text.IndexOf(expected, at, StringComparison.Ordinal);
            Assert.True(found >= 0, $"'{expected}' missing after position {at} in:\n{text}");
            at = found + expected.Length;
        }
    }

    [Fact]
    public void WithoutDisplayTheFailureIsReportedAndTheRunStillEndsInDone()
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "Program.exe") + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        // Without DISPLAY the WinForms step must fail, exercising the error path.
        start.EnvironmentVariables.Remove("DISPLAY");

        using var process = Process.Start(start)!;
        // Reading all output before WaitForExit avoids a deadlock when the pipe buffer fills.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(0, process.ExitCode);
        Assert.Matches(new Regex(@"WinForms step failed: \w+: \S"), output);
        var lines = output.TrimEnd().Split('\n');
        // TrimEnd drops the trailing newline and any carriage return before the check.
        Assert.EndsWith("DONE", lines[lines.Length - 1].TrimEnd());
    }
}
