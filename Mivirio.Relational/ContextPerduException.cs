/*
 * Defines a serializable exception type that adds no data of its own; every constructor only
 * forwards a message, inner exception or serialized state to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Mivirio.Relational
{
    [System.Serializable]
    public class ContextPerduException : Exception
    {
        public ContextPerduException() { }
        public ContextPerduException( string message ) : base( message ) { }
        public ContextPerduException( string message, System.Exception inner ) : base( message, inner ) { }
        /// <summary>
        /// Formatter-based deserialization calls this to rebuild the exception from stored state.
        /// </summary>
        protected ContextPerduException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context )
            : base( info, context )
        { }
    }
}
