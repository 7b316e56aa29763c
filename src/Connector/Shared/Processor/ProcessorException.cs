/*
 * Exception type for the processor namespace, offering the three usual constructors: none, a
 * message, or a message with the exception that caused it.
 */
using System;

namespace FunscriptIntegrationService.Connector.Shared.Processor
{
    /// <summary>
    /// Derives straight from Exception, so handlers that catch Exception also catch it.
    /// </summary>
    public class ProcessorException : Exception
    {
        /// <summary>
        /// Constructs a new <see cref="ProcessorException"/>.
        /// </summary>
        public ProcessorException()
        {
        }

        /// <summary>
        /// Constructs a new <see cref="ProcessorException"/> with a given <paramref name="message"/>.
        /// </summary>
        public ProcessorException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructs a new <see cref="ProcessorException"/> with a given <paramref name="message"/>
        /// and <paramref name="innerException"/>.
        /// </summary>
        public ProcessorException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
