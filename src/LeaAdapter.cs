/*
 * P/Invoke declarations of the native powerline adapter library. Every buffer and string that the
 * library hands back is the caller's to free with Marshal.FreeHGlobal or Marshal.DestroyStructure.
 */
using System;
using System.Runtime.InteropServices;

namespace MInfraIS2Agents.Helper
{
    /// <summary>
    /// Bindings of the 32-bit native library
    /// </summary>
    internal static class LeaAdapter
    {
        /// <summary>
        /// Given without an extension, so the runtime's native library probing adds the platform's
        /// prefix and suffix, e.g. LeaAdapter.dll on Windows or libLeaAdapter.so on Linux.
        /// </summary>
        private const string Library = "LeaAdapter";

        /// <summary>
        /// Every entry point in this class and its twin uses the C calling convention and passes
        /// string arguments as narrow ANSI char pointers.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAInitialize();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEACleanup();

        /// <summary>
        /// version receives a pointer to text the library allocated, which the caller has to copy
        /// out before freeing it.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetStringVersion(ref IntPtr version);

        /// <summary>
        /// Takes no out parameter, so what it reports comes back in the returned int; the helper's
        /// Version output is packed as (major&lt;&lt;16)|(minor&lt;&lt;8)|patch.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetVersion();

        /// <summary>
        /// devices receives one block of count consecutive LEAEthernetDevice records; each record
        /// is two string pointers, so the stride is 8 bytes in a 32-bit process and 16 in a 64-bit
        /// one. count is 64-bit in both bindings.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetLocalDevices(ref IntPtr devices, ref UInt64 count);

        /// <summary>
        /// localOnly is marshaled as a 4-byte Win32 BOOL, not a single byte; with true the sample
        /// network yields only the local PLC instead of all three.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetPlcMacAddresses(string ethernetMac, [MarshalAs(UnmanagedType.Bool)] bool localOnly, ref IntPtr plcMacs, ref UInt64 count);

        /// <summary>
        /// version, and info in the next call, receive a pointer to one record laid out like
        /// LEAPlcVersion or LEAPlcInfo, two string pointers each.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetPlcVersionInformation(string ethernetMac, string plcMac, ref IntPtr version);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetPlcInfoInformation(string ethernetMac, string plcMac, ref IntPtr info);

        /// <summary>
        /// Each LEAPlcPhyRate record is a string pointer followed by two ints, so the stride is 12
        /// bytes in a 32-bit process and 16 in a 64-bit one.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetPlcPhyRateInformation(string ethernetMac, string plcMac, ref IntPtr phyRates, ref UInt64 count);

        /// <summary>
        /// resolved receives the normalized path: /fw//new/./old/../plc.nvm becomes
        /// /fw/new/plc.nvm, with the empty and . segments dropped and old/.. folded away.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEACleanPath(string resolve, ref IntPtr resolved);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEARebootWithPlcMac(string ethernetMac, string plcMac);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAResetWithPlcMac(string ethernetMac, string plcMac);

        /// <summary>
        /// UpgradeResult is int-sized, so result goes over as a pointer to a 4-byte int that the
        /// library fills; the returned status and this outcome are separate, and in the helper's
        /// tests a missing pib file gives NO_ERROR with UnknownError.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAUpgradeWithPlcMac(string firmware, string pib, string ethernetMac, string plcMac, ref UpgradeResult result);
    }

    /// <summary>
    /// Bindings of the 64-bit native library
    /// </summary>
    internal static class LeaAdapter64
    {
        /// <summary>
        /// Same entry points under the 64-bit library's name. A 32-bit library cannot load into a
        /// 64-bit process, so the class used has to match the process bitness, and each signature
        /// here must stay identical to its twin in LeaAdapter.
        /// </summary>
        private const string Library = "LeaAdapter64";

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAInitialize();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEACleanup();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetStringVersion(ref IntPtr version);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetVersion();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetLocalDevices(ref IntPtr devices, ref UInt64 count);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetPlcMacAddresses(string ethernetMac, [MarshalAs(UnmanagedType.Bool)] bool localOnly, ref IntPtr plcMacs, ref UInt64 count);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetPlcVersionInformation(string ethernetMac, string plcMac, ref IntPtr version);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetPlcInfoInformation(string ethernetMac, string plcMac, ref IntPtr info);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAGetPlcPhyRateInformation(string ethernetMac, string plcMac, ref IntPtr phyRates, ref UInt64 count);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEACleanPath(string resolve, ref IntPtr resolved);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEARebootWithPlcMac(string ethernetMac, string plcMac);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAResetWithPlcMac(string ethernetMac, string plcMac);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int LEAUpgradeWithPlcMac(string firmware, string pib, string ethernetMac, string plcMac, ref UpgradeResult result);
    }
}
