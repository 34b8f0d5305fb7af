/*
 * Runs a timed smoke test of the .NET runtime. Each step logs elapsed milliseconds to the console
 * and to probe.txt. The steps cover recursion, LINQ, a dictionary, threads, hot loops and garbage
 * collection, and end by showing a Windows Forms window through reflection for four seconds. Step
 * numbers in the log show how far execution got.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace LanroVex;

public static class Program
{
    private static string _log = "";
    private static int _t0;

    /// <summary>
    /// Pads elapsed ticks since _t0 to six characters. _log must already be set, which Main does
    /// before its first call.
    /// </summary>
    private static void Mark(string step)
    {
        var line = $"{Environment.TickCount - _t0,6} ms  {step}";
        Console.WriteLine(line);
        File.AppendAllText(_log, line + Environment.NewLine);
    }

    private static int Fib(int n) => n < 2 ? n : Fib(n - 1) + Fib(n - 2);

    /// <summary>
    /// Returns the first match, or default (0 for int) if none match.
    /// </summary>
    private static T? Pick<T>(IList<T> items, Func<T, bool> pred)
    {
        foreach (var i in items) if (pred(i)) return i;
        return default;
    }

    [STAThread]
    public static int Main(string[] args)
    {
        _t0 = Environment.TickCount;
        _log = Path.Combine(AppContext.BaseDirectory, "probe.txt");
        // Clears output from an earlier run; a missing or locked file is ignored.
        try { File.Delete(_log); } catch { }

        Mark("1 main entered (JIT compiled Main)");
        Mark("  runtime " + Environment.Version + ", 64-bit process=" + Environment.Is64BitProcess + ", OS=" + Environment.OSVersion);

        // Fib(25) gives 75025.
        Mark("2 fib(25)=" + Fib(25) + " (tight recursive loop)");

        var list = Enumerable.Range(0, 5000).Select(i => i * 3).Where(i => i % 7 == 0).ToList();
        // Only multiples of 7 among 0..4998 pass, so count is 715; the first value above 1000 is
        // 21*48=1008.
        Mark("3 linq ok, count=" + list.Count + ", pick=" + Pick(list, x => x > 1000));

        var dict = new Dictionary<string, double>();
        // Keys repeat every 500 iterations, so keys=500 and later writes overwrite.
        for (int i = 0; i < 20000; i++) dict["k" + (i % 500)] = Math.Sqrt(i) * 1.5;
        Mark("4 dictionary/float ok, keys=" + dict.Count);

        int counter = 0;
        var ts = Enumerable.Range(0, 4).Select(_ => new Thread(() => { for (int i = 0; i < 100_000; i++) Interlocked.Increment(ref counter); })).ToList();
        ts.ForEach(t => t.Start());
        // Joining before reading makes counter exactly 4*100000=400000, since Interlocked prevents
        // lost increments.
        ts.ForEach(t => t.Join());
        Mark("5 threads ok, counter=" + counter);

        for (int k = 0; k < 3; k++)
        {
            long s = 0;
            // 230769 full cycles of 0..12 plus remainders 0,1,2 give s=17999985 on every pass.
            for (int i = 0; i < 3_000_000; i++) s += i % 13;
            Mark("6." + k + " hot loop ok, s=" + s);
        }

        GC.Collect();
        GC.WaitForPendingFinalizers();
        Mark("7 GC ok");

        try
        {
            var wf = Assembly.Load("System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            Mark("8 System.Windows.Forms loaded " + wf.GetName().Version);
            var appT = wf.GetType("System.Windows.Forms.Application", true)!;
            // Invoke wraps exceptions in TargetInvocationException, so the catch reports the inner
            // one.
            appT.GetMethod("EnableVisualStyles")!.Invoke(null, null);
            Mark("9 EnableVisualStyles ok");
            var formT = wf.GetType("System.Windows.Forms.Form", true)!;
            var form = Activator.CreateInstance(formT)!;
            formT.GetProperty("Text")!.SetValue(form, "TORLANEX for Mac - .NET test OK");
            Mark("10 Form created");
            var timerT = wf.GetType("System.Windows.Forms.Timer", true)!;
            var timer = Activator.CreateInstance(timerT)!;
            timerT.GetProperty("Interval")!.SetValue(timer, 4000);
            EventHandler tick = delegate { Mark("12 window shown for 4 s, closing"); formT.GetMethod("Close")!.Invoke(form, null); };
            timerT.GetEvent("Tick")!.AddEventHandler(timer, tick);
            // This timer ticks only while the message loop runs, so the Close fires inside
            // Application.Run.
            timerT.GetMethod("Start")!.Invoke(timer, null);
            EventHandler shown = (_, _) => Mark("11 window shown");
            formT.GetEvent("Shown")!.AddEventHandler(form, shown);
            // Blocks until the timer closes the form.
            appT.GetMethod("Run", new[] { formT })!.Invoke(null, new[] { form });
            Mark("13 message loop ended");
        }
        catch (Exception ex)
        {
            Mark("WinForms step failed: " + (ex.InnerException ?? ex).GetType().Name + ": " + (ex.InnerException ?? ex).Message);
        }

        Mark("DONE");
        // Returns 0 even when the Windows Forms steps fail.
        return 0;
    }
}
