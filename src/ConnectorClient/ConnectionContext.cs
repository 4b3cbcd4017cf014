using System;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using NLog;
using Scada.Common;

namespace Scada.WebEngine.ConnectorClient
{
    /// <summary>
    /// A session to the zenon Runtime; the host can be an IP or a hostname
    /// </summary>
    public class ConnectionContext : IDisposable
    {
        #region private fields
        private readonly string _host;
        private readonly string _project;
        private readonly string _connector;
        private readonly string _userName;
        private readonly string _password;
        private readonly ulong _serversalt;
        private readonly ulong _clientsalt;
        private Guid _sessionId = Guid.Empty;
        private UInt32 _level1;
        private UInt32 _level2;
        private UInt32 _level3;
        private UInt32 _level4;
        #endregion
        #region private static fields
        private static INativeFunctions _nativeFunctions;
        #endregion

        #region private static methods
        /// <summary>
        /// Any level with bit 0 set (the logLevelERROR mask, value 1) goes to Error; every other
        /// level goes to Debug.
        /// </summary>
        private static void OnLogMessage(string szMessage, Int16 eLevel) {
            if ((eLevel & logLevelERROR) != 0) {
                Logger.Error(szMessage);
            } else {
                Logger.Debug(szMessage);
            }
        }

        #endregion

        #region public static methods

        /// <summary>
        /// Estabilsied a new SCADA-Connection
        /// </summary>
        /// <remarks>
        /// Establish a new SCADA-Connection to the runtime with the CredentialsKlasse
        /// The host can be an IP or an hostname.
        /// </remarks>
        /// <param name="host">host is an IP or an hostname</param>
        /// <param name="userName">the users name</param>
        /// <param name="password">the client credential for the login</param>
        /// <param name="serversalt">the server salt of the authentotication request</param>
        /// <param name="clientsalt">the client salt of the client</param>
        /// <param name="project">the project name</param>
        /// <param name="connector">the connector name (normaly you don't need it to change it)</param>
        public ConnectionContext(string host, string userName, string password, UInt64 serversalt, UInt64 clientsalt, string project,
            string connector = "zenonV6") {
            ArgumentValidation.ValidateString("host", host);
            ArgumentValidation.ValidateString("userName", userName);
            ArgumentValidation.ValidateString("password", password);
            ArgumentValidation.ValidateString("project", project);
            ArgumentValidation.ValidateString("connector", connector);

            _host = host;
            _project = project;
            _connector = connector;
            _userName = userName;

            _serversalt = serversalt;
            _clientsalt = clientsalt;
            _password = password;

            // Runs last because StartSession reads every field assigned above. If it throws, the
            // constructor fails and the caller gets no instance.
            Connect();
        }

        /// <summary>
        /// Pointer to the native zenon function for testing a zenon dll/so mocker can be added here
        /// </summary>
        internal static INativeFunctions NativeFunctions {
            private get {
                // Lazily creates the native wrapper and registers the log callback once. The
                // callback delegate sits in a static field so it stays alive while native code
                // holds its pointer.
                if (_nativeFunctions == null) {
                    _nativeFunctions = new NativeFunctions();
                    _delegateForLogMessage = OnLogMessage;
                    _nativeFunctions.RegisterLogMessageEvent(_delegateForLogMessage);
                }
                return _nativeFunctions;
            }
            set {
                // Cleanup and log unregistration happen only when an existing instance is replaced
                // by null. A non-null value, such as a mock, is stored without registering the log
                // callback.
                if ( _nativeFunctions != null && value == null) {
                    _nativeFunctions.CleanSessionManagement();
                    _nativeFunctions.RegisterLogMessageEvent(null);
                }
                _nativeFunctions = value;
            }
        }

        /// <summary>
        /// Closes the ConnectionContext finally: It kills all the references to all
        /// members so the garbage collector is able to call dispose. 
        /// This function can be used to do a finally CleanUp after the last Connection is
        /// shut down.
        /// </summary>
        public static void CloseFinally() {
            // The next access to NativeFunctions creates a fresh wrapper and registers the log
            // callback again.
            NativeFunctions = null;
        }
        #endregion

        /// <summary>
        /// Destructor - implemented (in conjunction with Dispose(bool) function) according to .net recommendations
        /// </summary>
        ~ConnectionContext() {
            // Disposal never throws, so the finalizer thread cannot fail here.
            Dispose(false);
        }

        /// <summary>
        /// Public implementation of Dispose pattern callable by consumers.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnect from the zenon Runtime.
        /// </summary>
        public void Disconnect() {
            // With no session this does nothing. If EndSession fails, _sessionId is kept and a
            // later call can retry.
            if (_sessionId != Guid.Empty) {
                if (
                    !NativeFunctions.EndSession(_sessionId)) {
                    throw new ConnectionException("Disconnecting the session has failed.");
                }
                _sessionId = Guid.Empty;
            }
        }

