/*
 * Runs the built helper in its own process with the mic-activity argument and HKCU_DIR pointed at
 * a fresh temporary folder per test, whose subfolders and files serve as registry keys and values.
 * Each test reads stdout one JSON line at a time, listing the apps expected to hold the
 * microphone, or checks exit code and stderr.
 */
using System.Diagnostics;
using Xunit;

namespace LunoHelper.Tests;

/// Starts the built helper as its host does, on a stand-in registry folder made for each test.
public sealed class MicActivityMonitorTests : IDisposable
{
    /// <summary>
    /// An app with this start and a stop of "0" is expected in the list; a start of "0", or a stop
    /// equal to the start, is not.
    /// </summary>
    private const string Start = "133619136000000000";
    private const string Listed = """{"key":"App.InUse_1","startedAt":1717440000000}""";

    private readonly string _hkcu = Directory.CreateTempSubdirectory().FullName;
    private readonly List<Process> _started = [];

    /// <summary>
    /// Each subfolder here is an app key, and NonPackaged nests one more level of app keys.
    /// </summary>
    private string Microphone => Path.Combine(_hkcu, "Software", "Microsoft", "Windows", "CurrentVersion",
        "CapabilityAccessManager", "ConsentStore", "microphone");

    /// <summary>
    /// Kills every helper this test started before deleting the folder they were watching.
    /// </summary>
    public void Dispose()
    {
        foreach (var process in _started)
        {
            process.Kill();
            process.Dispose();
        }
        Directory.Delete(_hkcu, recursive: true);
    }

    private static void SetApp(string key, string start, string stop)
    {
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "LastUsedTimeStart"), start);
        File.WriteAllText(Path.Combine(key, "LastUsedTimeStop"), stop);
    }

    private Process StartHelper()
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            Environment = { ["HKCU_DIR"] = _hkcu },
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Helper.dll"));
        info.ArgumentList.Add("mic-activity");
        var helper = Process.Start(info)!;
        _started.Add(helper);
        return helper;
    }

    /// <summary>
    /// Returns null once stdout ends; if no line arrives within 10 seconds, .Result throws an
    /// AggregateException around the timeout, failing the test instead of hanging it.
    /// </summary>
    private static string? NextLine(Process helper) =>
        helper.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)).Result;

    /// <summary>
    /// With $$, {{apps}} is the interpolation and single braces stay literal, so Line("") is the
    /// empty list.
    /// </summary>
    private static string Line(string apps) => $$"""{"cmd":"mic-activity","apps":[{{apps}}]}""";

    [Fact]
    public void ListsOnlyAppsHoldingTheMicrophone()
    {
        SetApp(Path.Combine(Microphone, "App.InUse_1"), Start, "0");
        SetApp(Path.Combine(Microphone, "App.NoStart_1"), "0", "0");
        SetApp(Path.Combine(Microphone, "App.Stopped_1"), Start, Start);
        SetApp(Path.Combine(Microphone, "NonPackaged", "sleep"), Start, "0");
        SetApp(Path.Combine(Microphone, "NonPackaged", "C:#Apps#NotRunning.exe"), Start, "0");
        // A live process named sleep makes the NonPackaged sleep entry count as running, while
        // NotRunning.exe has no process and must be left out.
        using var sleep = Process.Start("sleep", "60");
        try
        {
            Assert.Equal(Line(Listed + """,{"key":"sleep","startedAt":1717440000000}"""), NextLine(StartHelper()));
        }
        finally
        {
            sleep.Kill();
        }
    }

    [Fact]
    public void PrintsOnlyWhenTheListChangesAndExitsWhenStdinCloses()
    {
        SetApp(Path.Combine(Microphone, "App.InUse_1"), Start, "0");
        var helper = StartHelper();
        Assert.Equal(Line(Listed), NextLine(helper));

        // Other_1 stops at its start, so it changes the folder but not the list; the next read
        // proves no line was printed for it.
        SetApp(Path.Combine(Microphone, "App.Other_1"), Start, Start);
        // Lets the helper see the first change on its own, so the two writes are not taken as one.
        Thread.Sleep(1000);
        File.WriteAllText(Path.Combine(Microphone, "App.InUse_1", "LastUsedTimeStop"), Start);
        Assert.Equal(Line(""), NextLine(helper));

        helper.StandardInput.Close();
        Assert.True(helper.WaitForExit(10_000));
        Assert.Equal(0, helper.ExitCode);
    }

    [Fact]
    public void WaitsForTheMicrophoneKey()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Microphone)!);
        var helper = StartHelper();
        Assert.Equal(Line(""), NextLine(helper));

        // Built elsewhere and moved in whole, so the microphone key appears with its app already
        // inside.
        var staged = Path.Combine(_hkcu, "staged");
        SetApp(Path.Combine(staged, "App.InUse_1"), Start, "0");
        Directory.Move(staged, Microphone);
        Assert.Equal(Line(Listed), NextLine(helper));
    }

    [Fact]
    public void FailsWithoutTheConsentStore()
    {
        var helper = StartHelper();
        Assert.True(helper.WaitForExit(10_000));
        Assert.Equal(1, helper.ExitCode);
        Assert.Equal("[MicActivityMonitor] The privacy consent store does not exist", helper.StandardError.ReadToEnd().Trim());
    }
}
