namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Used to identify a problem in the inf that prevents it from being parsed.
    /// </summary>
    public class ParsingException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ParsingException" /> class.
        /// </summary>
        public ParsingException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParsingException" /> class
        /// with the specified message.
        /// </summary>
        /// <param name="message">
        /// The message that describes the exception.
        /// </param>
        public ParsingException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParsingException"/> class.
        /// </summary>
        /// <param name="innerException">The inner exception.</param>
        public ParsingException(Exception innerException)
            : base("See inner exception for details", innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParsingException" />
        /// with the specified message and exception.
        /// </summary>
        /// <param name="message">
        /// The message that describes the exception.
        /// </param>
        /// <param name="innerException">
        /// The exception that is the cause of the current exception.
        /// </param>
        public ParsingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParsingException"/> class.
        /// </summary>
        /// <param name="url">The URL of the document being parsed.</param>
        /// <param name="message">The message.</param>
        /// <param name="lineNumber">The line number being parsed.</param>
        public ParsingException(string url, string message, int lineNumber)
            : base(message + " File: " + url + "  Line number " + lineNumber + ".")
        {
            // Url and LineNumber are set only by these two constructors; the others leave them
            // null and 0.
            this.Url = url;
            this.LineNumber = lineNumber;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParsingException" />
        /// with the specified message and exception.
        /// </summary>
        /// <param name="url">The URL of the document being parsed.</param>
        /// <param name="message">
        /// The message that describes the exception.
        /// </param>
        /// <param name="innerException">
        /// The exception that is the cause of the current exception.
        /// </param>
        /// <param name="lineNumber">The line number within the input data
        /// that was being parsed when the exception occurred.
        /// </param>
        public ParsingException(string url, string message, Exception innerException, int lineNumber)
            : base(message + " File: " + url + "  Line number " + lineNumber + ".", innerException)
        {
            // The message embeds the file and line, so callers can log Message without also
            // reading Url and LineNumber.
            this.Url = url;
            this.LineNumber = lineNumber;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParsingException" />
        /// with the specified serialization information and context.
        /// </summary>
        /// <param name="info">
        /// The System.Runtime.Serialization.SerializationInfo that holds the serialized
        /// object data about the exception being thrown.
        /// </param>
        /// <param name="context">
        /// The System.Runtime.Serialization.StreamingContext that contains contextual information
        /// about the source or destination.
        /// </param>
        protected ParsingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Gets the URL of the document being parsed.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Gets the line number within the input data being parsed when the
        /// exception occurred.
        /// </summary>
        public int LineNumber { get; private set; }
    }
}
