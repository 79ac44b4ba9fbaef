/*
 * Tracks connected WebSocket clients as a list, each pairing its socket with a settable pin code.
 */
using System.Collections.Generic;
using System.Net.WebSockets;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    class ClientCollection : List<Client>
    {
        public void Add(WebSocket webSocket)
        {
            Add(new Client(webSocket));
        }
    }

    class Client
    {
        public WebSocket WebSocket { get; }
        /// <summary>
        /// Stays null until assigned, because the constructor sets only the socket.
        /// </summary>
        public string PinCode { get; set; }

        public Client(WebSocket webSocket)
        {
            WebSocket = webSocket;
        }
    }
}
