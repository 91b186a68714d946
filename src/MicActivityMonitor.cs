using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace LunoHelper;

/// Watches the privacy consent store and reports which apps are currently using the microphone,
/// as JSON lines on stdout:
///
///   {"cmd":"mic-activity","apps":[{"key":"C:\\Windows\\System32\\RecordingApp.exe","startedAt":1717440000000}]}
///
/// Blocks until stdin closes.
///
/// An app counts as using the microphone while its registry entry has no end time
/// (LastUsedTimeStop stays 0 for as long as the mic is open); unpackaged apps must
/// additionally have their process running. A line is only written when it changes.
internal static class MicActivityMonitor
{
    /// Wait for registry writers that touch several values at once to finish first.
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(200);

    /// Cheap recheck that also notices a holder exiting, which triggers no registry change.
    private static readonly TimeSpan Recheck = TimeSpan.FromSeconds(30);

    private const string ConsentStorePath = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";
    private const string MicrophonePath = ConsentStorePath + @"\microphone";

    /// <summary>
    /// NAME reports subkeys created or deleted (apps appearing). LAST_SET reports value writes such
    /// as LastUsedTimeStop.
    /// </summary>
    private const int RegNotifyChangeName = 0x1;
    private const int RegNotifyChangeLastSet = 0x4;

    /// LastUsedTime* are FILETIMEs (100ns ticks since 1601); StartedAt is epoch milliseconds.
    private const long FileTimeUnixEpochMs = 11_644_473_600_000;

    /// <summary>
    /// Returns a Win32 error code directly rather than through SetLastError, so zero means success.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern int RegNotifyChangeKeyValue(
        SafeRegistryHandle hKey, bool bWatchSubtree, int dwNotifyFilter, SafeWaitHandle hEvent, bool fAsynchronous);

    /// One app using the microphone.
    /// <param name="Key">The store key — the app's executable path (unpackaged) or package family name.</param>
    /// <param name="StartedAt">Epoch milliseconds.</param>
    private record InUseApp(string Key, long StartedAt);

    public static void RunForever()
    {
        // Background so that this thread never keeps the process alive on its own.
        var watcher = new Thread(Watch) { IsBackground = true };
        watcher.Start();

        // Block on stdin; the host closes it when it no longer needs the monitor.
        using var stdin = Console.OpenStandardInput();
        var buf = new byte[256];
        while (stdin.Read(buf, 0, buf.Length) > 0) { }
        // Ends the process, and with it the watcher thread, once stdin reaches end of stream.
        Environment.Exit(0);
    }

    private static void Watch()
    {
        try
        {
            using var registryChanged = new AutoResetEvent(false);
            string? lastLine = null;

            while (true)
            {
                bool armed = false;
                // Opened afresh on each outer pass and disposed at its end, so a subkey created
                // after a wait is picked up on the next pass.
                using var microphone = Registry.CurrentUser.OpenSubKey(MicrophonePath);
                // A user who has never granted anything has no microphone subkey yet;
                // watch for it to be created instead.
                using var target = microphone ?? Registry.CurrentUser.OpenSubKey(ConsentStorePath)
                    ?? throw new InvalidOperationException("The privacy consent store does not exist");

                // With no microphone subkey this body runs once; after any consent-store change
                // control returns to the outer loop to reopen.
                do
                {
                    // Only rearm after the event fired. The notification is one-shot, so a
                    // timed-out wait leaves the earlier registration still pending.
                    if (!armed)
                    {
                        // Rearm before reading, so nothing written mid-read is missed.
                        var error = RegNotifyChangeKeyValue(target.Handle, true,
                            RegNotifyChangeName | RegNotifyChangeLastSet, registryChanged.SafeWaitHandle, true);
                        if (error != 0) throw new InvalidOperationException($"RegNotifyChangeKeyValue failed ({error})");
                        armed = true;
                    }

                    string line = JsonSerializer.Serialize(new
                    {
                        cmd = "mic-activity",
                        apps = (microphone is null ? [] : ReadInUse(microphone))
                            .Select(a => new { key = a.Key, startedAt = a.StartedAt }),
                    });
                    // Deduplication compares the serialized text, so the same apps listed in a
                    // different order count as a change.
                    if (line != lastLine)
                    {
                        lastLine = line;
                        Console.Out.WriteLine(line);
                        Console.Out.Flush();
                    }

                    // Without the subkey, wait for the consent store to change, then reopen.
                    if (registryChanged.WaitOne(microphone is null ? Timeout.InfiniteTimeSpan : Recheck))
                    {
                        armed = false;
                        // After a change, read only once the settle delay has passed, so values
                        // written together are seen together.
                        Thread.Sleep(Settle);
                    }
                }
                while (microphone is not null);
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("[MicActivityMonitor] " + e.Message);
            // Any failure ends the whole helper with exit code 1; the watcher never retries.
            Environment.Exit(1);
        }
    }

    private static List<InUseApp> ReadInUse(RegistryKey microphone)
    {
        var apps = new List<InUseApp>();

        foreach (var name in microphone.GetSubKeyNames())
        {
            using var app = microphone.OpenSubKey(name);
            if (app is null) continue;

            // Every other subkey is one packaged app. Only this name holds a further level of
            // per-executable subkeys.
            if (!name.Equals("NonPackaged", StringComparison.OrdinalIgnoreCase))
            {
                if (InUse(app) is { } hit) apps.Add(hit);
                continue;
            }

            // Unpackaged apps are keyed per executable path, with NTFS separators as '#'.
            foreach (var inner in app.GetSubKeyNames())
            {
                using var innerApp = app.OpenSubKey(inner);
                if (innerApp is null || InUse(innerApp) is not { } hit) continue;
                // Only the file name is compared, so any running process with the same name keeps
                // the entry listed.
                if (IsRunning(inner.Replace('#', '\\'))) apps.Add(hit);
            }
        }
        return apps;
    }

    /// True when a process with the executable's name is running.
    private static bool IsRunning(string exePath)
    {
        Process[] processes;
        try { processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)); }
        catch { return true; } // can't tell (permissions) — err toward in use

        // Handles are released right away; only the count is needed.
        foreach (var p in processes) p.Dispose();
        return processes.Length > 0;
    }

    private static InUseApp? InUse(RegistryKey key)
    {
        // LastUsedTimeStop of 0 means this holder currently has the microphone open.
        if (key.GetValue("LastUsedTimeStop") is not 0L) return null;

        // FILETIME ticks / 10,000 gives ms since 1601. For example, 133,619,136,000,000,000 ticks
        // → 13,361,913,600,000 − 11,644,473,600,000 = 1,717,440,000,000 epoch ms. A missing or
        // non-positive start means no entry.
        return key.GetValue("LastUsedTimeStart") is long start and > 0
            ? new InUseApp(key.Name[(key.Name.LastIndexOf('\\') + 1)..].Replace('#', '\\'),
                start / TimeSpan.TicksPerMillisecond - FileTimeUnixEpochMs)
            : null;
    }
}
