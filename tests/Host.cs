/*
 * Sets up the process-wide state that the plug-in reads, then drives the plug-in only through raw
 * HTTP on loopback. The static constructor writes the port, token, scan PIN and licence URL into
 * Settings.Default once, before any test touches Host. Prepare replaces the PluginContext log,
 * integration and operation state on each call, so every test gets a fresh temp configs directory
 * and a new graph of sections, users and orders. Start calls Prepare before it constructs the
 * plug-in. Test parallelization is turned off because every test shares the fixed port, the static
 * PluginContext and Settings.Default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenviNo.SyrvePOS.SmartKitchenScreenPlugin;
using RenviNo.SyrvePOS.SmartKitchenScreenPlugin.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartKitchenScreenPlugin.Tests
{
    /// <summary>
    /// Does the host's part for the tests: fills the Front API stand-in, creates the plug-in as the
    /// host does, and talks HTTP to it over loopback.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// The plug-in is configured to listen on this fixed port, so a plug-in left undisposed
        /// would block every later test.
        /// </summary>
        public const int Port = 18777;
        public const string Token = "test-token";
        /// <summary>
        /// Nothing listens here unless a test starts the licence server, so the licence client
        /// fails to reach it by default.
        /// </summary>
        public const string LicenseServerUrl = "http://127.0.0.1:18778/";
        /// <summary>
        /// These ids are static, so they stay the same for the whole run, while each CreateState
        /// call builds new objects that reuse them; tests then find host items and reply entries by
        /// these ids.
        /// </summary>
        public static readonly Guid HostGroupId = Guid.NewGuid();
        public static readonly Guid DineInOrderId = Guid.NewGuid(), DeliveryOrderId = Guid.NewGuid();
        public static readonly Guid DineInKitchenOrderId = Guid.NewGuid(), SoupId = Guid.NewGuid(), SaladId = Guid.NewGuid(), WaterId = Guid.NewGuid();

        /// <summary>
        /// Runs before the first use of Host, so the settings are in place before any plug-in is
        /// created.
        /// </summary>
        static Host()
        {
            Settings.Default["HTTP_PORT"] = Port;
            Settings.Default["HTTP_TOKEN"] = Token;
            // Matches the PIN of the "Scanner" user that CreateState adds.
            Settings.Default["MARK_SCAN_PIN"] = "9999";
            Settings.Default["LICENSE_SERVER_URL"] = LicenseServerUrl;
        }

        /// <summary>
        /// Reads the current PluginContext value, which each Prepare replaces, so it has to be read
        /// after Start and not cached across tests.
        /// </summary>
        public static OperationService State => PluginContext.Operations;

        /// <summary>Sets PluginContext as the host does, with a new configs directory.</summary>
        public static string Prepare(bool debugMode = false)
        {
            // A new directory per call means config, backup and debug-log files from one test are
            // never seen by another.
            var configs = Path.Combine(Path.GetTempPath(), "skp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(configs);
            if (debugMode)
            {
                // Written before the plug-in exists; DebugLog_IsWrittenOnlyWhileDebugModeIsOn
                // depends on this file to turn debug mode on.
                File.WriteAllText(Path.Combine(configs, "SmartKitchenScreen.config.json"), "{\"DebugMode\": true}");
            }

            // TextWriter.Null discards every log line, so tests do not write to the console.
            PluginContext.Log = new Log(TextWriter.Null);
            PluginContext.Integration = new Integration(configs);
            PluginContext.Operations = CreateState();
            // Returned so that RuleTests can build config file paths without starting a plug-in.
            return configs;
        }

        /// <summary>Creates the plug-in; unless licensed is false, the test sets the licence client's fields.</summary>
        public static RenviNo.SyrvePOS.SmartKitchenScreenPlugin.SmartKitchenScreenPlugin Start(bool licensed = true, bool debugMode = false)
        {
            Prepare(debugMode);
            var plugin = new RenviNo.SyrvePOS.SmartKitchenScreenPlugin.SmartKitchenScreenPlugin();
            if (licensed)
            {
                // Setting the licence fields directly means no licence server is needed; with
                // Virtual = 1, the gate test expects a second client address to be refused.
                plugin.LicenseClient.licenseValid = true;
                plugin.LicenseClient.licenseData = new SmartLicenseClient.LicenseData { Virtual = 1 };
                // The init test expects this text to come back unchanged as "nomenclature".
                plugin.LicenseClient.nomenclatureStringBlob = "nomenclature-blob";
            }

            return plugin;
        }

        private static OperationService CreateState()
        {
            var hostGroup = new TerminalsGroup { Id = HostGroupId, Name = "Main hall" };
            // Only this section belongs to the host group, and the init test expects it to be the
            // only section returned; the bar section uses a different group.
            var hot = new RestaurantSection { Id = Guid.NewGuid(), Name = "Hot kitchen", TerminalsGroup = hostGroup, KitchenCoursesEnabled = true };
            hot.KitchenStatuses.Add(new KitchenStatusInfo { Status = KitchenOrderItemProcessingStatus.Processed, Name = "Ready" });
            var bar = new RestaurantSection { Id = Guid.NewGuid(), Name = "Terrace bar", TerminalsGroup = new TerminalsGroup { Id = Guid.NewGuid() } };
            var soup = new Product { Id = Guid.NewGuid(), Name = "Borscht", KitchenName = "Borscht (hot)" };
            // The marking-code test expects this code as "OEANC" once scanning is enabled.
            var water = new Product { Id = Guid.NewGuid(), Name = "Water", OuterEconomicActivityNomenclatureCode = "2201101100" };
            // Anna has an open shift, Boris's shift is closed (the gate expects "Your shift is not
            // open"), and Scanner's PIN matches MARK_SCAN_PIN. The two guests give "persons" = 2.
            var state = new OperationService
            {
                HostTerminalsGroup = hostGroup,
                RestaurantSections = { hot, bar },
                CashRegisters = { new CashRegisterInfo { CafeSession = new CafeSession() } },
                Users =
                {
                    new User { Name = "Anna", Pin = "1111", IsSessionOpen = true },
                    new User { Name = "Boris", Pin = "2222", IsSessionOpen = false },
                    new User { Name = "Scanner", Pin = "9999", IsSessionOpen = true }
                },
                Orders = { new Order { Id = DineInOrderId, Number = 1, Guests = { "Guest 1", "Guest 2" }, Items = { OrderItem(SoupId, soup), OrderItem(WaterId, water) } } },
                DeliveryOrders = { new DeliveryOrder { Id = DeliveryOrderId, Number = 2, ExpectedDeliverTime = new DateTime(2026, 12, 13, 20, 30, 0) } }
            };

            var dineIn = KitchenOrder(DineInKitchenOrderId, DineInOrderId, OrderServiceTypes.Common, state,
                KitchenItem(SoupId, soup, hot), KitchenItem(SaladId, new Product { Id = Guid.NewGuid(), Name = "Salad" }, hot), KitchenItem(WaterId, water, hot));
            dineIn.Waiter = state.Users[0];
            dineIn.Items[0].Course = 1;
            dineIn.Items[0].Comment = new ItemComment { Comment = "No garlic" };
            dineIn.Items[0].Modifiers.Add(new KitchenOrderModifierItem { Id = Guid.NewGuid(), Amount = 1, Product = new Product { Name = "Sour cream" } });
            // The deleted salad must be left out of the init reply, which lists only soup and
            // water.
            dineIn.Items[1].Deleted = true;
            // This order has no waiter, so the init test expects "Without waiter" as its login.
            KitchenOrder(Guid.NewGuid(), DeliveryOrderId, OrderServiceTypes.DeliveryByCourier, state, KitchenItem(Guid.NewGuid(), water, hot));
            // Adds one kitchen order for a closed base order and one for a deleted base order;
            // since init returns only 2 orders, both must be filtered out.
            foreach (var status in new[] { OrderStatus.Closed, OrderStatus.Deleted })
            {
                var baseOrder = new Order { Id = Guid.NewGuid(), Status = status };
                state.Orders.Add(baseOrder);
                KitchenOrder(Guid.NewGuid(), baseOrder.Id, OrderServiceTypes.Common, state, KitchenItem(Guid.NewGuid(), soup, hot));
            }

            // This order has only a deleted item, and it also has to be excluded from the count of
            // 2.
            var onlyDeleted = KitchenOrder(Guid.NewGuid(), DineInOrderId, OrderServiceTypes.Common, state, KitchenItem(Guid.NewGuid(), soup, hot));
            onlyDeleted.Items[0].Deleted = true;
            return state;
        }

        /// <summary>
        /// Base-order items reuse the kitchen item ids, so a marking code sent with a kitchen item
        /// id is expected to land on State.Orders[0].Items[1].
        /// </summary>
        private static OrderProductItem OrderItem(Guid id, Product product) => new OrderProductItem { Id = id, Product = product };

        private static KitchenOrderProductItem KitchenItem(Guid id, Product product, RestaurantSection kitchen)
        {
            // The init test expects a deadline of 19:00:30 for the soup, which is 30 seconds after
            // this print time.
            return new KitchenOrderProductItem { Id = id, Product = product, Kitchen = kitchen, Amount = 1, PrintTime = new DateTime(2026, 12, 13, 19, 0, 0) };
        }

        private static KitchenOrder KitchenOrder(Guid id, Guid baseOrderId, OrderServiceTypes serviceType, OperationService state, params KitchenOrderProductItem[] items)
        {
            var order = new KitchenOrder { Id = id, BaseOrderId = baseOrderId, OrderType = new OrderType { Name = serviceType.ToString(), OrderServiceType = serviceType } };
            order.Items.AddRange(items);
            // The order is added to the state before it is returned, so callers can still change
            // its items afterwards.
            state.KitchenOrders.Add(order);
            return order;
        }

        /// <summary>
        /// Single throws when no item or more than one item has the id, which is why the extra
        /// orders use new Guids.
        /// </summary>
        public static KitchenOrderProductItem KitchenItem(Guid id) => State.KitchenOrders.SelectMany(order => order.Items).Single(item => item.Id == id);

        /// <summary>Sends a command as a kitchen screen does: POST /api/ with the token.</summary>
        public static Reply Command(object command, IPAddress from = null) => Send("POST", "/api/", JObject.FromObject(command).ToString(), from: from);

        /// <summary>Plain HTTP/1.1 over a socket, so that the client address and headers are the test's own.</summary>
        public static Reply Send(string method, string path, string body = null, string token = Token, IPAddress from = null, long? contentLength = null)
        {
            using (var client = new TcpClient(new IPEndPoint(from ?? IPAddress.Loopback, 0)))
            {
                client.Connect(IPAddress.Loopback, Port);
                var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                // "Connection: close" makes the server end the stream, so ReadToEnd can return.
                // The Content-Length can be overstated, as in the 413 test, which claims 2 MiB and
                // sends nothing. A null token leaves out Authorization.
                var head = $"{method} {path} HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\nContent-Length: {contentLength ?? bytes.Length}\r\n"
                    + (token == null ? string.Empty : $"Authorization: Bearer {token}\r\n") + "\r\n";
                var stream = client.GetStream();
                var request = Encoding.ASCII.GetBytes(head).Concat(bytes).ToArray();
                stream.Write(request, 0, request.Length);
                var response = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                // The head ends at the first blank line, and everything after it is taken as the
                // body.
                var split = response.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                var lines = response.Substring(0, split).Split(new[] { "\r\n" }, StringSplitOptions.None);
                // The status code is the second space-separated token, so "HTTP/1.1 200 OK" gives
                // 200. Headers are split at the first colon only and are keyed without regard to
                // case.
                return new Reply
                {
                    StatusCode = int.Parse(lines[0].Split(' ')[1]),
                    Headers = lines.Skip(1).Select(line => line.Split(new[] { ':' }, 2)).ToDictionary(pair => pair[0], pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase),
                    Body = response.Substring(split + 4)
                };
            }
        }
    }

    internal sealed class Reply
    {
        public int StatusCode { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// DateParseHandling.None keeps dates as the literal strings sent, so tests compare text
        /// such as "2026-12-13T19:00:30" exactly.
        /// </summary>
        public JObject Json => JsonConvert.DeserializeObject<JObject>(Body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        /// <summary>
        /// Throws if the header is absent; RuleTests checks for its absence with
        /// Headers.ContainsKey instead.
        /// </summary>
        public long Generation => long.Parse(Headers["X-SmartKitchen-Generation"]);
    }
}
