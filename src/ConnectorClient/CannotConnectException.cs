using System;
using System.Runtime.Serialization;

namespace Scada.WebEngine.ConnectorClient
{
    /// <summary>
    /// The Exception falls out if it could nit connect
    /// </summary>
    [Serializable]
    public class CannotConnectException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CannotConnectException()
        {
        }

        /// <summary>
        /// Consturctor with Message
        /// </summary>
        /// <param name="message"></param>
        public CannotConnectException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Consturctor with Exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public CannotConnectException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Constructor for serialisation
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected
        CannotConnectException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
