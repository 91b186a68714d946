// Stand-in for the Windows registry key handle off Windows (the framework's throws there): it holds the
// key's folder for the stand-in registry in stubs/Registry.cs.
using System.Runtime.InteropServices;

namespace Microsoft.Win32.SafeHandles;

public sealed class SafeRegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    internal SafeRegistryHandle(string folder) : base(ownsHandle: true) =>
        SetHandle(GCHandle.ToIntPtr(GCHandle.Alloc(folder)));

    internal static string FolderOf(IntPtr handle) => (string)GCHandle.FromIntPtr(handle).Target!;

    protected override bool ReleaseHandle()
    {
        GCHandle.FromIntPtr(handle).Free();
        return true;
    }
}
