/*
 * Exception type whose reason text becomes the message of its ApplicationException base.
 */
using System;

namespace PelsaRix {

    public class WorkCannotContinueException : ApplicationException {

        public WorkCannotContinueException(string reason) : base(reason) { }

        /// <summary>
        /// Keeps the causing exception available as InnerException.
        /// </summary>
        public WorkCannotContinueException(string reason, Exception innerException) : base(reason, innerException) { }
    }
}
