/*
 * An exception type for connector failures that holds an optional message and inner exception;
 * because it is internal, only its own assembly can use it.
 */
using System;

namespace FunscriptIntegrationService.Connector.Exceptions
{
    class ConnectorException : Exception
    {
        public ConnectorException() { }

        public ConnectorException(String message) : base(message) { }

        public ConnectorException(String message, Exception innerException) : base(message, innerException) { }
    }
}
