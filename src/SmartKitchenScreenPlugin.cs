/*
 * Builds the plug-in's parts in a fixed order when the host creates it: the config and the
 * debug-log switch, the translations, and the licence client, which checks the licence at once.
 * Next comes the kitchen HTTP server, which must answer a health request with a fresh token before
 * the menu button is added. If the server start or the health check throws, the server and licence
 * client made so far are disposed and the exception goes on to the host. The constructor therefore
 * leaves no timer or listener running behind a failed start. Dispose takes the parts down in
 * reverse order and turns debug logging off.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    /// <summary>
    /// The class the host creates and disposes. Starts the licence check, the kitchen HTTP server
    /// (checked once through its own health endpoint) and the plug-in menu button.
    /// </summary>
    public sealed class SmartKitchenScreenPlugin : IFrontPlugin
    {
        private readonly SmartLicenseClient licenseClient;
        private readonly KitchenHttpServer httpServer;
        private readonly PluginButtons pluginButtons;

        public SmartKitchenScreenPlugin()
        {
            var config = new Config();
            PluginDebugLog.Enabled = config.data.DebugMode;
            var l10n = new TranslationService();
            licenseClient = new SmartLicenseClient(config, l10n);
            // Format "N" gives 32 hex digits with no dashes. A new token for each start lets
            // CheckHealth tell this server's answer from another process answering on the same
            // port.
            var healthToken = Guid.NewGuid().ToString("N");
            try
            {
                httpServer = KitchenHttpServer.Create(licenseClient, l10n, healthToken);
                CheckHealth(healthToken);
            }
            catch
            {
                // httpServer is still null when Create itself throws, hence the null-conditional
                // call.
                httpServer?.Dispose();
                licenseClient.Dispose();
                throw;
            }

            pluginButtons = new PluginButtons(l10n);
            PluginContext.Log.Info("SmartKitchen plug-in started.");
        }

        internal SmartLicenseClient LicenseClient => licenseClient;

        private static void CheckHealth(string healthToken)
        {
            string body;
            try
            {
                using (var client = new WebClient())
                {
                    // DownloadString throws WebException for a refused connection or a non-success
                    // status; both become HttpServerHealthException.
                    body = client.DownloadString($"http://127.0.0.1:{KitchenHttpServer.HttpPort}{KitchenHttpServer.HealthPath}");
                }
            }
            catch (WebException exception)
            {
                throw new HttpServerHealthException("SmartKitchen HTTP server did not answer its health check.", exception);
            }

            // A body that is the JSON literal null gives a null health object, which the ?. check
            // below rejects. A body that is not JSON at all throws a Json.NET exception instead,
            // which also reaches the constructor's catch.
            var health = JsonConvert.DeserializeAnonymousType(body, new { status = "", token = "" });
            if (health?.status != "ok" || health.token != healthToken)
            {
                throw new HttpServerHealthException("SmartKitchen HTTP server answered its health check with another token: " + body);
            }
        }

        /// <summary>
        /// This machine's first non-loopback IPv4 address, which kitchen screens connect to.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up)
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Select(unicastAddress => unicastAddress.Address)
                .FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(candidate));
            return address?.ToString() ?? IPAddress.Loopback.ToString();
        }

        public void Dispose()
        {
            pluginButtons.Dispose();
            httpServer.Dispose();
            licenseClient.Dispose();
            PluginDebugLog.Enabled = false;
            PluginContext.Log.Info("SmartKitchen plug-in stopped.");
        }
    }
}
