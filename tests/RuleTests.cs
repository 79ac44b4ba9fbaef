/*
 * Tests single rules of the plug-in one at a time: loading and saving the config with a backup,
 * translation lookup with arguments, how commands parse ids and status names and answer stale or
 * missing entities, and how transport exceptions are classified as client disconnects. The config
 * test needs only Host.Prepare's fresh directory, while the command test starts a full plug-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using RenviNo.SyrvePOS.SmartKitchenScreenPlugin;
using Resto.Front.Api.Data.Kitchen;
using Xunit;

namespace SmartKitchenScreenPlugin.Tests
{
    public class RuleTests
    {
        [Fact]
        public void Config_LoadsMainFileThenBackupThenDefaults_AndSaveKeepsThePreviousFileAsBackup()
        {
            // The directory is new, so no config file exists yet and the defaults apply.
            var main = Path.Combine(Host.Prepare(), "SmartKitchenScreen.config.json");
            var backup = main + ".bak";

            Assert.Equal(0, new Config().data.VirtualDevicesCount);
            var config = new Config();
            config.data.VirtualDevicesCount = 7;
            config.Save();
            config.data.VirtualDevicesCount = 8;
            config.Save();
            // The second save moves the file holding 7 into the backup before writing 8.
            Assert.Equal(7, (int)JObject.Parse(File.ReadAllText(backup))["VirtualDevicesCount"]);
            Assert.Equal(8, new Config().data.VirtualDevicesCount);

            File.WriteAllText(main, "{broken");
            // A broken main file falls back to the backup, and the backup's contents are then
            // written back as the main file.
            Assert.Equal(7, new Config().data.VirtualDevicesCount);
            Assert.Equal(7, (int)JObject.Parse(File.ReadAllText(main))["VirtualDevicesCount"]);

            // A "null" main file together with a broken backup leaves only the defaults, so the
            // count is 0.
            File.WriteAllText(main, "null");
            File.WriteAllText(backup, "{broken");
            Assert.Equal(0, new Config().data.VirtualDevicesCount);
        }

        [Fact]
        public void Translations_FillArguments_AndReportMissingIdsAndArguments()
        {
            var l10n = new TranslationService();
            var errors = new List<string>();

            Assert.Equal("Cannot change the status of kitchen item 42 to Served",
                l10n.GetString("warn-log-cannot-change-item-status", TranslationService.Args("item", 42, "status", "Served"), errors));
            Assert.Empty(errors);
            // An unknown id comes back as itself and adds one error.
            Assert.Equal("no-such-message", l10n.GetString("no-such-message", null, errors));
            // The placeholder stays when its argument is missing, which adds the second error.
            Assert.Equal("{ $plugin }: scan this code on the kitchen screen", l10n.GetString("window-qr-title", null, errors));
            Assert.Equal(2, errors.Count);
        }

        [Fact]
        public void Commands_ParseIdsAndStatusNames_AndAnswerStaleOrMissingEntities()
        {
            using (Host.Start())
            {
                var order = Host.DineInKitchenOrderId.ToString();
                Reply ChangeSoup(string oid, string status) =>
                    Host.Command(new { pin = "1111", action = "change-product-status", id = Host.SoupId.ToString(), oid, status });

                // The lowercase "processing2" and the colon suffix on the oid are both accepted.
                Assert.Equal(200, ChangeSoup(order + ":638400000000000000", "processing2").StatusCode);
                Assert.Equal(KitchenOrderItemProcessingStatus.Processing2, Host.KitchenItem(Host.SoupId).ProcessingStatus);
                // An oid with no Guid part, or a numeric status, gets 400 and leaves the item
                // unchanged.
                Assert.Equal(400, ChangeSoup("638400000000000000", "Processed").StatusCode);
                Assert.Equal(400, ChangeSoup(order, "5").StatusCode);
                Assert.Equal(KitchenOrderItemProcessingStatus.Processing2, Host.KitchenItem(Host.SoupId).ProcessingStatus);

                // An unknown kitchen order is expected to be answered with 200 and a full
                // "initial" snapshot instead of an error.
                var stale = ChangeSoup(Guid.NewGuid().ToString(), "Processed");
                Assert.Equal(200, stale.StatusCode);
                Assert.Equal("initial", (string)stale.Json["resultType"]);

                // An unknown item in a known order gets 404, and the reply carries no generation
                // header.
                var missingItem = Host.Command(new { pin = "1111", action = "change-product-status", id = Guid.NewGuid().ToString(), oid = order, status = "Processed" });
                Assert.Equal(404, missingItem.StatusCode);
                Assert.Equal("Kitchen order item not found", (string)missingItem.Json["message"]);
                Assert.False(missingItem.Headers.ContainsKey("X-SmartKitchen-Generation"));
                var missingItems = Host.Command(new { pin = "1111", action = "change-order-status", ids = new[] { Guid.NewGuid().ToString() }, oid = order, status = "Served" });
                Assert.Equal(404, missingItems.StatusCode);
                var missingProductItem = Host.Command(new { pin = "1111", action = "change-marking-code", kitchenOrderId = order, kitchenOrderProductItemId = Guid.NewGuid().ToString(), markingCode = "010" });
                Assert.Equal(404, missingProductItem.StatusCode);
            }
        }

        [Fact]
        public void DisconnectClassifier_RecognisesWhatMonosHttpListenerThrowsWhenTheClientIsGone()
        {
            var listener = new HttpListener();
            // This port is separate from the plug-in and licence ports.
            listener.Prefixes.Add("http://*:18779/");
            listener.Start();
            Exception gone;
            try
            {
                var pending = listener.GetContextAsync();
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, 18779);
                    var request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: localhost\r\n\r\n");
                    client.GetStream().Write(request, 0, request.Length);
                    var context = pending.Result;
                    // A zero linger makes Close reset the connection, so the server's later writes
                    // fail.
                    client.LingerState = new LingerOption(true, 0);
                    client.Close();
                    Thread.Sleep(200);
                    gone = Record.Exception(() =>
                    {
                        // Writing 8 MiB goes beyond the socket buffers, so one of the writes is
                        // sure to hit the reset.
                        for (var megabyte = 0; megabyte < 8; megabyte++)
                        {
                            context.Response.OutputStream.Write(new byte[1 << 20], 0, 1 << 20);
                        }
                    });
                }
            }
            finally
            {
                listener.Close();
            }

            Assert.True(HttpClientDisconnectClassifier.IsClientDisconnect(gone));
            Assert.NotNull(HttpClientDisconnectClassifier.GetNativeErrorCode(gone));
            // A refused connection is not a client disconnect, but its socket error code is still
            // reported.
            var refused = new IOException("Connection refused", new SocketException((int)SocketError.ConnectionRefused));
            Assert.False(HttpClientDisconnectClassifier.IsClientDisconnect(refused));
            Assert.Equal((int)SocketError.ConnectionRefused, HttpClientDisconnectClassifier.GetNativeErrorCode(refused));
            Assert.False(HttpClientDisconnectClassifier.IsClientDisconnect(new InvalidOperationException()));
            Assert.Null(HttpClientDisconnectClassifier.GetNativeErrorCode(new InvalidOperationException()));
        }
    }
}
