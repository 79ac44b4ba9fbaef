/*
 * Runs the plug-in end to end the way the host does: each test starts a fresh plug-in through
 * Host, sends real HTTP requests, and checks both the replies and the host objects the commands
 * changed. The tests cover the health check, refusal without a licence, the initial snapshot,
 * status and marking-code commands, each step of the request gate, the QR window on a UI thread,
 * and the debug log. Each plug-in is disposed in a using block so the fixed port is free for the
 * next test, and shared settings that a test changes are restored in finally.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Newtonsoft.Json.Linq;
using RenviNo.SyrvePOS.SmartKitchenScreenPlugin;
using RenviNo.SyrvePOS.SmartKitchenScreenPlugin.Properties;
using Resto.Front.Api.Data.Kitchen;
using Xunit;
using ZXing;

namespace SmartKitchenScreenPlugin.Tests
{
    public class PluginTests
    {
        [Fact]
        public void PluginStartedAsTheHostDoes_AnswersHealthOnLoopback_AndFreesItsPortOnDispose()
        {
            var plugin = Host.Start();
            // No token is sent, so the health endpoint has to answer without authorization.
            var reply = Host.Send("GET", "/api/health", token: null);
            // Disposed before the asserts, so the port check below tests the released listener and
            // a failing assert cannot leave the plug-in running.
            plugin.Dispose();

            Assert.Equal(200, reply.StatusCode);
            Assert.Equal("ok", (string)reply.Json["status"]);
            // The token in the reply is expected to be 32 lowercase hex digits, not the configured
            // "test-token".
            Assert.Matches("^[0-9a-f]{32}$", (string)reply.Json["token"]);
            // Start throws a SocketException if the plug-in still holds the port.
            var listener = new TcpListener(IPAddress.Any, Host.Port);
            listener.Start();
            listener.Stop();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Command_WithoutValidLicence_GetsLicenceErrorWithTheClientsMessage(bool serverRefuses)
        {
            // With serverRefuses false, nothing listens at the URL, so the client cannot connect;
            // with it true, the licence server answers with its refusal message.
            var licenseServer = serverRefuses ? LicenseServer.Program.Start(Host.LicenseServerUrl) : null;
            try
            {
                using (var plugin = Host.Start(licensed: false))
                {
                    var reply = Host.Command(new { pin = "1111", action = "init" });

                    Assert.Equal("license-error", (string)reply.Json["resultType"]);
                    Assert.False((bool)reply.Json["result"]);
                    Assert.Equal(serverRefuses ? LicenseServer.Program.RefusalMessage : "The licence server cannot be reached", (string)reply.Json["message"]);
                    // A last-response time is expected only when a server actually answered.
                    Assert.Equal(serverRefuses, new Config().data.LastLicenseServerResponseDateTime > DateTime.MinValue);
                }
            }
            finally
            {
                // Closed in finally so that port 18778 is free even when an assert fails.
                licenseServer?.Close();
            }
        }

        [Fact]
        public void Init_SendsTheHostGroupsSectionsAndOpenOrders_WithRisingGeneration()
        {
            using (Host.Start())
            {
                var first = Host.Command(new { pin = "1111", action = "init" });
                var second = Host.Command(new { pin = "1111", action = "init" });

                // Two identical inits must still return increasing generation numbers.
                Assert.True(second.Generation > first.Generation);
                var json = first.Json;
                Assert.Equal("initial", (string)json["resultType"]);
                Assert.Equal("nomenclature-blob", (string)json["nomenclature"]);
                Assert.Equal(new[] { "Hot kitchen" }, json["sections"].Select(section => (string)section["name"]));
                // The key is "Status" with a capital S, and the value is compared as the enum's
                // integer.
                Assert.Equal((int)KitchenOrderItemProcessingStatus.Processed, (int)json["sections"][0]["statuses"][0]["Status"]);
                var orders = json["orders"];
                // Of the five kitchen orders in the state, only the dine-in and delivery orders
                // are expected.
                Assert.Equal(2, orders.Count());
                var dineIn = orders.Single(order => (string)order["id"] == Host.DineInKitchenOrderId.ToString());
                Assert.Equal(2, (int)dineIn["persons"]);
                Assert.Equal("Anna", (string)dineIn["login"]);
                Assert.False((bool)dineIn["isDelivery"]);
                Assert.Equal(new[] { Host.SoupId.ToString(), Host.WaterId.ToString() }, dineIn["order"].Select(item => (string)item["id"]));
                var soup = dineIn["order"][0];
                // The product's Name is expected here, not its KitchenName "Borscht (hot)".
                Assert.Equal("Borscht", (string)soup["name"]);
                Assert.Equal("No garlic", (string)soup["comment"]);
                Assert.Equal("Course 1", (string)soup["priorityName"]);
                Assert.Equal("Sour cream", (string)soup["additives"][0]["name"]);
                Assert.Equal("2026-12-13T19:00:30", (string)soup["deadlineDateTime"]);
                var delivery = orders.Single(order => (bool)order["isDelivery"]);
                Assert.Equal("Without waiter", (string)delivery["login"]);
                Assert.Equal("2026-12-13T20:30:00", (string)delivery["expectedDeliveryTime"]);
            }
        }

        [Fact]
        public void ChangeProductStatus_ChangesTheHostItem_AndRepliesWithTheNewSnapshot()
        {
            using (Host.Start())
            {
                // The oid is the kitchen order id followed by a colon and a number; the test
                // expects this form to be accepted.
                var reply = Host.Command(new { pin = "1111", action = "change-product-status", id = Host.SoupId.ToString(), oid = Host.DineInKitchenOrderId + ":638400000000000000", status = "Processed" });

                Assert.Equal(KitchenOrderItemProcessingStatus.Processed, Host.KitchenItem(Host.SoupId).ProcessingStatus);
                Assert.Equal(200, reply.StatusCode);
                // The JSONPath filter picks the dine-in order out of the snapshot that comes back
                // with the command reply.
                Assert.Equal("Processed", (string)reply.Json.SelectToken($"orders[?(@.id == '{Host.DineInKitchenOrderId}')].order[0].status"));
                Assert.True(reply.Generation > 0);
            }
        }

        [Fact]
        public void ChangeOrderStatus_ChangesEveryRequestedHostItem_AndRepliesWithTheNewSnapshot()
        {
            using (Host.Start())
            {
                // The lowercase "served" is expected to parse, and both listed items should
                // change.
                var reply = Host.Command(new { pin = "1111", action = "change-order-status", ids = new[] { Host.SoupId.ToString(), Host.WaterId.ToString() }, oid = Host.DineInKitchenOrderId.ToString(), status = "served" });

                Assert.Equal(KitchenOrderItemProcessingStatus.Served, Host.KitchenItem(Host.SoupId).ProcessingStatus);
                Assert.Equal(KitchenOrderItemProcessingStatus.Served, Host.KitchenItem(Host.WaterId).ProcessingStatus);
                // The salad was not listed, so it keeps its default Idle status.
                Assert.Equal(KitchenOrderItemProcessingStatus.Idle, Host.KitchenItem(Host.SaladId).ProcessingStatus);
                Assert.Equal(new[] { "Served", "Served" }, reply.Json.SelectTokens($"orders[?(@.id == '{Host.DineInKitchenOrderId}')].order[*].status").Select(status => (string)status));
            }
        }

        [Fact]
        public void ChangeMarkingCode_WritesTheCodeToTheBaseOrderItem_AndOeancIsSentOnlyWhenScanningIsEnabled()
        {
            using (Host.Start())
            {
                var waterPath = $"orders[?(@.id == '{Host.DineInKitchenOrderId}')].order[1]";
                // While scanning is off, the water item carries no OEANC.
                Assert.Null((string)Host.Command(new { pin = "1111", action = "init" }).Json.SelectToken(waterPath)["OEANC"]);
                // Settings.Default is shared by every test, so the finally block turns this
                // setting off again.
                Settings.Default["MARK_SCAN_ENABLED"] = true;
                try
                {
                    var reply = Host.Command(new { pin = "1111", action = "change-marking-code", kitchenOrderId = Host.DineInKitchenOrderId.ToString(), kitchenOrderProductItemId = Host.WaterId.ToString(), markingCode = "0104600000000000215abc" });

                    // Written through the kitchen ids, the code is expected on the base order item
                    // that has the same id.
                    Assert.Equal("0104600000000000215abc", Host.State.Orders[0].Items[1].CommodityMark);
                    Assert.Equal("0104600000000000215abc", (string)reply.Json.SelectToken(waterPath)["commodityMark"]);
                    Assert.Equal("2201101100", (string)reply.Json.SelectToken(waterPath)["OEANC"]);
                }
                finally
                {
                    Settings.Default["MARK_SCAN_ENABLED"] = false;
                }
            }
        }

        [Fact]
        public void Gate_RefusesEachRequestThatFailsAStep()
        {
            using (Host.Start())
            {
                // The preflight request is answered with 204 without a token.
                Assert.Equal(204, Host.Send("OPTIONS", "/api/", token: null).StatusCode);
                // Each request below fails exactly one step and passes every step before it, so
                // the expected message also fixes the order of the checks.
                Assert.Equal(401, Host.Send("POST", "/api/", "{\"pin\":\"1111\",\"action\":\"init\"}", token: "wrong").StatusCode);
                // A refusal with 413 comes from the declared length alone, because no body is
                // sent.
                Assert.Equal(413, Host.Send("POST", "/api/", contentLength: 2 * 1024 * 1024).StatusCode);
                AssertBadRequest(Host.Send("POST", "/api/", " "), "Empty body");
                AssertBadRequest(Host.Send("POST", "/api/", "{pin:"), "Invalid JSON");
                AssertBadRequest(Host.Command(new { action = "init" }), "Missing PIN code");
                AssertPinError(Host.Command(new { pin = "0000", action = "init" }), "Wrong PIN code");
                AssertPinError(Host.Command(new { pin = "2222", action = "init" }), "Your shift is not open");
                AssertBadRequest(Host.Command(new { pin = "1111" }), "Missing action");
                AssertBadRequest(Host.Command(new { pin = "1111", action = "dance" }), "Unknown action");
                AssertPinError(Host.Command(new { pin = "1111", action = "init" }, IPAddress.Parse("127.0.0.2")), "The licence allows no more kitchen screens");
                // This changes the shared state; the next test's Prepare builds a new one.
                Host.State.CashRegisters[0].CafeSession = null;
                AssertPinError(Host.Command(new { pin = "1111", action = "init" }), "The cafe session is not open");
            }
        }

        [Fact]
        public void QrWindow_OpensFromThePluginMenuButton_ShowsAddressAndPort_AndClosesOnClick()
        {
            using (Host.Start())
            {
                QrSettingsForm form = null;
                string title = null, close = null, qr = null;
                Exception failure = null;
                // The form needs an STA thread running its own message loop, so the window is
                // driven on a separate thread.
                var ui = new Thread(() =>
                {
                    // The callback has to return after showing the form, because the form is then
                    // looked up in OpenForms.
                    Host.State.PluginsMenu.Single(button => button.Caption == "SmartKitchen: QR settings").Callback();
                    form = Application.OpenForms.OfType<QrSettingsForm>().Single();
                    // The inspection is queued, so it runs only once Application.Run below starts
                    // pumping messages.
                    form.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            title = form.Controls.OfType<LabelControl>().Single().Text;
                            var closeButton = form.Controls.OfType<SimpleButton>().Single();
                            close = closeButton.Text;
                            // ZXing reads the drawn image, and the result is null when no code can
                            // be decoded.
                            qr = new BarcodeReader().Decode((Bitmap)form.Controls.OfType<PictureBox>().Single().Image)?.Text;
                            closeButton.PerformClick();
                        }
                        catch (Exception exception)
                        {
                            // The failure is recorded and the form is closed, so the loop still
                            // ends and the main thread can report the error.
                            failure = exception;
                            form.Close();
                        }
                    }));
                    // Attached before Run and before the queued action runs; closing the form then
                    // ends the loop and the thread.
                    form.FormClosed += (sender, e) => Application.ExitThread();
                    Application.Run();
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();

                // The timeout makes a window that never closes fail the test instead of hanging
                // it.
                Assert.True(ui.Join(TimeSpan.FromSeconds(30)));
                Assert.Null(failure);
                Assert.True(form.IsDisposed);
                Assert.Equal("SmartKitchen for Syrve: scan this code on the kitchen screen", title);
                Assert.Equal("Close", close);
                // The QR text must match this JSON exactly, including its spacing.
                Assert.Equal($"{{\"ip\":\"{RenviNo.SyrvePOS.SmartKitchenScreenPlugin.SmartKitchenScreenPlugin.GetLocalIPAddress()}\", \"port\": {Host.Port}}}", qr);
            }
        }

        [Fact]
        public void DebugLog_IsWrittenOnlyWhileDebugModeIsOn()
        {
            // Each pass gets its own configs directory, and after disposal
            // PluginContext.Integration still points to that pass's directory.
            foreach (var debugMode in new[] { true, false })
            {
                using (Host.Start(debugMode: debugMode))
                {
                    Host.Command(new { pin = "1111", action = "init" });
                }

                var logPath = Path.Combine(Resto.Front.Api.PluginContext.Integration.GetConfigsDirectoryPath(), "SmartKitchenScreen.debug.log");
                Assert.Equal(debugMode, File.Exists(logPath));
                if (debugMode)
                {
                    // The log must start with a timestamp such as "2026-12-13 19:00:00.000 [INFO]
                    // ".
                    Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[INFO\] ", File.ReadAllText(logPath));
                    Assert.Contains("action=init", File.ReadAllText(logPath));
                }
            }
        }

        private static void AssertBadRequest(Reply reply, string message)
        {
            Assert.Equal(400, reply.StatusCode);
            Assert.Equal(message, (string)reply.Json["message"]);
        }

        /// <summary>
        /// Only the result type and message are checked, not the HTTP status.
        /// </summary>
        private static void AssertPinError(Reply reply, string message)
        {
            Assert.Equal("pin-error", (string)reply.Json["resultType"]);
            Assert.Equal(message, (string)reply.Json["message"]);
        }
    }
}
