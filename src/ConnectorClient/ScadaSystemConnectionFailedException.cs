using System;
using System.Runtime.Serialization;

namespace Scada.WebEngine.ConnectorClient
{
    /// <summary>
    /// The Exception to connect the zenon Runtime falied
    /// </summary>
    [Serializable]
    public class ScadaSystemConnectionFailedException : Exception
    {

        /// <summary>
        /// Constructor
        /// </summary>
        public ScadaSystemConnectionFailedException()
        {
        }

        /// <summary>
        /// Consturctor with message
        /// </summary>
        /// <param name="message"></param>
        public ScadaSystemConnectionFailedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Consturctor with exception pointer
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public ScadaSystemConnectionFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Constructor for serialisation
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected
        ScadaSystemConnectionFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
