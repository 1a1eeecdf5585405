/*
 * Declares the Win32 calls that Implementation and VendorInfo rely on: loading a vendor driver
 * DLL, looking up its functions, freeing it, and reading INI values.
 */
namespace Dorvodor.Rp1210Api
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// The KERNEL32 functions through which an RP1210 client finds and loads the vendors' drivers.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("KERNEL32", EntryPoint = "LoadLibraryA", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern IntPtr LoadLibrary(string fileName);

        [DllImport("KERNEL32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        internal static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [DllImport("KERNEL32")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// With a bare file name such as rp121032.ini, Windows looks for the INI in the Windows
        /// folder; a value longer than size characters comes back cut short.
        /// </summary>
        [DllImport("KERNEL32", EntryPoint = "GetPrivateProfileStringA", CharSet = CharSet.Ansi)]
        internal static extern uint GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder returnedString, uint size, string fileName);
    }
}
