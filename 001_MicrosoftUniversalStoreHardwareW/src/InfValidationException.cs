/*
 * Exception type with the three usual constructors: no arguments, a message, or a message with an
 * inner exception.
 */
using System;

namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    public class InfValidationException : Exception
    {
        public InfValidationException()
        {
        }

        public InfValidationException(string message) : base(message)
        {
        }

        public InfValidationException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