        /// <summary>
        /// Converts a .NET DateTime object (expecting LocalTime) into a native Windows FILETIME object, which is a UTC timestamp
        /// </summary>
        /// <param name="timeStamp">expecting UTC timeStamp</param>
        /// <returns>the FILETIME object of the timestamp</returns>
        internal static FILETIME DateTimeToFileTime(DateTime timeStamp) {
            long iFileTime = 0;

            // If the given time is not specified, or it is 2000-01-01, return 0.
            if (timeStamp > new DateTime(2000, 1, 1)) {
                // Local values are converted to UTC; Unspecified and Utc values are taken as UTC.
                iFileTime = timeStamp.ToFileTimeUtc();
            }

            FILETIME fileTime;
            // The int casts keep the bit pattern, so a low word of 0x80000000 is stored as
            // -2147483648.
            fileTime.dwLowDateTime = (int) (iFileTime & 0xffffffff);
            fileTime.dwHighDateTime = (int) (iFileTime >> 32);
            return fileTime;
        }

        /// <summary>
        /// Converts a FILETIME object into  a .NET DateTime object (in LocalTime)
        /// </summary>
        /// <param name="fileTime">the FILETIME object of the timestamp</param>
        /// <returns>a DateTime object in UTC</returns>
        internal static DateTime FileTimeToDateTime(FILETIME fileTime) {

            // The uint cast stops sign extension. Without it, a low word with its top bit set
            // would turn all 32 high bits to ones.
            var iFileTime = (((long) fileTime.dwHighDateTime) << 32) | (uint) fileTime.dwLowDateTime;
            return DateTime.FromFileTimeUtc(iFileTime);
        }

        /// <summary>
        /// Writes a value to a zenon variable 
        /// </summary>
        /// <param name="variable">variable name you want to write to</param>
        /// <param name="valueNum">value for number write</param>
        /// <param name="valueStr">value for string write</param>
        /// <param name="status">value for generate status</param>
        /// <param name="timeStamp">the timestamp: 
        /// can not be in the future and must be later then 01.01.2000</param>
        public void SetValue(string variable, double valueNum, string valueStr, UInt64 status, DateTime timeStamp) {
            // Without a session the write is silently skipped. The credentials and both salts go
            // with every write, not only at session start.
            if (_sessionId != Guid.Empty) {
                string szErrorInfo;
                var result = NativeFunctions.SessionSetValue(
                    _sessionId,
                    _userName,
                    _password,
                    _serversalt,
                    _clientsalt,
                    variable,
                    valueNum,
                    valueStr,
                    status,
                    DateTimeToFileTime(timeStamp),
                    out szErrorInfo);
                // Rejected credentials raise LogInFailedException; every other non-S_OK result
                // raises ConnectionException with the native error text.
                if (result != Scada.WebEngine.ConnectorClient.NativeFunctions.S_OK) {
                    if (result == Scada.WebEngine.ConnectorClient.NativeFunctions.SEC_E_LOGON_DENIED) {
                        throw new LogInFailedException("The provided credentials are invalid.");
                    }
                    throw new ConnectionException(
                        "Set value failed with error '" + szErrorInfo + "'.");
                }
            }
        }

        /// <summary>
        /// Get the List of Alarms with a fliter option
        /// 
        /// Returns a list in an xml string formate (use then the Xdocument.Parce to fill an XTree
        /// </summary>
        /// <param name="sFilter">the filter for the query</param>
        /// <param name="sXmlItems">the result as xml tree (in <Alarms/> </param>
        public void GetAlarmList(string sFilter, out string sXmlItems) {
            // Assigned first so the out value is an empty string when there is no session. The
            // query uses host, project and connector, not the session id.
            sXmlItems = "";
            if (_sessionId != Guid.Empty) {
                string szErrorInfo;
                var result = NativeFunctions.QueryAlarmAsXml(
                    _host,
                    _project,
                    _connector,
                    sFilter,
                    out sXmlItems,
                    out szErrorInfo);
                if (result != Scada.WebEngine.ConnectorClient.NativeFunctions.S_OK)
                {
                    throw new ConnectionException(
                        "Reading alarms failed with error '" + szErrorInfo + "'.");
                }
            }
        }

