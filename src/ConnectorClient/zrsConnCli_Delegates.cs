/*
 * Declares the stdcall callback signatures through which the native connector library reports
 * variable changes, session aborts and log messages.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Scada.WebEngine.ConnectorClient {

    internal class NativeFunctionsDelegates {
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public delegate void OnBulkChange(string szVariableName, ulong ullStatus,
            FILETIME cTimestamp, byte bDataType, double dDataDouble, string szDataString);
        /// <summary>
        /// ConnectionContext ignores this pointer and clears its own session id.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnSessionAbort(IntPtr pSessionId);
        /// <summary>
        /// ConnectionContext logs a message as an error when bit 1 of the level is set, otherwise
        /// as debug.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Auto)]
        public delegate void OnLogMessage(string szMessage, short eLevel);
    }
}
