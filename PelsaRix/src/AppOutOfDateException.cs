/*
 * A serializable exception type that adds no state of its own and only forwards a message and
 * inner exception to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace PelsaRix
{
    [Serializable]
    class AppOutOfDateException : Exception
    {
        public AppOutOfDateException()
        {
        }

        public AppOutOfDateException(string message) : base(message)
        {
        }

        public AppOutOfDateException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data by handing it to the base constructor.
        /// </summary>
        protected AppOutOfDateException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
