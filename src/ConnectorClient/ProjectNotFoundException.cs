/*
 * Exception for a project that cannot be found, offering the usual empty, message, inner-exception
 * and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Scada.WebEngine.ConnectorClient
{
    [Serializable]
    public class ProjectNotFoundException : Exception
    {

        public ProjectNotFoundException()
        {
        }

        public ProjectNotFoundException(string message)
            : base(message)
        {
        }

        public ProjectNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Deserialization constructor that restores this Serializable exception from a
        /// SerializationInfo and its context.
        /// </summary>
        protected
        ProjectNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
