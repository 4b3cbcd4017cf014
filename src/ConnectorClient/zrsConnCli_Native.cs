using System;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Runtime.InteropServices;

namespace Scada.WebEngine.ConnectorClient
    {
    /// <summary>
    /// Implementation of INativeFunctions
    /// </summary>
    internal class NativeFunctions : INativeFunctions {

        /// <summary>
        /// Needed for login verification
        /// </summary>
        internal const uint SEC_E_LOGON_DENIED = 0x8009030C;

        /// <summary>
        /// Needed for login verification
        /// </summary>
        internal const uint DB_E_NOSOURCEOBJECT = 0x80040E91;

        /// <summary>
        /// Needed for connection problems with runtime
        /// </summary>
        internal const uint OLE_E_NOTRUNNING = 0x80040005;

        /// <summary>
        /// The call of the native dll was sucessfull
        /// </summary>
        internal const uint S_OK = 0x0;

        /// <summary>
        /// Establish new session to zenon Runtime with specified user (V6 interface)
        /// </summary>
        /// <param name="szServer">IP address or hostname of server machine</param>
        /// <param name="szProject">The name of the zenon project on the server side</param>
        /// <param name="szConnector">zenon... defines which runtime is wanted. If the value is "" the software will use zenonV6</param>
        /// <param name="szUsername">The username they want to login</param>
        /// <param name="szPassword">Password of the Scada System username</param>
        /// <param name="nServerSalt">the salt the server produced</param>
        /// <param name="nClientSalt">The provided salt of the client</param>
        /// <param name="sessionId">Handle for the new session</param>
        /// <param name="nLevel1">Returns Level 0 - 31</param>
        /// <param name="nLevel2">Returns  32 - 63</param>
        /// <param name="nLevel3">Retrus 64 - 95</param>
        /// <param name="nLevel4">Returns  96 - 127</param>
        /// <returns>
        /// SEC_E_LOGON_DENIED:          username and/or password wrong (zenon hat username und/oder password nicht akzeptiert)
        /// DB_E_NOSOURCEOBJECT:         No project loaded (Server Host nicht zu erreichen oder das Projekt nicht gestartet)
        /// OLE_E_NOTRUNNING:            No connection(Zenon läuft nicht auf dem Server)
        /// S_OK:                        Everything ok
        /// The other  returned values are unknown until now…
        /// </returns>
        [DllImport("zrsConnCli.dll", EntryPoint = "StartSession", CharSet = CharSet.Auto)]
        static private extern UInt32 StartSession(
            string szServer,
            string szProject,
            string szConnector,
            string szUsername,
            string szPassword,
            UInt64 nServerSalt,
            UInt64 nClientSalt,
            out Guid sessionId,
            out UInt32 nLevel1,
            out UInt32 nLevel2,
            out UInt32 nLevel3,
            out UInt32 nLevel4
        );

        /// <summary>
        /// End session to zenon Runtime
        /// </summary>
        /// <param name="sessionId">session handle</param>
        /// <returns>Returns true if it ended (false otherwise)</returns>
        [DllImport("zrsConnCli.dll", EntryPoint = "EndSession", CharSet = CharSet.Auto)]
        static private extern bool EndSession(Guid sessionId);

        /// <summary>
        /// Clean up session management utilities (singleton closing function)
        /// </summary>
        [DllImport("zrsConnCli.dll", EntryPoint = "CleanSessionManagement", CharSet = CharSet.Auto)]
        static private extern void CleanSessionManagement();

        /// <summary>
        /// Register delegate function to the library to receive user aborts that are not invoked by the client
        /// </summary>
        /// <param name="cSessionID">session handle</param>
        /// <param name="pDelegate">function pointer</param>
        /// <returns>Returns true on succeed otherwise false</returns>
        [DllImport("zrsConnCli.dll", EntryPoint = "RegisterSessionEndEvent", CharSet = CharSet.Auto)]
        static private extern bool RegisterSessionEndEvent(
          Guid cSessionID,
          NativeFunctionsDelegates.OnSessionAbort pDelegate
        );

        /// <summary>
        /// Writes the value.
        /// 
        /// If variable not found, the write attempt fails with an error.
        /// If variable is a digital variable, and szValue field is NOT "" (variable = 4.0 +szValue="0"): Write number to digital variables via library using dValue and ignore szValue. This requires compatibility with the zenon Value-API introduced with version 6.50 SP2.
        /// If variable is a digital variable, and szValue IS "" (variable = 4.0 + szValue=""): The digital variable will be written with variable 4.0.
        /// If variable is a text variable, and szValue field is NOT "" (variable=""+ szValue="Adsfasdf"): String is written to text variables via library using szValue and ignores dValue. This requires compatibility with the ZENON Value-API introduced with version 6.50 SP2.
        /// If variable is a text variable, and szValue field IS "" (variable=""+szValue=""): Error occurs
        /// NOTE: application shall NOT alter szErrorInfo buffer
        /// </summary>
        /// <param name="sessionId">session handle</param>
        /// <param name="szUsername">username</param>
        /// <param name="szPassword">passwd</param>
        /// <param name="nServerSalt">the produced server salt</param>
        /// <param name="nClientSalt">the clients salt</param>
        /// <param name="szVariable">variable name</param>
        /// <param name="dValue">value for number write</param>
        /// <param name="szValue">value for string write</param>
        /// <param name="ullStatus">value Status</param>
        /// <param name="dTimestamp">the FILETIME object of the timestamp</param>
        /// <param name="szErrorInfo">Reurns an Errormessage</param>
        /// <returns>
        /// Please consult NativeErrorCodes
        /// </returns>
        [DllImport("zrsConnCli.dll", EntryPoint = "SessionSetValue", CharSet = CharSet.Auto)]
        static private extern UInt32 SessionSetValue(
            Guid sessionId,
            string szUsername,
            string szPassword,
            UInt64 nServerSalt,
            UInt64 nClientSalt,
            string szVariable,
            double dValue,
            string szValue,
            UInt64 ullStatus,
            FILETIME dTimestamp,
            StringBuilder szErrorInfo
        );

        /// <summary>
        /// Tell the library to track change events for the specified variables
        /// </summary>
        /// <param name="cSessionId">variable</param>
        /// <param name="szVariables">list of variable names for that Pointer</param>
        /// <param name="nVariablesCount">count of variables in the list</param>
        /// <returns>Returns true  otherwise false</returns>
        [DllImport("zrsConnCli.dll", EntryPoint = "BulkAdviseVariablesForSession", CharSet = CharSet.Auto)]
        static private extern bool BulkAdviseVariablesForSession(
            Guid cSessionId,
            string[] szVariables,
            int nVariablesCount
            );


        /// <summary>
        /// Register delegate function to the library to receive the change events of the advised variables
        /// </summary>
        /// <param name="cSessionID">session handle</param>
        /// <param name="pDelegate">function pointer</param>
        /// <returns>Returns true on succeeding otherwise false</returns>
        [DllImport("zrsConnCli.dll", EntryPoint = "RegisterBulkChangeEvent", CharSet = CharSet.Auto)]
        static private extern bool RegisterBulkChangeEvent(
          Guid cSessionID,
            NativeFunctionsDelegates.OnBulkChange pDelegate
        );

        /// <summary>
        /// Tell the library to stop advising change events for all variables
        /// </summary>
        /// <param name="cSessionId">sessionId</param>
        /// <returns>Returns true on succeed otherwise false</returns>
        [DllImport("zrsConnCli.dll", EntryPoint = "BulkUnadviseAllVariablesForSession", CharSet = CharSet.Auto)]
        static private extern bool BulkUnadviseAllVariablesForSession(Guid cSessionId);

        /// <summary>
        /// Register a delegate with the class, the delegate will be invoked with messages during runtime.
        /// </summary>
        /// <param name="pDelegate">function pointer</param>
        [DllImport("zrsConnCli.dll", EntryPoint = "SetLogMessageFunction", CharSet = CharSet.Auto)]
        static private extern void SetLogMessageFunction(
            NativeFunctionsDelegates.OnLogMessage pDelegate);

        /// <summary>
        /// Allocates eine Liste von Alarmen und Meldungen aud der Vergangenheit 
        /// </summary>
        /// <param name="szServer">IP address or hostname of server machine</param>
        /// <param name="szProject">Projektname</param>
        /// <param name="szConnector">Type of connctor if unknown use ''</param>
        /// <param name="szFilter">Filter for csv formated historicalalarms assume time desc sorting</param>
        /// <param name="pszResult">a pointer to an unicode agert the call of the function it points to the result list as string</param>
        /// <param name="szErrorInfo">a string buffer to receive the error message</param>
        /// <returns>
        /// Please consult NativeErrorCodes.cs
        ///</returns>
        [DllImport("zrsConnCli.dll", EntryPoint = "QueryAlarmAsXml", CharSet = CharSet.Auto)]
        static private extern UInt32 QueryAlarmAsXml(
            string szServer, 
            string szProject,
            string szConnector, 
            string szFilter,
            out IntPtr pszResult, 
            StringBuilder szErrorInfo);

        /// <summary>
        /// Allocates a liste of events und messages of the past
        /// </summary>
        /// <param name="szServer">IP address or hostname of server machine</param>
        /// <param name="szProject">name of the zenon project on the server side</param>
        /// <param name="szConnector">type of connector (zenon... ) if unknown value use ''</param>
        /// <param name="szFilter">Filter for events formated as <Event><ms_timestamp></ms_timestamp>< ... /></Event></param>
        /// <param name="pszResult">a pointer to an unicode agert the call of the function it points to the result list as string</param>
        /// <param name="szErrorInfo">a string buffer to receive the error message</param>
        /// <returns>Please consult NativeErrorCodes.cs</returns>
       [DllImport("zrsConnCli.dll", EntryPoint = "QueryEventAsXml", CharSet = CharSet.Auto)]
        static private extern UInt32 QueryEventAsXml(
            string szServer, 
            string szProject,
            string szConnector, 
            string szFilter,
            out IntPtr pszResult,
            StringBuilder szErrorInfo);

        /// <summary>
        /// The library's bool is returned as is; a false from EndSession is not turned into an
        /// exception here.
        /// </summary>
        bool INativeFunctions.EndSession(Guid sessionId) {
            // A new DllLoaderZrsConnCli is built before every native call and dropped at once, so
            // only its constructor's effect counts. Every wrapper here runs it before entering the
            // extern, and new wrappers should do the same.
            new DllLoaderZrsConnCli();
            return EndSession(sessionId);
        }

        /// <summary>
        /// The raw status code is passed back unchanged. Matching it against SEC_E_LOGON_DENIED,
        /// DB_E_NOSOURCEOBJECT, OLE_E_NOTRUNNING and S_OK is left to the caller. szPassword is
        /// forwarded as given, so it must already be encrypted with the same nServerSalt and
        /// nClientSalt sent alongside it; the tests show a plain password being refused.
        /// </summary>
        uint INativeFunctions.StartSession(string szServer, string szProject,
            string szConnector, string szUsername, string szPassword, ulong nServerSalt, ulong nClientSalt, out Guid sessionId,
            out uint nLevel1, out uint nLevel2, out uint nLevel3, out uint nLevel4) {
            new DllLoaderZrsConnCli();
            // The four out words make one 128-bit mask with one bit per level. Bit n of nLevel1 is
            // level n, and bit n of nLevel2 is level 32 + n, and so on.
            return StartSession(szServer, szProject, szConnector, szUsername, szPassword, nServerSalt, nClientSalt, out sessionId,
                out nLevel1, out nLevel2, out nLevel3, out nLevel4);
        }

        /// <summary>
        /// CleanSessionManagement takes no session id because it acts on state the library shares
        /// across all sessions.
        /// </summary>
        void INativeFunctions.CleanSessionManagement() {
            new DllLoaderZrsConnCli();
            CleanSessionManagement();
        }

        /// <summary>
        /// The library calls pDelegate after this method returns. The marshaller does not keep the
        /// delegate alive, so the caller must hold a reference to it for as long as the session can
        /// end.
        /// </summary>
        bool INativeFunctions.RegisterSessionEndEvent(Guid cSessionId,
            NativeFunctionsDelegates.OnSessionAbort pDelegate) {
            new DllLoaderZrsConnCli();
            return RegisterSessionEndEvent(cSessionId, pDelegate);
        }

        uint INativeFunctions.SessionSetValue(Guid sessionId, string szUsername,
            string szPassword, ulong nServerSalt, ulong nClientSalt, string szVariable, double dValue, string szValue,
            ulong ullStatus, FILETIME dTimestamp, out string szErrorInfo) {
            new DllLoaderZrsConnCli();
            // The capacity of 1024 characters is the size of the buffer the library writes its
            // error text into.
            var szErrorInfo_tmp = new StringBuilder(1024);
            // CharSet.Auto marshals the strings as UTF-16 on Windows. This matches the
            // PtrToStringUni reads used for the query results.
            var result = SessionSetValue(sessionId, szUsername, szPassword, nServerSalt, nClientSalt, szVariable, dValue,
                szValue, ullStatus, dTimestamp, szErrorInfo_tmp);
            // The error text is read whatever the status code is, so szErrorInfo is set on success
            // too.
            szErrorInfo = szErrorInfo_tmp.ToString();
            return result;
        }

        bool INativeFunctions.BulkAdviseVariablesForSession(Guid cSessionId, string[] pVariables) {
            new DllLoaderZrsConnCli();
            // The count comes from the array itself, so the two cannot disagree. A null array
            // throws at Length before the library is called.
            return BulkAdviseVariablesForSession(cSessionId, pVariables, pVariables.Length);
        }

        /// <summary>
        /// The same delegate-lifetime rule applies here. Change events keep arriving until the
        /// variables are unadvised, so pDelegate must stay referenced until then.
        /// </summary>
        bool INativeFunctions.RegisterBulkChangeEvent(Guid cSessionId,
            NativeFunctionsDelegates.OnBulkChange pDelegate) {
            new DllLoaderZrsConnCli();
            return RegisterBulkChangeEvent(cSessionId, pDelegate);
        }

        bool INativeFunctions.BulkUnadviseAllVariablesForSession(Guid cSessionId) {
            new DllLoaderZrsConnCli();
            return BulkUnadviseAllVariablesForSession(cSessionId);
        }

        /// <summary>
        /// There is no session id, so the log callback serves the whole library. The caller must
        /// keep pDelegate referenced for as long as the library may log.
        /// </summary>
        void INativeFunctions.RegisterLogMessageEvent(
            NativeFunctionsDelegates.OnLogMessage pDelegate) {
            new DllLoaderZrsConnCli();
            SetLogMessageFunction(pDelegate);
        }

        /// <summary>
        /// Marshals an Point IntPtr to an managed string
        /// </summary>
        /// <param name="pointer"></param>
        /// <returns></returns>
        private string MarshalIntPtrToString(IntPtr pointer) {
            // Starting from "" means a zero pointer, which means no result was handed over, gives
            // an empty string instead of null.
            var result = "";
            if (pointer != IntPtr.Zero) {
                result = Marshal.PtrToStringUni(pointer);
                if (result != null) {
                    // The buffer is released with the COM task allocator, so the library must
                    // allocate it with CoTaskMemAlloc. It is freed only after its text has been
                    // copied into the managed string.
                    Marshal.FreeCoTaskMem(pointer);
                }
            }
            return result;
        }

        uint INativeFunctions.QueryAlarmAsXml(string szServer, string szProject, string szConnector,
            string szFilter, out string szResult, out string szErrorInfo) {
            new DllLoaderZrsConnCli();
            var szErrorInfo_tmp = new StringBuilder(1024);

            // Once the call returns, this method owns pszResult_tmp. MarshalIntPtrToString frees
            // it, so it must not be touched afterwards.
            var result = QueryAlarmAsXml(szServer, szProject, szConnector, szFilter, out var pszResult_tmp, szErrorInfo_tmp);
            // The result pointer is converted whatever the status code is. This way a buffer
            // handed over with an error status is still freed.
            szResult = MarshalIntPtrToString(pszResult_tmp);
            szErrorInfo = szErrorInfo_tmp.ToString();
            return result;
        }

        /// <summary>
        /// This has the same ownership rules as QueryAlarmAsXml: the library hands over one UTF-16
        /// buffer, and MarshalIntPtrToString frees it.
        /// </summary>
        uint INativeFunctions.QueryEventAsXml(string szServer, string szProject, string szConnector,
            string szFilter, out string szResult, out string szErrorInfo) {
            new DllLoaderZrsConnCli();
            var szErrorInfo_tmp = new StringBuilder(1024);
            var result = QueryEventAsXml(szServer, szProject, szConnector, szFilter, out var pszResult_tmp, szErrorInfo_tmp);
            szResult = MarshalIntPtrToString(pszResult_tmp);
            szErrorInfo = szErrorInfo_tmp.ToString();
            return result;
        }
    }
}
