/*
 * The parts of the maker's helper library (Fendavel.MSystemHlp) that SoftPlugHelper uses. No
 * registry serves that library, so these members are written here from their callers.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Fendavel.MSystemHlp.OS
{
    /// <summary>
    /// Windows system error codes, with their Windows values
    /// </summary>
    public enum SystemErrorCodes
    {
        NO_ERROR = 0,
        ERROR_INVALID_FUNCTION = 1,
        ERROR_NOT_ENOUGH_MEMORY = 8,
        ERROR_BAD_FORMAT = 11,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_BAD_DLL_ENTRYPOINT = 609,
        ERROR_OPERATION_ABORTED = 995,
        ERROR_CAN_NOT_COMPLETE = 1003,
        ERROR_DLL_INIT_FAILED = 1114,
        ERROR_DLL_NOT_FOUND = 1157,
        ERROR_INVALID_STATE = 5023,
    }

    public static class Win32Error
    {
        /// <summary>
        /// The calling thread's last native error code
        /// </summary>
        public static SystemErrorCodes GetLastError()
        {
            return (SystemErrorCodes)Marshal.GetLastWin32Error();
        }
    }
}

namespace Fendavel.MSystemHlp
{
    public static class OutputHelper
    {
        /// <summary>
        /// Writes one trace line
        /// </summary>
        public static void WriteLine(string text)
        {
            Trace.WriteLine(text);
        }
    }
}
