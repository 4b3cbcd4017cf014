/*
 * Declares the native calls the connector client works through: starting and ending sessions named
 * by a Guid, writing a variable value, advising variables so bulk change callbacks arrive,
 * receiving log messages, and querying alarms or events as XML text. Callbacks are passed as
 * delegate types from NativeFunctionsDelegates.
 */
using System;
using System.Runtime.InteropServices.ComTypes;

namespace Scada.WebEngine.ConnectorClient
{

    internal interface INativeFunctions
    {
        /// <summary>
        /// The server and client salts travel as 64-bit numbers beside the credentials; the uint
        /// result is a status code, while the session id and four level values come back as out
        /// parameters.
        /// </summary>
        uint StartSession(string szServer, string szProject, string szConnector, string szUsername, string szPassword,
            UInt64 nServerSalt, UInt64 nClientSalt, out Guid sessionId, out UInt32 nLevel1, out UInt32 nLevel2, out UInt32 nLevel3,
            out UInt32 nLevel4);

        bool EndSession(Guid sessionId);
        void CleanSessionManagement();
        bool RegisterSessionEndEvent(Guid cSessionId,
            NativeFunctionsDelegates.OnSessionAbort pDelegate);

        UInt32 SessionSetValue(Guid sessionId, string szUsername, string szPassword, UInt64 nServerSalt,
            UInt64 nClientSalt, string szVariable, double dValue, string szValue, UInt64 ullStatus, FILETIME dTimestamp,
            out string szErrorInfo);

        bool BulkAdviseVariablesForSession(Guid cSessionId, string[] pVariables);
        bool RegisterBulkChangeEvent(Guid cSessionId, NativeFunctionsDelegates.OnBulkChange pDelegate);

        bool BulkUnadviseAllVariablesForSession(Guid cSessionId);
        void RegisterLogMessageEvent(NativeFunctionsDelegates.OnLogMessage pDelegate);

        UInt32 QueryAlarmAsXml(string szServer, string szProject, string szConnector, string szFilter,
            out string szResult, out string szErrorInfo);

        UInt32 QueryEventAsXml(string szServer, string szProject, string szConnector, string szFilter, out string szResult,
            out string szErrorInfo);
    }
}