        /// <summary>
        /// Gets the list of Zenon events
        /// 
        /// Returns a list in an xml string formate (use then the Xdocument.Parce to fill an XTree
        /// </summary>
        /// <param name="sFilter">the filter for the query</param>
        /// <param name="sXmlItems">the result as xml tree (in <Events/> </param>
        public void GetEventList(string sFilter, out string sXmlItems) {
            // Assigned first so the out value is an empty string when there is no session. The
            // query uses host, project and connector, not the session id.
            sXmlItems = "";
            if (_sessionId != Guid.Empty) {
                string szErrorInfo;
                var result = NativeFunctions.QueryEventAsXml(
                    _host,
                    _project,
                    _connector,
                    sFilter,
                    out sXmlItems,
                    out szErrorInfo);
                if (result != Scada.WebEngine.ConnectorClient.NativeFunctions.S_OK) {
                    throw new ConnectionException(
                        "Reading events failed with error '" + szErrorInfo + "'.");
                }
            }
        }

        /// <summary>
        /// Checks the level for a specific number
        /// </summary>
        /// <param name="nLevel">the level number you want to check</param>
        /// <returns></returns>
        public bool CheckLevel(UInt16 nLevel) {
            // Four 32-bit words hold 128 level bits. For example, level 70 is bit 6 of _level3,
            // and any level of 128 or higher is false.
            if (nLevel < 32) {
                return ((_level1 >> nLevel) & 1) != 0;
            }
            if (nLevel < 64) {
                return ((_level2 >> (nLevel - 32)) & 1) != 0;
            }
            if (nLevel < 96) {
                return ((_level3 >> (nLevel - 64)) & 1) != 0;
            }
            if (nLevel < 128) {
                return ((_level4 >> (nLevel - 96)) & 1) != 0;
            }
            return false;
        }

        /// <summary>
        /// The Session id
        /// </summary>
        public Guid SessionId {
            get {
                return _sessionId;
            }
        }

        /// <summary>
        /// Level 1
        /// </summary>
        public UInt32 Level1 {
            get {
                return _level1;
            }
        }

        /// <summary>
        /// Level 2
        /// </summary>
        public UInt32 Level2 {
            get {
                return _level2;
            }
        }

        /// <summary>
        /// Level 3
        /// </summary>
        public UInt32 Level3 {
            get {
                return _level3;
            }
        }

        /// <summary>
        /// Level 4
        /// </summary>
        public UInt32 Level4 {
            get {
                return _level4;
            }
        }

        /// <summary>
        /// The session event if the connection is from the outside terminated
        /// </summary>
        public event EventHandler<SessionCloseEventArgs> SessionClosed;


