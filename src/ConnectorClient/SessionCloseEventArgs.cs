using System;

namespace Scada.WebEngine.ConnectorClient
{
    /// <summary>
    /// Serves the event if the session is closed
    /// </summary>
    public class SessionCloseEventArgs : EventArgs
    {

    }
}
