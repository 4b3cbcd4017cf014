/*
 * Exception for a failed log-in, offering the usual empty, message, inner-exception and
 * serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Scada.WebEngine.ConnectorClient
{
    [Serializable]
    public class LogInFailedException : Exception
    {

        public LogInFailedException()
        {
        }

        public LogInFailedException(string message)
            : base(message)
        {
        }

        public LogInFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data, which the Serializable attribute needs in
        /// order to restore it.
        /// </summary>
        protected
        LogInFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
