using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    /// <summary>
    /// Tells a client that went away from a real failure by the native error codes in the
    /// exception chain (HttpListenerException and SocketException are both Win32Exception, and
    /// an IOException or AggregateException carries them as inner exceptions).
    /// </summary>
    internal static class HttpClientDisconnectClassifier
    {
        // ERROR_NETNAME_DELETED, ERROR_BROKEN_PIPE, ERROR_CONNECTION_ABORTED, WSAECONNABORTED,
        // WSAECONNRESET, and WSAESHUTDOWN, which Mono reports for a broken pipe.
        private static readonly HashSet<int> DisconnectErrorCodes = new HashSet<int> { 64, 109, 1236, 10053, 10054, 10058 };

        public static bool IsClientDisconnect(Exception exception)
        {
            return GetChain(exception).OfType<Win32Exception>().Any(error => DisconnectErrorCodes.Contains(error.NativeErrorCode));
        }

        public static int? GetNativeErrorCode(Exception exception)
        {
            return GetChain(exception).OfType<Win32Exception>().Select(error => (int?)error.NativeErrorCode).FirstOrDefault();
        }

        private static IEnumerable<Exception> GetChain(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                yield return current;
            }
        }
    }
}
