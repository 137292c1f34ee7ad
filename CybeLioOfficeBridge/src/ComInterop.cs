using System.Runtime.InteropServices;

namespace CybeLio.OfficeBridge;

/// <summary>COM's running-object lookup: the instance of an Office app that is already running.</summary>
internal static class ComInterop
{
    /// <summary>The running instance registered for progId, or null when none runs (or progId is unknown).</summary>
    public static object? GetActiveObject(string progId)
    {
        if (CLSIDFromProgID(progId, out Guid clsid) < 0) return null;
        return GetActiveObject(ref clsid, IntPtr.Zero, out object? active) < 0 ? null : active;
    }

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object? active);
}
