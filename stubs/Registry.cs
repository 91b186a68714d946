// Stand-in for the Windows registry off Windows, with only what the helper calls. HKEY_CURRENT_USER is the
// folder that the environment variable HKCU_DIR names: a key is a folder, a value a file holding its number.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser =
        new("HKEY_CURRENT_USER", Environment.GetEnvironmentVariable("HKCU_DIR") ?? "");

    /// Kept in a field so the delegate outlives the native side's pointer to it.
    private static readonly NotifyHandler Handler = Notify;

    static Registry() => RegisterNotifyHandler(Handler);

    private delegate int NotifyHandler(IntPtr hKey, bool bWatchSubtree, int dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);

    /// stubs/advapi32.c hands each RegNotifyChangeKeyValue to the handler registered here.
    [DllImport("advapi32.dll")]
    private static extern void RegisterNotifyHandler(NotifyHandler handler);

    /// Sets the caller's event at the first change under the key's folder, then stops watching:
    /// one-shot, as on Windows.
    private static int Notify(IntPtr hKey, bool bWatchSubtree, int dwNotifyFilter, IntPtr hEvent, bool fAsynchronous)
    {
        var watcher = new FileSystemWatcher(SafeRegistryHandle.FolderOf(hKey)) { IncludeSubdirectories = bWatchSubtree };
        var fired = 0;
        void Changed(object sender, FileSystemEventArgs e)
        {
            if (Interlocked.Exchange(ref fired, 1) == 1) return;
            new EventWaitHandle(false, EventResetMode.AutoReset)
                { SafeWaitHandle = new SafeWaitHandle(hEvent, ownsHandle: false) }.Set();
            watcher.Dispose();
        }
        watcher.Created += Changed;
        watcher.Changed += Changed;
        watcher.Deleted += Changed;
        watcher.Renamed += Changed;
        watcher.EnableRaisingEvents = true;
        return 0;
    }
}

public sealed class RegistryKey : IDisposable
{
    private readonly string _folder;

    internal RegistryKey(string name, string folder)
    {
        Name = name;
        _folder = folder;
        Handle = new SafeRegistryHandle(folder);
    }

    /// The full path, as Windows forms it: HKEY_CURRENT_USER\Software\...
    public string Name { get; }

    public SafeRegistryHandle Handle { get; }

    public RegistryKey? OpenSubKey(string name)
    {
        var folder = Path.Combine([_folder, .. name.Split('\\')]);
        return Directory.Exists(folder) ? new RegistryKey(Name + "\\" + name, folder) : null;
    }

    /// Sorted, as the registry keeps its subkeys.
    public string[] GetSubKeyNames() =>
        Directory.GetDirectories(_folder).Select(d => Path.GetFileName(d)).Order(StringComparer.OrdinalIgnoreCase).ToArray();

    /// A number boxed as long, as a QWORD value reads.
    public object? GetValue(string name)
    {
        var file = Path.Combine(_folder, name);
        return File.Exists(file) ? long.Parse(File.ReadAllText(file)) : null;
    }

    public void Dispose() => Handle.Dispose();
}
