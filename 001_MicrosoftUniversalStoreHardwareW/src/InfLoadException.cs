/*
 * Exception raised when an INF file cannot be loaded; marked Serializable and given the standard
 * serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    [Serializable]
    public class InfLoadException : Exception
    {
        public InfLoadException()
        {
        }

        public InfLoadException(string message) : base(message)
        {
        }

        public InfLoadException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Used by serialization to rebuild the exception.
        /// </summary>
        protected InfLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
