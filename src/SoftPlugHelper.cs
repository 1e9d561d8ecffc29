/*
 * Serialises every call into a native powerline adapter library behind one lock and a shared usage
 * count. Init and Cleanup bracket all use: the first Init sets the library up, and the Cleanup
 * that takes the count from one to zero tears it down. ForceCleanup tears it down whatever the
 * count and briefly makes every queued query abort. Each query picks the 32-bit or 64-bit binding
 * by pointer size, copies native buffers into managed values and frees those buffers before the
 * lock is released. Every failure, native or managed, comes back as a SystemErrorCodes value
 * rather than an exception, and the DEBUG_OUT define keeps the _Write trace calls compiled in.
 */
#define DEBUG_OUT

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Fendavel.MSystemHlp.OS;
using Fendavel.MSystemHlp;

namespace MInfraIS2Agents.Helper
{
    /// <summary>
    /// Helper for our service environment
    /// </summary>
    public static class SoftPlugHelper
    {
        /// <summary>
        /// Single monitor for every member: Init, Cleanup, ForceCleanup and each native call all
        /// run under it. The native library is therefore never entered by two threads at once, and
        /// the usage count cannot change while a query is in progress.
        /// </summary>
        private static object _thisLock = new object();
        /// <summary>
        /// Number of Init calls not yet matched by Cleanup. Native setup runs on the step up from
        /// zero and teardown on the step back to zero, and every query refuses to run while it is
        /// zero.
        /// </summary>
        private static volatile int _instances = 0;
        /// <summary>
        /// Written by ForceCleanup outside the lock, hence volatile. While it is true, every query
        /// returns ERROR_OPERATION_ABORTED as soon as it gets the lock, so callers queued behind a
        /// long call drain without touching a library that is being torn down.
        /// </summary>
        private static volatile bool bForceExit = false;
        /// <summary>
        /// Initialize service environment
        /// </summary>
        /// <returns>success status</returns>
        public static SystemErrorCodes Init()
        {
            // Stays NO_ERROR when the library is already set up and only the count is raised.
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            lock (_thisLock)
            {
                try
                {
                    // Only the first user, with the count at zero or below, triggers native setup.
                    // Starting from 0, Init calls _InitEnv and leaves the count at 1; a second
                    // Init skips setup and leaves it at 2.
                    if (0 >= _instances)
                    {
                        retOp = _InitEnv();
                        // On a native setup failure the count is not raised, so the next Init
                        // attempts setup again from scratch.
                        if (SystemErrorCodes.NO_ERROR != retOp)
                            return retOp;
                    }
                    // The increment comes only after setup has succeeded, and an exception from
                    // _InitEnv jumps past it. This keeps the count equal to the number of users
                    // that actually have a live library.
                    _instances++;
                    // Trace only; the number shown is the count after the increment.
                    _Write(string.Format("{0} Instances: {1}", ms.SoftPlugErrors.SOFTPLUG_ERR_407, _instances));
                }
                catch (DllNotFoundException e)
                {
                    // The native binding is resolved on its first call. A missing library, a
                    // missing export or an image of the wrong bitness therefore surfaces here as
                    // an exception, and each is mapped to the matching Windows code.
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_061 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_061 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_061 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_061 + e.ToString());
                }
                catch (AccessViolationException e)
                {
                    // An access violation raised inside native setup is reported as
                    // ERROR_INVALID_FUNCTION rather than propagated to the caller.
                    retOp = SystemErrorCodes.ERROR_INVALID_FUNCTION;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_028 + e.ToString());
                }
                catch (ArgumentException e)
                {
                    // Only Init has a separate ArgumentException handler; it maps that case to
                    // ERROR_INVALID_PARAMETER.
                    retOp = SystemErrorCodes.ERROR_INVALID_PARAMETER;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_028 + e.ToString());
                }
                catch (Exception e)
                {
                    // Any other exception takes its code from Win32Error.GetLastError instead of a
                    // fixed value.
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_028 + e.ToString());
                }
            } // lock
            return retOp;
        }
        /// <summary>
        /// Cleanup service environment
        /// </summary>
        /// <param name="millisecondsTimeout"></param>
        /// <returns>success status</returns>
        public static SystemErrorCodes Cleanup(int millisecondsTimeout)
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            lock (_thisLock)
            {
                try
                {
                    // Cleanup without a matching Init is rejected with ERROR_INVALID_STATE and
                    // leaves the count untouched, so surplus calls cannot drive the count below
                    // zero.
                    if (0 >= _instances)
                    {
                        _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_408);
                        retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                        return retOp;
                    }
                    // Only the last user tears the library down. With a count of 2, Cleanup just
                    // lowers it to 1; the next Cleanup runs _CleanupEnv and then lowers the count
                    // to 0.
                    if (1 == _instances)
                    {
                        retOp = _CleanupEnv();
                        // If native teardown reports failure, the count stays at 1. The library is
                        // then still treated as live, and a later Cleanup can retry the teardown.
                        if (SystemErrorCodes.NO_ERROR != retOp)
                            return retOp;
                    }
                    _instances--;
                    // Logged after the decrement, so it shows the users still remaining, for
                    // example 1 after going down from 2.
                    _Write(string.Format("{0} Instances: {1}", ms.SoftPlugErrors.SOFTPLUG_ERR_409, _instances));
                }
                catch (DllNotFoundException e)
                {
                    // Uses the same exception-to-code mapping as Init, with cleanup message
                    // prefixes.
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_062 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_062 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_062 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_062 + e.ToString());
                }
                catch (AccessViolationException e)
                {
                    // There is no ArgumentException handler here, so that case falls through to
                    // the general handler below.
                    retOp = SystemErrorCodes.ERROR_INVALID_FUNCTION;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_029 + e.ToString());
                }
                catch (Exception e)
                {
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_029 + e.ToString());
                }
            } // lock
            return retOp;
        }

        /// <summary>
        /// Forced cleanup up of the environment
        /// </summary>
        /// <returns></returns>
        public static SystemErrorCodes ForceCleanup()
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;

            // Raised before waiting on the lock, so queries already queued behind the current
            // holder abort on entry instead of running. The current holder still finishes its
            // native call first.
            bForceExit = true;

            lock (_thisLock)
            {
                try
                {
                    // Nothing is torn down when no Init is outstanding, and the flag is still
                    // cleared at the end.
                    if (0 >= _instances)
                    {
                        _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_408);
                        retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                    }
                    else
                    {
                        // Tears down regardless of the count. With 3 outstanding Inits, the
                        // library is released at once and the count set to 0, so those users'
                        // later Cleanup calls get ERROR_INVALID_STATE.
                        retOp = _CleanupEnv();
                        if (SystemErrorCodes.NO_ERROR == retOp)
                        {
                            // Only a successful teardown resets the count. On failure the count
                            // keeps its value and the library still counts as live.
                            _instances = 0;
                            _Write(string.Format("{0} Instances: {1}", ms.SoftPlugErrors.SOFTPLUG_ERR_409, _instances));
                        }
                    }
                }
                catch (DllNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_062 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_062 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_062 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_062 + e.ToString());
                }
                catch (AccessViolationException e)
                {
                    retOp = SystemErrorCodes.ERROR_INVALID_FUNCTION;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_029 + e.ToString());
                }
                catch (Exception e)
                {
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_029 + e.ToString());
                }
            } // lock

            // Cleared after the lock is released, so calls arriving later are no longer aborted.
            // After a successful forced cleanup they instead fail with ERROR_INVALID_STATE until
            // Init runs again.
            bForceExit = false;

            return retOp;
        }

        #region private environment
        /// <summary>
        /// Calls the native initialiser matching the process bitness and turns a zero result into
        /// ERROR_DLL_INIT_FAILED. Exceptions from the call are not caught here; they reach Init's
        /// handlers.
        /// </summary>
        private static SystemErrorCodes _InitEnv()
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;

            int result = 0;
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one. This test therefore
            // selects LeaAdapter or LeaAdapter64, so the native image of the matching bitness is
            // loaded.
            if (IntPtr.Size < 8)
                result = LeaAdapter.LEAInitialize();
            else
                result = LeaAdapter64.LEAInitialize();
            // Zero from the native call means failure; any other value is taken as success.
            if (0 == result)
            {
                retOp = SystemErrorCodes.ERROR_DLL_INIT_FAILED;
                _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_406);
            }
            return retOp;
        }
        /// <summary>
        /// Mirror of _InitEnv for teardown. A zero result becomes ERROR_CAN_NOT_COMPLETE, and on
        /// that code both Cleanup and ForceCleanup leave the count unchanged.
        /// </summary>
        private static SystemErrorCodes _CleanupEnv()
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;

            int result = 0;
            if (IntPtr.Size < 8)
                result = LeaAdapter.LEACleanup();
            else
                result = LeaAdapter64.LEACleanup();
            if (0 == result)
            {
                retOp = SystemErrorCodes.ERROR_CAN_NOT_COMPLETE;
                _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_414);
            }
            return retOp;
        }
        #endregion

        /// <summary>
        /// Get a string-encoded version of this agent.
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static SystemErrorCodes StringVersion(out string version)
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            // Stays empty unless the native call returns a positive result and a non-null pointer.
            version = string.Empty;

            lock (_thisLock)
            {
                // The same two guards open every query, both before any native call. A forced
                // cleanup in progress aborts the call, and a library with no outstanding Init
                // gives ERROR_INVALID_STATE.
                if (bForceExit)
                {
                    retOp = SystemErrorCodes.ERROR_OPERATION_ABORTED;
                    return retOp;
                }

                // Queries test for exactly zero, while Init and Cleanup test for zero or below.
                // This comes to the same thing, because nothing here lowers the count below zero.
                if (0 == _instances)
                {
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_405);
                    retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                    return retOp;
                }
                // Receives a native-allocated ANSI string. It stays zero until the call fills it,
                // so the finally block frees only a real buffer.
                IntPtr ptr = IntPtr.Zero;

                int result = 0;
                try
                {
                    if (IntPtr.Size < 8)
                        result = LeaAdapter.LEAGetStringVersion(ref ptr);
                    else
                        result = LeaAdapter64.LEAGetStringVersion(ref ptr);
                    // A positive result with a null pointer leaves version empty and the code at
                    // NO_ERROR.
                    if (0 < result)
                    {
                        // PtrToStringAnsi copies the bytes up to the first null into a managed
                        // string, so the native buffer can be freed straight afterwards.
                        if (IntPtr.Zero != ptr)
                            version = Marshal.PtrToStringAnsi(ptr);
                    }
                }
                catch (DllNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_041 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_041 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_041 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_041 + e.ToString());
                }
                catch (AccessViolationException e)
                {
                    retOp = SystemErrorCodes.ERROR_INVALID_FUNCTION;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_030 + e.ToString());
                }
                catch (Exception e)
                {
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_030 + e.ToString());
                }
                finally
                {
                    // Runs on every path, including when the conversion threw. The returned buffer
                    // is released here with FreeHGlobal, so this method owns it once the call
                    // returns.
                    if (IntPtr.Zero != ptr)
                        Marshal.FreeHGlobal(ptr);
                }
            } // lock

            return retOp;
        }

        /// <summary>
        /// Get an integer encoded version of this agent
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static SystemErrorCodes Version(out int version)
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            // -1 marks "no value". It remains when the guards reject the call or the native call
            // throws.
            version = -1;

            lock (_thisLock)
            {
                if (bForceExit)
                {
                    retOp = SystemErrorCodes.ERROR_OPERATION_ABORTED;
                    return retOp;
                }

                if (0 == _instances)
                {
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_410);
                    retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                    return retOp;
                }

                try
                {
                    // The native function returns the version directly, with no status, so
                    // whatever integer it gives is passed through unchanged.
                    if (IntPtr.Size < 8)
                        version = LeaAdapter.LEAGetVersion();
                    else
                        version = LeaAdapter64.LEAGetVersion();
                }
                catch (DllNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_048 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_048 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_048 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_048 + e.ToString());
                }
                catch (Exception e)
                {
                    retOp = Win32Error.GetLastError();
                    // Unexpected exceptions are logged under a different message prefix from the
                    // loading failures above.
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_049 + e.ToString());
                }
            } // lock

            return retOp;
        }

        /// <summary>
        /// Get a list of local LEA ethernet devices.
        /// </summary>
        /// <param name="devices"></param>
        /// <returns></returns>
        public static SystemErrorCodes EthernetDevices(out List<LEAEthernetDevice> devices)
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            // Created before the guards, so callers always receive a non-null list, which is empty
            // on any early return.
            devices = new List<LEAEthernetDevice>();

            lock (_thisLock)
            {
                if (bForceExit)
                {
                    retOp = SystemErrorCodes.ERROR_OPERATION_ABORTED;
                    return retOp;
                }

                if (0 == _instances)
                {
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_412);
                    retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                    return retOp;
                }

                IntPtr ptr = IntPtr.Zero;

                try
                {
                    // Set by the native call to the number of structures in the returned block.
                    UInt64 count = 0;
                    int result = 0;
                    if (IntPtr.Size < 8)
                        result = LeaAdapter.LEAGetLocalDevices(ref ptr, ref count);
                    else
                        result = LeaAdapter64.LEAGetLocalDevices(ref ptr, ref count);
                    // A non-positive result, a null block or a zero count each return NO_ERROR
                    // with the list still empty. UInt64.MinValue is 0, so the third test matches
                    // only a count of zero.
                    if (0 >= result)
                        return retOp;
                    if (IntPtr.Zero == ptr)
                        return retOp;
                    if (UInt64.MinValue >= count)
                        return retOp;
                    // A separate cursor is used so that ptr keeps the start of the block for
                    // FreeHGlobal in finally.
                    IntPtr cursor = ptr;
                    // Walks a contiguous array, where element i sits at ptr plus i times
                    // SizeOf(LEAEthernetDevice). If that size were 40 bytes and count were 3,
                    // reads would happen at offsets 0, 40 and 80.
                    for (UInt64 i = 0; i < count; i++)
                    {
                        // PtrToStructure copies every field into a new managed object, including
                        // marshalled strings, so the native element can be destroyed afterwards.
                        LEAEthernetDevice device = (LEAEthernetDevice)Marshal.PtrToStructure(cursor, typeof(LEAEthernetDevice));
                        devices.Add(device);
                        // DestroyStructure releases memory owned by the element's reference fields
                        // before the block itself is freed. The managed copy added above is
                        // unaffected.
                        Marshal.DestroyStructure(cursor, typeof(LEAEthernetDevice));
                        cursor = new IntPtr(cursor.ToInt64() + Marshal.SizeOf(typeof(LEAEthernetDevice)));
                    }
                }
                catch (DllNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_055 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_055 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_055 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_055 + e.ToString());
                }
                catch (Exception e)
                {
                    // Devices copied before an exception stay in the list, because the list was
                    // handed to the caller before the loop began.
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_056 + e.ToString());
                }
                finally
                {
                    // The block is freed once, here, after the per-element cleanup. This also
                    // happens on the early returns inside try, since finally still runs.
                    if (IntPtr.Zero != ptr)
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                }
            } // lock

            return retOp;
        }

        /// <summary>
        /// Get a list of plc mac addresses
        /// </summary>
        /// <param name="ethernetMac"></param>
        /// <param name="localOnly"></param>
        /// <param name="plcMacs"></param>
        /// <returns></returns>
        public static SystemErrorCodes PlcMac(string ethernetMac, bool localOnly, out List<string> plcMacs)
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            // Created before the guards, so the caller always receives a non-null list.
            plcMacs = new List<string>();

            lock (_thisLock)
            {
                if (bForceExit)
                {
                    retOp = SystemErrorCodes.ERROR_OPERATION_ABORTED;
                    return retOp;
                }

                if (0 == _instances)
                {
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_415);
                    retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                    return retOp;
                }

                IntPtr ptr = IntPtr.Zero;

                try
                {
                    UInt64 count = 0;
                    int result = 0;
                    // ethernetMac and localOnly are passed to the native query unchanged.
                    if (IntPtr.Size < 8)
                        result = LeaAdapter.LEAGetPlcMacAddresses(ethernetMac, localOnly, ref ptr, ref count);
                    else
                        result = LeaAdapter64.LEAGetPlcMacAddresses(ethernetMac, localOnly, ref ptr, ref count);
                    // A non-positive result, a null array or a zero count each return NO_ERROR
                    // with no addresses.
                    if (0 >= result)
                        return retOp;
                    if (IntPtr.Zero == ptr)
                        return retOp;
                    if (UInt64.MinValue >= count)
                        return retOp;
                    // The block is an array of pointers, one per string, so the cursor steps by
                    // IntPtr.Size. Three entries in a 64-bit process are read at offsets 0, 8 and
                    // 16; in a 32-bit process, at 0, 4 and 8.
                    IntPtr cursor = ptr;
                    for (UInt64 i = 0; i < count; i++)
                    {
                        // Reads the string pointer stored at the cursor; the next line then copies
                        // the ANSI text it points to.
                        IntPtr macPtr = Marshal.ReadIntPtr(cursor, 0);
                        string mac = Marshal.PtrToStringAnsi(macPtr);
                        plcMacs.Add(mac);
                        // Each string buffer is freed as soon as it has been copied; the pointer
                        // array itself is freed in finally.
                        Marshal.FreeHGlobal(macPtr);
                        cursor = new IntPtr(cursor.ToInt64() + IntPtr.Size);
                    }
                }
                catch (DllNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_057 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_057 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_057 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_057 + e.ToString());
                }
                catch (Exception e)
                {
                    // Addresses copied before an exception remain in plcMacs.
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_058 + e.ToString());
                }
                finally
                {
                    if (IntPtr.Zero != ptr)
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                }
            } // lock

            return retOp;
        }

        /// <summary>
        /// Read plc version information
        /// </summary>
        /// <param name="ethernetMac"></param>
        /// <param name="plcMac"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static SystemErrorCodes ReadVersion(string ethernetMac, string plcMac, out LEAPlcVersion version)
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            // Stays null unless the native call returns a positive result and a non-null structure
            // pointer.
            version = null;

            lock (_thisLock)
            {
                if (bForceExit)
                {
                    retOp = SystemErrorCodes.ERROR_OPERATION_ABORTED;
                    return retOp;
                }

                if (0 == _instances)
                {
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_418);
                    retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                    return retOp;
                }

                IntPtr ptr = IntPtr.Zero;

                try
                {
                    int result = 0;
                    if (IntPtr.Size < 8)
                        result = LeaAdapter.LEAGetPlcVersionInformation(ethernetMac, plcMac, ref ptr);
                    else
                        result = LeaAdapter64.LEAGetPlcVersionInformation(ethernetMac, plcMac, ref ptr);

                    // A non-positive result or a null pointer returns NO_ERROR with version still
                    // null. Callers therefore have to check for null as well as the code.
                    if (0 >= result)
                        return retOp;
                    if (IntPtr.Zero == ptr)
                        return retOp;

                    // Copies the native structure into a new managed LEAPlcVersion, which stays
                    // valid after the native memory is released below.
                    version = (LEAPlcVersion)Marshal.PtrToStructure(ptr, typeof(LEAPlcVersion));
                }
                catch (DllNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_068 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_068 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_068 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_068 + e.ToString());
                }
                catch (Exception e)
                {
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_069 + e.ToString());
                }
                finally
                {
                    if (IntPtr.Zero != ptr)
                    {
                        // Destroyed before freeing, so memory held by the structure's reference
                        // fields is released too. This runs even when the copy threw.
                        Marshal.DestroyStructure(ptr, typeof(LEAPlcVersion));

                        Marshal.FreeHGlobal(ptr);
                    }
                }
            } // lock

            return retOp;
        }

        /// <summary>
        /// Read plc Info
        /// </summary>
        /// <param name="ethernetMac"></param>
        /// <param name="plcMac"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        public static SystemErrorCodes ReadInfo(string ethernetMac, string plcMac, out LEAPlcInfo info)
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            // Stays null unless the native call returns a positive result and a non-null pointer.
            info = null;

            lock (_thisLock)
            {
                if (bForceExit)
                {
                    retOp = SystemErrorCodes.ERROR_OPERATION_ABORTED;
                    return retOp;
                }

                if (0 == _instances)
                {
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_419);
                    retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                    return retOp;
                }

                IntPtr ptr = IntPtr.Zero;

                try
                {
                    int result = 0;
                    if (IntPtr.Size < 8)
                        result = LeaAdapter.LEAGetPlcInfoInformation(ethernetMac, plcMac, ref ptr);
                    else
                        result = LeaAdapter64.LEAGetPlcInfoInformation(ethernetMac, plcMac, ref ptr);
                    if (0 >= result)
                        return retOp;
                    // Unlike ReadVersion, a null pointer here just skips the copy rather than
                    // returning early. Both paths leave info null and the code at NO_ERROR.
                    if (IntPtr.Zero != ptr)
                    {
                        info = (LEAPlcInfo)Marshal.PtrToStructure(ptr, typeof(LEAPlcInfo));
                    }
                }
                catch (DllNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_070 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_070 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_070 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_070 + e.ToString());
                }
                catch (Exception e)
                {
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_071 + e.ToString());
                }
                finally
                {
                    if (IntPtr.Zero != ptr)
                    {
                        // Same release order as ReadVersion: nested fields first, then the block.
                        Marshal.DestroyStructure(ptr, typeof(LEAPlcInfo));

                        Marshal.FreeHGlobal(ptr);
                    }
                }
            } // lock

            return retOp;
        }

        /// <summary>
        /// Read plc information
        /// </summary>
        /// <param name="ethernetMac"></param>
        /// <param name="plcMac"></param>
        /// <param name="phyRates"></param>
        /// <returns></returns>
        public static SystemErrorCodes ReadPhyRates(string ethernetMac, string plcMac, out List<LEAPlcPhyRate> phyRates)
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            // Created before the guards, so the caller always receives a non-null list.
            phyRates = new List<LEAPlcPhyRate>();

            lock (_thisLock)
            {
                if (bForceExit)
                {
                    retOp = SystemErrorCodes.ERROR_OPERATION_ABORTED;
                    return retOp;
                }

                if (0 == _instances)
                {
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_420);
                    retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                    return retOp;
                }

                IntPtr ptr = IntPtr.Zero;

                try
                {
                    UInt64 count = 0;
                    int result = 0;
                    if (IntPtr.Size < 8)
                        result = LeaAdapter.LEAGetPlcPhyRateInformation(ethernetMac, plcMac, ref ptr, ref count);
                    else
                        result = LeaAdapter64.LEAGetPlcPhyRateInformation(ethernetMac, plcMac, ref ptr, ref count);
                    if (0 >= result)
                        return retOp;
                    if (IntPtr.Zero == ptr)
                        return retOp;
                    if (UInt64.MinValue >= count)
                        return retOp;
                    // Same contiguous-array walk as EthernetDevices, stepping by the marshalled
                    // size of LEAPlcPhyRate for each element.
                    IntPtr cursor = ptr;
                    for (UInt64 i = 0; i < count; i++)
                    {
                        LEAPlcPhyRate phyRate = (LEAPlcPhyRate)Marshal.PtrToStructure(cursor, typeof(LEAPlcPhyRate));
                        phyRates.Add(phyRate);
                        // Frees the element's nested native fields once the managed copy has been
                        // added to the list.
                        Marshal.DestroyStructure(cursor, typeof(LEAPlcPhyRate));
                        cursor = new IntPtr(cursor.ToInt64() + Marshal.SizeOf(typeof(LEAPlcPhyRate)));
                    }
                }
                catch (DllNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_072 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_072 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_072 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_072 + e.ToString());
                }
                catch (Exception e)
                {
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_073 + e.ToString());
                }
                finally
                {
                    if (IntPtr.Zero != ptr)
                    {
                        // Only the outer block is freed here; each element's fields were already
                        // released inside the loop.
                        Marshal.FreeHGlobal(ptr);
                    }
                }
            } // lock

            return retOp;
        }

        #region internal utility
        /// <summary>
        /// Passes resolve to the native path routine and copies the ANSI string it returns into
        /// resolved. It uses the same guards, lock and buffer release as the public queries, and is
        /// visible only inside this assembly.
        /// </summary>
        internal static SystemErrorCodes _CleanPath(string resolve, out string resolved)
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            resolved = string.Empty;

            lock (_thisLock)
            {
                if (bForceExit)
                {
                    retOp = SystemErrorCodes.ERROR_OPERATION_ABORTED;
                    return retOp;
                }

                if (0 == _instances)
                {
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_421);
                    retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                    return retOp;
                }

                IntPtr ptr = IntPtr.Zero;

                try
                {
                    int result = 0;
                    if (IntPtr.Size < 8)
                        result = LeaAdapter.LEACleanPath(resolve, ref ptr);
                    else
                        result = LeaAdapter64.LEACleanPath(resolve, ref ptr);
                    // A non-positive result leaves resolved empty with NO_ERROR, as does a null
                    // pointer below.
                    if (0 >= result)
                        return retOp;
                    if (IntPtr.Zero != ptr)
                    {
                        resolved = Marshal.PtrToStringAnsi(ptr);
                    }
                }
                catch (DllNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_074 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_074 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_074 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_074 + e.ToString());
                }
                catch (Exception e)
                {
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_075 + e.ToString());
                }
                finally
                {
                    if (IntPtr.Zero != ptr)
                    {
                        // Freed whether or not the string conversion succeeded.
                        Marshal.FreeHGlobal(ptr);
                    }
                }
            } // lock

            return retOp;
        }
        #endregion

        /// <summary>
        /// Reboot a plc
        /// </summary>
        /// <param name="ethernetMac"></param>
        /// <param name="plcMac"></param>
        /// <param name="bOk"></param>
        /// <returns></returns>
        public static SystemErrorCodes Reboot(string ethernetMac, string plcMac, out bool bOk)
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            // bOk carries the native outcome, while retOp says whether the call could be made at
            // all. A refused reboot therefore gives NO_ERROR with bOk false.
            bOk = false;

            lock (_thisLock)
            {
                if (bForceExit)
                {
                    retOp = SystemErrorCodes.ERROR_OPERATION_ABORTED;
                    return retOp;
                }

                if (0 == _instances)
                {
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_416);
                    retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                    return retOp;
                }

                try
                {
                    int result = 0;
                    if (IntPtr.Size < 8)
                        result = LeaAdapter.LEARebootWithPlcMac(ethernetMac, plcMac);
                    else
                        result = LeaAdapter64.LEARebootWithPlcMac(ethernetMac, plcMac);
                    // Any positive native result counts as success; zero or a negative value
                    // leaves bOk false.
                    bOk = (0 < result);
                }
                catch (DllNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_059 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_059 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_059 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_059 + e.ToString());
                }
                catch (Exception e)
                {
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_060 + e.ToString());
                }
            }
            return retOp;
        }


        /// <summary>
        /// Reset a plc to factory defaults
        /// </summary>
        /// <param name="ethernetMac"></param>
        /// <param name="plcMac"></param>
        /// <param name="bOk"></param>
        /// <returns></returns>
        public static SystemErrorCodes ResetFactory(string ethernetMac, string plcMac, out bool bOk)
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            // Same split as Reboot: the code reports whether the call ran, and bOk reports whether
            // the reset was accepted.
            bOk = false;

            lock (_thisLock)
            {
                if (bForceExit)
                {
                    retOp = SystemErrorCodes.ERROR_OPERATION_ABORTED;
                    return retOp;
                }

                if (0 == _instances)
                {
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_417);
                    retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                    return retOp;
                }

                try
                {
                    int result = 0;
                    if (IntPtr.Size < 8)
                        result = LeaAdapter.LEAResetWithPlcMac(ethernetMac, plcMac);
                    else
                        result = LeaAdapter64.LEAResetWithPlcMac(ethernetMac, plcMac);
                    // Only a positive native result sets bOk.
                    bOk = (0 < result);
                }
                catch (DllNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_063 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_063 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_063 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_063 + e.ToString());
                }
                catch (Exception e)
                {
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_064 + e.ToString());
                }
            }
            return retOp;
        }

        /// <summary>
        /// Upgrade a plc
        /// </summary>
        /// <param name="firmware"></param>
        /// <param name="pib"></param>
        /// <param name="ethernetMac"></param>
        /// <param name="plcMac"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static SystemErrorCodes Upgrade(string firmware, string pib, string ethernetMac, string plcMac, out UpgradeResult result)
        {
            SystemErrorCodes retOp = SystemErrorCodes.NO_ERROR;
            // UnknownError is the value left on every early return and on every exception path.
            result = UpgradeResult.UnknownError;

            lock (_thisLock)
            {
                if (bForceExit)
                {
                    retOp = SystemErrorCodes.ERROR_OPERATION_ABORTED;
                    return retOp;
                }

                if (0 == _instances)
                {
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_413);
                    retOp = SystemErrorCodes.ERROR_INVALID_STATE;
                    return retOp;
                }

                // The lock is held for the whole native upgrade, so every other call, including
                // Cleanup, waits until it returns. ForceCleanup can only raise its abort flag in
                // the meantime.
                try
                {
                    int op = 0;
                    // result is passed by ref so that the native call can write its own outcome
                    // into it.
                    if (IntPtr.Size < 8)
                        op = LeaAdapter.LEAUpgradeWithPlcMac(firmware, pib, ethernetMac, plcMac, ref result);
                    else
                        op = LeaAdapter64.LEAUpgradeWithPlcMac(firmware, pib, ethernetMac, plcMac, ref result);
                    // A zero return replaces whatever the native call wrote into result with
                    // UnknownError. Any non-zero return keeps the value it wrote.
                    if (0 == op)
                        result = UpgradeResult.UnknownError;
                }
                catch (DllNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_DLL_NOT_FOUND;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_065 + e.ToString());
                }
                catch (EntryPointNotFoundException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_DLL_ENTRYPOINT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_065 + e.ToString());
                }
                catch (BadImageFormatException e)
                {
                    retOp = SystemErrorCodes.ERROR_BAD_FORMAT;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_065 + e.ToString());
                }
                catch (OutOfMemoryException e)
                {
                    retOp = SystemErrorCodes.ERROR_NOT_ENOUGH_MEMORY;
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_065 + e.ToString());
                }
                catch (Exception e)
                {
                    retOp = Win32Error.GetLastError();
                    _Write(ms.SoftPlugErrors.SOFTPLUG_ERR_066 + e.ToString());
                }
            } // lock

            return retOp;
        }

        /// <summary>
        /// ConditionalAttribute removes each call, including the evaluation of its argument, from
        /// code compiled without DEBUG_OUT. The #define at the top keeps every call here, so string
        /// formatting and e.ToString() run.
        /// </summary>
        [Conditional("DEBUG_OUT")]
        private static void _Write(string text)
        {
            // Every trace line is prefixed with SOFTPLUG_ERR_411 before it is handed to
            // OutputHelper.
            OutputHelper.WriteLine(ms.SoftPlugErrors.SOFTPLUG_ERR_411 + text);
        }

    }
}