        /// <summary>
        /// protected implementation of Dispose pattern.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing) {
            try
            {
                Disconnect();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Called if the connection is closed from the outside of the class
        /// </summary>
        /// <remarks>
        /// Closing means the connection is from the system terminated.
        /// </remarks>
        /// <param name="pPointer"></param>
        private void OnSessionAbort(IntPtr pPointer) {
            // Cleared before notifying, so any later call through this instance skips native calls
            // and Disconnect does not call EndSession.
            _sessionId = Guid.Empty;
            // A local copy keeps an unsubscribe on another thread from nulling the handler between
            // the check and the call.
            var handler = SessionClosed;
            if (handler != null) {
                // Remember: This callback will NOT be called on the main (UI) thread!
                // Be careful how you use the objects you access here.
                // The callback there is for indication only.
                // You may not call back into library components here -
                // you've left the library, and returned control since it was a callback.
                // Calling back into the library in this function results in hard crashes.
                handler(this, new SessionCloseEventArgs());
            }
        }
    
        /// <summary>
        /// Legt den FILETIME in einen UTC fest, damit man ihn auslesen kann
        /// </summary>
        /// <param name="pFiletime">FILETIME</param>
        /// <returns></returns>
        private DateTime UtcFileTimeToDateTime(FILETIME pFiletime) {
            // Both halves go through UInt32 so neither is sign-extended before they are combined
            // into 64 bits.
            var highWithoutSign = (Int64) (UInt32) pFiletime.dwHighDateTime;
            var lowWithoutSign = (Int64) (UInt32) pFiletime.dwLowDateTime;
            long iFileTime = ((highWithoutSign << 32) | lowWithoutSign);

            return DateTime.FromFileTimeUtc(iFileTime);
        }

        /// <summary>
        /// A bulk change event
        /// </summary>
        /// <param name="szVariableName">name of the changed variable</param>
        /// <param name="ullStatus">value of the Status Bit</param>
        /// <param name="cTimestamp">the timestamp of the change event</param>
        /// <param name="bDataType">The type of data 0 == undefined 1 == double 2 == string</param>
        /// <param name="dDataDouble">Data if it is a double value</param>
        /// <param name="szDataString">Data if it is string value</param>
        private void OnBulkChange(string szVariableName, UInt64 ullStatus, 
            FILETIME cTimestamp, byte bDataType, double dDataDouble, string szDataString) {
            // Change callbacks that arrive after the session was cleared are dropped.
            if (_sessionId != Guid.Empty) {
                var handler = BulkChangeEvent;
                if (handler != null) {
                    var bulkChangeEventArgs = new BulkChangeEventArgs();
                    bulkChangeEventArgs.VariableName = szVariableName;
                    bulkChangeEventArgs.StatusBits = ullStatus;
                    bulkChangeEventArgs.Timestamp = UtcFileTimeToDateTime(cTimestamp);
                    // The byte is cast without a range check, so an unknown type code reaches
                    // handlers as a numeric enum value.
                    bulkChangeEventArgs.Datatype = (BulkChangeDataType)bDataType;
                    bulkChangeEventArgs.DoubleData = dDataDouble;
                    bulkChangeEventArgs.StringData = szDataString;
                    handler(this, bulkChangeEventArgs);
                }
            }
        }

        /// <summary>
        /// Called to connect to the runtime system
        /// </summary>
        private void Connect() {
            var iResultVal = NativeFunctions.StartSession(
                _host,
                _project,
                _connector,
                _userName,
                _password,
                _serversalt,
                _clientsalt,
                out _sessionId,
                out _level1,
                out _level2,
                out _level3,
                out _level4);
            // Specific results map to specific exceptions; any other failure becomes a generic
            // ConnectionException.
            if (iResultVal != Scada.WebEngine.ConnectorClient.NativeFunctions.S_OK) {
                if (iResultVal == Scada.WebEngine.ConnectorClient.NativeFunctions.OLE_E_NOTRUNNING) {
                    throw new ScadaSystemConnectionFailedException(
                        "No connection to zenon Runtime was possible.");
                }
                if (iResultVal == Scada.WebEngine.ConnectorClient.NativeFunctions.DB_E_NOSOURCEOBJECT) {
                    throw new ProjectNotFoundException(
                        "The provided project is invalid.");
                }
                if (iResultVal == Scada.WebEngine.ConnectorClient.NativeFunctions.SEC_E_LOGON_DENIED) {
                    throw new LogInFailedException(
                        "The provided credentials are invalid.");
                }
                throw new ConnectionException(
                    "Start of session has failed.");
            }
            // The abort callback is registered only after a successful start. The field keeps the
            // delegate alive while native code holds its pointer.
            _delegateForOnClose = OnSessionAbort;
            NativeFunctions.RegisterSessionEndEvent(SessionId, _delegateForOnClose);
        }

        /// <summary>
        /// This is the event which serves all change events
        /// </summary>
        public event EventHandler<BulkChangeEventArgs> BulkChangeEvent;

        /// <summary>
        /// Bult advise variables as a list of variables
        /// 
        /// The BulkChangeEvent result with the change events of the varibales
        /// </summary>
        /// <param name="aszVariableList">the list of choosen variables</param>
        public void BulkAdviseVariables(string[] aszVariableList) {
            if (_sessionId != Guid.Empty) {
                // Variables are advised before the change callback is registered. Each call
                // replaces and re-registers the delegate, and without a session nothing happens.
                if (!NativeFunctions.BulkAdviseVariablesForSession(_sessionId, aszVariableList)) {
                    throw new ConnectionException("Could not advise variables");
                }

                // Stored in a field so the delegate is not collected while native code can still
                // call it.
                _delegateForBulkChange = OnBulkChange;
                if (!NativeFunctions.RegisterBulkChangeEvent(_sessionId, _delegateForBulkChange)) {
                    throw new ConnectionException("Could not register change delegate");
                }
            }
        }

        /// <summary>
        /// Bult unadvise all variables as a list of variables
        /// 
        /// The BulkChangeEvents are stopped on the variables
        /// </summary>
        public void BulkUnadvise() {
            if (_sessionId != Guid.Empty) {
                // Only unadvises; the change delegate stays registered. Without a session nothing
                // happens.
                if (!NativeFunctions.BulkUnadviseAllVariablesForSession(_sessionId)) {
                    throw new ConnectionException("Could not unadvise variables");
                }
            }
        }

        #region variables

        /// <summary>
        /// Delegate for session abort event
        /// </summary>
        private NativeFunctionsDelegates.OnSessionAbort _delegateForOnClose;

        /// <summary>
        /// The logger to log debugging code
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #endregion
        #region fields
        /// <summary>
        /// Delegate for bulk change event
        /// </summary>
        private NativeFunctionsDelegates.OnBulkChange _delegateForBulkChange;
        /// <summary>
        /// Static because the log callback is registered once for the whole process.
        /// </summary>
        private static NativeFunctionsDelegates.OnLogMessage _delegateForLogMessage;

        /// <summary>
        /// Error Code for Logger
        /// </summary>
        private static readonly short logLevelERROR = 1;

        #endregion

    };
}
