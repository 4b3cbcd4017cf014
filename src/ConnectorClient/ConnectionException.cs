using System;
using System.Runtime.Serialization;

namespace Scada.WebEngine.ConnectorClient
{
    /// <summary>
    /// The Scada Connectors Exception
    /// </summary>
    [Serializable]
    public class ConnectionException : Exception
    {

        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectionException()
        {
        }

        /// <summary>
        /// Constructor with Message
        /// </summary>
        /// <param name="message"></param>
        public ConnectionException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructor with Exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public ConnectionException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Constructor for serialisation
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected
        ConnectionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
