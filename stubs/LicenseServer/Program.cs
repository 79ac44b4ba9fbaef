// Stand-in for the vendor's licence server (not the vendor's code): a small program on a loopback
// URL that refuses every request with valid false and a message. It grants no licence at all.
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    public static class Program
    {
        public const string RefusalMessage = "Licence refused: this terminals group has no SmartKitchen licence.";

        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://127.0.0.1:8778/";
            Start(url);
            Console.WriteLine("Licence server stand-in refusing every request on " + url);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on the URL (a prefix ending in '/') until the listener is closed.</summary>
        public static HttpListener Start(string url)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() => Refuse(listener)) { IsBackground = true }.Start();
            return listener;
        }

        private static void Refuse(HttpListener listener)
        {
            var body = Encoding.UTF8.GetBytes("{\"valid\":false,\"message\":\"" + RefusalMessage + "\"}");
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext fails once the listener is closed.
                    return;
                }

                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
