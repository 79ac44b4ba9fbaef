/*
 * Defines a sealed, internal exception type that only carries a message and, optionally, the
 * exception that caused it.
 */
using System;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    internal sealed class HttpServerHealthException: Exception
    {
        public HttpServerHealthException(string message)
            : base(message) { }

        /// <summary>
        /// Keeps the causing exception reachable through InnerException.
        /// </summary>
        public HttpServerHealthException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
