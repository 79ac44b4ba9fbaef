/*
 * Runs an HTTP JSON API for kitchen screens on top of the POS front API, serving a snapshot of
 * kitchen orders and applying status and marking-code changes sent back by the screens. Each
 * accepted connection goes through ProcessRequestSafelyAsync, which wraps ProcessRequestAsync.
 * ProcessRequestAsync applies a fixed chain of checks: health probe, CORS preflight, bearer token,
 * license, body size, JSON, PIN, open cafe session and virtual-device limit. Only after that chain
 * does it dispatch on the action. Reads and commands run through operationsGate, and every
 * successful command answers with a freshly composed snapshot whose generation number comes from
 * RecordSnapshot. A background loop expires idle clients from the device buffer, and Dispose stops
 * both loops and waits briefly for in-flight requests.
 */
#nullable enable
#pragma warning disable CS0168 // Variable is declared but never used
#pragma warning disable CS8073 // Impossible null-checks are generated for types that cannot be null in C#9

using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    /// <summary>
    /// Owns the listener, the two background loops and the per-client bookkeeping; instances are
    /// built only through Create so that a failed start never leaves a half-running server behind.
    /// </summary>
    internal sealed class KitchenHttpServer : IDisposable
    {
        /// <summary>
        /// Seconds without a request after which a client leaves the device buffer; ComposeOrder's
        /// items also use it as the cooking time when an item has none.
        /// </summary>
        private const int ClientTimeoutSeconds = 30;
        /// <summary>
        /// Upper bound of 1 MiB (1,048,576 bytes) on the declared request length; larger requests
        /// get 413 before the body is read.
        /// </summary>
        private const long MaxRequestBodyBytes = 1024 * 1024;
        internal const string HealthPath = "/api/health";

        private readonly SmartLicenseClient licenseClient;
        private readonly TranslationService l10n;
        private readonly string healthToken;
        private readonly HttpListener listener = new HttpListener();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Maps client IP to the UTC time of its last accepted command; its size is the number of
        /// virtual devices in use and is guarded by clientBufferSync.
        /// </summary>
        private readonly Dictionary<string, DateTime> clientBuffer = new Dictionary<string, DateTime>();
        private readonly object clientBufferSync = new object();
        /// <summary>
        /// Case-insensitive lookup from the status names screens send to the API enum, so
        /// "processed" and "Processed" both resolve.
        /// </summary>
        private readonly Dictionary<string, KitchenOrderItemProcessingStatus> itemStatuses;
        /// <summary>
        /// Tasks of requests still running, keyed by request id, so Dispose can wait for them;
        /// entries remove themselves when their task ends.
        /// </summary>
        private readonly ConcurrentDictionary<int, Task> activeRequests = new ConcurrentDictionary<int, Task>();
        /// <summary>
        /// Concurrent request count per client address, used only for diagnostics in the debug log;
        /// health probes are not counted.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> inFlightRequestsByClient = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly object snapshotSync = new object();
        private readonly KitchenOperationsGate operationsGate = new KitchenOperationsGate();
        private readonly string frontApiVersion;
        private Task? listenerTask;
        private Task? cleanupTask;
        private Task? completionTask;
        private int requestSequence;
        /// <summary>
        /// Set to 1 once by Dispose through Interlocked.Exchange; read with Volatile.Read to tell
        /// shutdown disconnects from client aborts.
        /// </summary>
        private int disposed;
        /// <summary>
        /// Increases by one per composed snapshot under snapshotSync; its value is sent to screens
        /// as the X-SmartKitchen-Generation header.
        /// </summary>
        private long snapshotSequence;
        /// <summary>
        /// Kitchen order ids in the last composed snapshot, replaced wholesale on each snapshot so
        /// the next one can log which orders appeared or vanished.
        /// </summary>
        private HashSet<Guid> previousSnapshotOrderIds = new HashSet<Guid>();

        private KitchenHttpServer(SmartLicenseClient licenseClient, TranslationService l10n, string healthToken)
        {
            this.licenseClient = licenseClient ?? throw new ArgumentNullException(nameof(licenseClient));
            this.l10n = l10n ?? throw new ArgumentNullException(nameof(l10n));
            // A blank token is rejected because the health endpoint hands this token back to local
            // callers.
            this.healthToken = !string.IsNullOrWhiteSpace(healthToken) ? healthToken : throw new ArgumentNullException(nameof(healthToken));
            // HttpPort comes from settings, so it is range-checked here before being built into
            // the listener prefix.
            if (HttpPort < 1 || HttpPort > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(HttpPort), HttpPort, "HTTP port must be between 1 and 65535.");
            }

            // The wildcard host makes the listener accept every host name on this port, but only
            // for paths under /api/.
            listener.Prefixes.Add($"http://*:{HttpPort}/api/");
            frontApiVersion = typeof(PluginContext).Assembly.GetName().Version!.ToString();
            itemStatuses = new Dictionary<string, KitchenOrderItemProcessingStatus>(StringComparer.OrdinalIgnoreCase)
            {
                { "Idle", KitchenOrderItemProcessingStatus.Idle },
                { "Processing1", KitchenOrderItemProcessingStatus.Processing1 },
                { "Processing2", KitchenOrderItemProcessingStatus.Processing2 },
                { "Processing3", KitchenOrderItemProcessingStatus.Processing3 },
                { "Processing4", KitchenOrderItemProcessingStatus.Processing4 },
                { "Processed", KitchenOrderItemProcessingStatus.Processed },
                { "Served", KitchenOrderItemProcessingStatus.Served }
            };
        }

        /// <summary>
        /// Builds the server and starts it; if Start throws, for example because the port is taken,
        /// Dispose releases the listener and cancellation source before the exception is rethrown.
        /// </summary>
        public static KitchenHttpServer Create(SmartLicenseClient licenseClient, TranslationService l10n, string healthToken)
        {
            var server = new KitchenHttpServer(licenseClient, l10n, healthToken);

            try
            {
                server.Start();
                return server;
            }
            catch
            {
                server.Dispose();
                throw;
            }
        }

        private void Start()
        {
            // The listener must be started before the accept loop runs, since GetContextAsync
            // needs a listening instance.
            listener.Start();
            listenerTask = Task.Run(() => ListenAsync(cancellation.Token));
            cleanupTask = Task.Run(() => CleanUpBufferAsync(cancellation.Token));
            // WhenAny(...).Unwrap() completes as soon as either loop ends and carries that loop's
            // exception, so Completion reports a crashed accept loop even while the cleanup loop
            // keeps running.
            completionTask = Task.WhenAny(listenerTask, cleanupTask).Unwrap();
            PluginContext.Log.Info($"SmartKitchen HTTP server started on port {HttpPort}.");
            PluginDebugLog.Info($"HTTP server ready; API generation=V8, host API version={frontApiVersion}");
        }

        /// <summary>
        /// Before Start has run this is an already completed task.
        /// </summary>
        internal Task Completion => completionTask ?? Task.CompletedTask;

        private async Task ListenAsync(CancellationToken cancellationToken)
        {
            // The loop ends on cancellation or when the listener stops; each accepted context is
            // handed off without awaiting, so one slow request never blocks the next accept.
            while (!cancellationToken.IsCancellationRequested && listener.IsListening)
            {
                HttpListenerContext context;

                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (HttpListenerException) when (cancellationToken.IsCancellationRequested || !listener.IsListening)
                {
                    break;
                }
                catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Error("Ошибка приема HTTP-запроса SmartKitchen.", exception);
                    PluginDebugLog.Error("HTTP accept loop failed", exception);
                    throw;
                }

                DispatchRequest(context);
            }
        }

        private void DispatchRequest(HttpListenerContext context)
        {
            // Interlocked.Increment gives each request a unique id even when contexts are
            // dispatched from different threads.
            var requestId = Interlocked.Increment(ref requestSequence);
            var task = ProcessRequestSafelyAsync(requestId, context);
            // The task is stored before the continuation is attached; if the request already
            // finished synchronously, the continuation then runs at once and still finds the entry
            // to remove.
            activeRequests[requestId] = task;
            task.ContinueWith(_ => activeRequests.TryRemove(requestId, out _),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Never lets an exception escape; it sorts failures into client disconnects and real
        /// errors and keeps the per-client in-flight count balanced in finally.
        /// </summary>
        private async Task ProcessRequestSafelyAsync(int requestId, HttpListenerContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            var isHealthRequest = IsHealthRequest(context.Request);
            var clientAddress = GetRemoteAddress(context);
            var remoteEndpoint = GetRemoteEndpoint(context);
            var outcome = "completed";

            // No-cache and request-id headers are set first so that every response carries them,
            // including health, preflight and error replies.
            AddNoCacheHeaders(context.Response);
            context.Response.Headers["X-SmartKitchen-Request-Id"] = requestId.ToString();

            if (!isHealthRequest)
            {
                // AddOrUpdate starts a new client at 1 and adds 1 otherwise; a value of 2 means
                // this client already has another request open.
                var inFlight = inFlightRequestsByClient.AddOrUpdate(clientAddress, 1, (_, current) => current + 1);
                PluginDebugLog.Info(
                    $"HTTP request #{requestId} started: method={context.Request.HttpMethod}, " +
                    $"path={context.Request.Url?.AbsolutePath ?? "unknown"}, client={remoteEndpoint}, " +
                    $"local={GetLocalEndpoint(context)}, " +
                    $"http={context.Request.ProtocolVersion}, keepAlive={context.Request.KeepAlive}, " +
                    $"contentLength={context.Request.ContentLength64}, inFlight={inFlight}, " +
                    $"userAgent={SanitizeLogValue(context.Request.UserAgent)}");
                if (inFlight > 1)
                {
                    PluginDebugLog.Warn(
                        $"HTTP request #{requestId} overlaps another request from {clientAddress}; " +
                        $"inFlight={inFlight}");
                }
            }

            try
            {
                await ProcessRequestAsync(requestId, context).ConfigureAwait(false);
            }
            catch (Exception exception) when (HttpClientDisconnectClassifier.IsClientDisconnect(exception))
            {
                outcome = "client-aborted";
                var nativeErrorCode = HttpClientDisconnectClassifier.GetNativeErrorCode(exception);
                // During shutdown the listener itself breaks open connections, so such disconnects
                // go only to the debug log instead of warning in the main log.
                if (cancellation.IsCancellationRequested || Volatile.Read(ref disposed) != 0)
                {
                    PluginDebugLog.Info(
                        $"HTTP request #{requestId} stopped during server shutdown; " +
                        $"native error={nativeErrorCode?.ToString() ?? "unknown"}");
                }
                else
                {
                    PluginContext.Log.Warn(
                        $"HTTP-клиент {clientAddress} отключился до получения ответа SmartKitchen #{requestId}.");
                    PluginDebugLog.Warn(
                        $"HTTP request #{requestId} response aborted by client {clientAddress}; " +
                        $"native error={nativeErrorCode?.ToString() ?? "unknown"}");
                }

                TryAbortResponse(context);
            }
            catch (Exception exception)
            {
                outcome = "failed";
                PluginContext.Log.Error($"Ошибка обработки HTTP-запроса SmartKitchen #{requestId}.", exception);
                PluginDebugLog.Error($"HTTP request #{requestId} failed", exception);
                await TryWriteInternalServerErrorAsync(context).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                if (!isHealthRequest)
                {
                    // The decrement is floored at 0, and a missing key is created with 0, so the
                    // count cannot go negative.
                    var remaining = inFlightRequestsByClient.AddOrUpdate(
                        clientAddress,
                        0,
                        (_, current) => Math.Max(0, current - 1));
                    PluginDebugLog.Info(
                        $"HTTP request #{requestId} finished: outcome={outcome}, " +
                        $"status={GetResponseStatusCode(context)}, bytes={GetResponseLength(context)}, " +
                        $"elapsedMs={stopwatch.ElapsedMilliseconds}, remainingInFlight={remaining}");
                }
            }
        }

        /// <summary>
        /// These endpoint helpers may run after a connection is broken, where property access can
        /// throw, so they fall back to "unknown" instead of failing the log line.
        /// </summary>
        private static string GetRemoteAddress(HttpListenerContext context)
        {
            try { return context?.Request?.RemoteEndPoint?.Address?.ToString() ?? "unknown"; }
            catch { return "unknown"; }
        }

        private static string GetRemoteEndpoint(HttpListenerContext context)
        {
            try { return context?.Request?.RemoteEndPoint?.ToString() ?? "unknown"; }
            catch { return "unknown"; }
        }

        private static string GetLocalEndpoint(HttpListenerContext context)
        {
            try { return context?.Request?.LocalEndPoint?.ToString() ?? "unknown"; }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Replaces CR and LF with spaces so a header value cannot split a log entry, then caps it
        /// at 160 characters; a 200-character user agent logs as its first 160 characters plus
        /// "...".
        /// </summary>
        private static string SanitizeLogValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "none";
            }

            var sanitized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return sanitized.Length <= 160 ? sanitized : sanitized.Substring(0, 160) + "...";
        }

        /// <summary>
        /// Status and length readers return 0 and -1 when the response object can no longer be
        /// read.
        /// </summary>
        private static int GetResponseStatusCode(HttpListenerContext context)
        {
            try { return context.Response.StatusCode; }
            catch { return 0; }
        }

        private static long GetResponseLength(HttpListenerContext context)
        {
            try { return context.Response.ContentLength64; }
            catch { return -1; }
        }

        private async Task ProcessRequestAsync(int requestId, HttpListenerContext context)
        {
            // Health probes are answered before CORS, token and license checks, so a local caller
            // can check liveness without any credentials.
            if (IsHealthRequest(context.Request))
            {
                await WriteHealthResponseAsync(context).ConfigureAwait(false);
                return;
            }

            AddCorsHeaders(context.Response, context.Request);

            // A browser preflight carries no Authorization header, so OPTIONS must be answered
            // with 204 and the CORS headers before the token check.
            if (string.Equals(context.Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = (int)HttpStatusCode.NoContent;
                context.Response.ContentLength64 = 0;
                context.Response.Close();
                return;
            }

            if (!IsAuthorized(context.Request))
            {
                PluginDebugLog.Warn($"HTTP request #{requestId} rejected: invalid API authorization");
                await WriteJsonAsync(context, new { message = "Некоректний API токен доступу" }, HttpStatusCode.Unauthorized).ConfigureAwait(false);
                return;
            }

            // License state is checked before any body is read, so an unlicensed server never
            // parses commands.
            if (!licenseClient.licenseValid)
            {
                PluginDebugLog.Warn($"HTTP request #{requestId} rejected: license is not valid");
                await WriteStringAsync(context, ComposeLicenseErrorResponse()).ConfigureAwait(false);
                return;
            }

            // Only the declared Content-Length is compared here.
            if (context.Request.ContentLength64 > MaxRequestBodyBytes)
            {
                await WriteJsonAsync(context, new { message = "Request body is too large" }, HttpStatusCode.RequestEntityTooLarge).ConfigureAwait(false);
                return;
            }

            string body;
            // Decodes with the request's declared charset and falls back to UTF-8 when none is
            // given.
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync().ConfigureAwait(false);
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                await WriteJsonAsync(context, new { message = "Empty body" }, HttpStatusCode.BadRequest).ConfigureAwait(false);
                return;
            }

            KitchenCommand? command;
            try
            {
                command = JsonConvert.DeserializeObject<KitchenCommand>(body);
            }
            catch (JsonException)
            {
                await WriteJsonAsync(context, new { message = "Invalid JSON" }, HttpStatusCode.BadRequest).ConfigureAwait(false);
                return;
            }

            // A body of the JSON literal null deserializes to null without throwing, hence this
            // separate check.
            if (command == null)
            {
                await WriteJsonAsync(context, new { message = "Invalid JSON command" }, HttpStatusCode.BadRequest).ConfigureAwait(false);
                return;
            }

            if (string.IsNullOrWhiteSpace(command.Pin))
            {
                await WriteJsonAsync(context, new { message = "Missing PIN code" }, HttpStatusCode.BadRequest).ConfigureAwait(false);
                return;
            }

            // The session check comes before PIN validation, so with every cash register closed,
            // even a valid PIN gets the session-not-open message.
            if (!IsAnyCafeSessionOpen())
            {
                await WriteStringAsync(context, ComposeBadPinResponse(l10n.GetString("msg-session-not-open"))).ConfigureAwait(false);
                return;
            }

            var pinValidation = ValidatePin(command.Pin);
            if (pinValidation != PinValidationResult.Valid)
            {
                await WriteStringAsync(context, ComposeBadPinResponse(
                    l10n.GetString(pinValidation == PinValidationResult.ShiftClosed ? "msg-shift-not-open" : "msg-bad-pin"))).ConfigureAwait(false);
                return;
            }

            // Device registration happens after the PIN is accepted but before the action is
            // checked, so a request with a good PIN and a missing action still takes or refreshes
            // a device slot.
            var clientIp = context.Request.RemoteEndPoint?.Address.ToString() ?? "unknown";
            if (!TryRegisterClient(clientIp, out var activeClients, out var virtualDeviceLimit))
            {
                PluginDebugLog.Warn($"HTTP request #{requestId} rejected: virtual device limit reached " +
                    $"({activeClients}/{virtualDeviceLimit})");
                await WriteStringAsync(context, ComposeBadPinResponse(l10n.GetString("msg-virtual-devices-error"))).ConfigureAwait(false);
                return;
            }

            if (string.IsNullOrWhiteSpace(command.Action))
            {
                await WriteJsonAsync(context, new { message = "Missing action" }, HttpStatusCode.BadRequest).ConfigureAwait(false);
                return;
            }

            // Actions are trimmed and lower-cased, so " INIT " is handled as "init".
            var action = command.Action.Trim().ToLowerInvariant();
            PluginDebugLog.Info(
                $"HTTP request #{requestId}: method={context.Request.HttpMethod}, action={action}, " +
                $"client={clientIp}, active clients={activeClients}/{virtualDeviceLimit}");
            switch (action)
            {
                case "init":
                    await WriteInitialResponseAsync(context).ConfigureAwait(false);
                    break;

                case "change-product-status":
                    await HandleUpdateProductStatusAsync(requestId, context, command).ConfigureAwait(false);
                    break;

                case "change-order-status":
                    await HandleUpdateOrderStatusAsync(requestId, context, command).ConfigureAwait(false);
                    break;

                case "change-marking-code":
                    await HandleUpdateMarkingCodeAsync(context, command).ConfigureAwait(false);
                    break;

                default:
                    await WriteJsonAsync(context, new { message = "Unknown action" }, HttpStatusCode.BadRequest).ConfigureAwait(false);
                    break;
            }

            // Logged after the handler returns, so it is written whatever the handler's response
            // was, but not when the handler threw.
            PluginContext.Log.Info($"Команда {action} от {clientIp}");
        }

        /// <summary>
        /// A trailing slash is ignored, so "/api/health/" also matches; only GET qualifies.
        /// </summary>
        private static bool IsHealthRequest(HttpListenerRequest request)
        {
            return string.Equals(request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase)
                && string.Equals(request.Url?.AbsolutePath?.TrimEnd('/'), HealthPath, StringComparison.OrdinalIgnoreCase);
        }

        private async Task WriteHealthResponseAsync(HttpListenerContext context)
        {
            // Non-loopback callers get 404 rather than 403, so the endpoint looks absent to them;
            // loopback callers receive the health token.
            var address = context.Request.RemoteEndPoint?.Address;
            if (address == null || !IPAddress.IsLoopback(address))
            {
                await WriteJsonAsync(context, new { message = "Not found" }, HttpStatusCode.NotFound).ConfigureAwait(false);
                return;
            }

            await WriteJsonAsync(context, new { status = "ok", token = healthToken }).ConfigureAwait(false);
        }

        /// <summary>
        /// True as soon as any cash register has a cafe session; false when there are no registers
        /// at all.
        /// </summary>
        private bool IsAnyCafeSessionOpen()
        {
            foreach (var crInfo in PluginContext.Operations.GetCashRegisterInfos())
            {
                if (PluginContext.Operations.TryGetCafeSessionByCashRegister(crInfo) != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Any exception from authentication or user lookup counts as an invalid PIN. Only the
        /// exception type name is logged, so the PIN never reaches the log. A recognised user
        /// without an open shift yields ShiftClosed.
        /// </summary>
        private PinValidationResult ValidatePin(string pin)
        {
            try
            {
                var credentials = PluginContext.Operations.AuthenticateByPin(pin);
                return PluginContext.Operations.GetUser(credentials).IsSessionOpen
                    ? PinValidationResult.Valid
                    : PinValidationResult.ShiftClosed;
            }
            catch (Exception exception)
            {
                PluginDebugLog.Warn($"PIN authentication failed ({exception.GetType().Name})");
                return PinValidationResult.Invalid;
            }
        }

        /// <summary>
        /// A known IP only refreshes its timestamp and is always admitted. A new IP is admitted
        /// only while the buffer is below the licensed virtual limit, which is clamped to at least
        /// 0. With a limit of 2 and clients A and B present, C is refused while A is still let
        /// through. With a limit of 0, every new client is refused.
        /// </summary>
        private bool TryRegisterClient(string clientIp, out int activeClientCount, out int virtualDeviceLimit)
        {
            virtualDeviceLimit = Math.Max(0, licenseClient.licenseData?.Virtual ?? 0);

            lock (clientBufferSync)
            {
                if (clientBuffer.ContainsKey(clientIp))
                {
                    clientBuffer[clientIp] = DateTime.UtcNow;
                    activeClientCount = clientBuffer.Count;
                    return true;
                }

                if (clientBuffer.Count >= virtualDeviceLimit)
                {
                    activeClientCount = clientBuffer.Count;
                    return false;
                }

                clientBuffer[clientIp] = DateTime.UtcNow;
                activeClientCount = clientBuffer.Count;
                // The license client is told the new device count only when a device is added;
                // refreshes leave the count unchanged.
                licenseClient.SetConnectedDevices(activeClientCount);
                return true;
            }
        }

        private async Task HandleUpdateProductStatusAsync(int requestId, HttpListenerContext context, KitchenCommand command)
        {
            // All three fields must parse before anything touches the POS; a single 400 covers any
            // of them failing.
            if (!Guid.TryParse(command.Id, out var itemId) ||
                !TryParseKitchenOrderId(command.OrderId, out var orderId) ||
                !TryGetStatus(command.Status, out var status))
            {
                await WriteJsonAsync(context, new { message = "Invalid id, oid or status" }, HttpStatusCode.BadRequest).ConfigureAwait(false);
                return;
            }

            PluginDebugLog.Info($"HTTP request #{requestId} product status command: " +
                $"order={orderId}, item={itemId}, requested={status}");
            // The POS change and the snapshot that follows both run inside
            // operationsGate.CommandAsync, so the reply reflects the state right after this
            // command.
            var outcome = await operationsGate.CommandAsync(() =>
                ApplyProductStatus(requestId, orderId, itemId, status)).ConfigureAwait(false);
            await WriteOutcomeAsync(context, outcome).ConfigureAwait(false);
        }

        private KitchenCommandOutcome ApplyProductStatus(
            int requestId,
            Guid orderId,
            Guid itemId,
            KitchenOrderItemProcessingStatus status)
        {
            IKitchenOrder kitchenOrder;
            try
            {
                kitchenOrder = PluginContext.Operations.GetKitchenOrderById(orderId);
            }
            catch (EntityNotFoundException)
            {
                PluginDebugLog.Warn($"HTTP request #{requestId} product status skipped: stale kitchen order {orderId}");
                return KitchenCommandOutcome.FromSnapshot(ComposeSnapshot());
            }

            // Only cooking items are matched here, so an id of another item kind yields 404.
            var item = kitchenOrder.Items
                .OfType<IKitchenOrderCookingItem>()
                .FirstOrDefault(candidate => candidate.Id == itemId);
            if (item == null)
            {
                PluginDebugLog.Warn($"HTTP request #{requestId} product status skipped: " +
                    $"item {itemId} is absent from kitchen order {orderId}");
                return KitchenCommandOutcome.FromError(HttpStatusCode.NotFound, "Kitchen order item not found");
            }

            var stopwatch = Stopwatch.StartNew();
            var before = item.ProcessingStatus;
            try
            {
                PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                    kitchenOrder,
                    new[] { item },
                    Array.Empty<IKitchenOrderModifierItem>(),
                    status);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Warn(l10n.GetString("warn-log-cannot-change-item-status", TranslationService.Args(
                    "item", item.Id, "status", status.ToString())));
                PluginDebugLog.Error($"Cannot change item {item.Id} status to {status}", exception);
                return KitchenCommandOutcome.FromError(
                    HttpStatusCode.InternalServerError,
                    "Cannot change kitchen order item status");
            }

            stopwatch.Stop();
            PluginDebugLog.Info($"HTTP request #{requestId} product status API call finished: order={orderId}, " +
                $"item={itemId}, before={before}, requested={status}, " +
                $"elapsedMs={stopwatch.ElapsedMilliseconds}");
            return KitchenCommandOutcome.FromSnapshot(ComposeSnapshot());
        }

        private async Task HandleUpdateOrderStatusAsync(int requestId, HttpListenerContext context, KitchenCommand command)
        {
            if (command.Ids == null ||
                command.Ids.Count == 0 ||
                !TryParseKitchenOrderId(command.OrderId, out var orderId) ||
                !TryGetStatus(command.Status, out var status))
            {
                await WriteJsonAsync(context, new { message = "Invalid ids, oid or status" }, HttpStatusCode.BadRequest).ConfigureAwait(false);
                return;
            }

            PluginDebugLog.Info($"HTTP request #{requestId} order status command: " +
                $"order={orderId}, requestedItems={command.Ids.Count}, requested={status}");
            var outcome = await operationsGate.CommandAsync(() =>
                ApplyOrderStatus(requestId, orderId, command.Ids, status)).ConfigureAwait(false);
            await WriteOutcomeAsync(context, outcome).ConfigureAwait(false);
        }

        private KitchenCommandOutcome ApplyOrderStatus(
            int requestId,
            Guid orderId,
            List<string> requestedItemIds,
            KitchenOrderItemProcessingStatus status)
        {
            IKitchenOrder kitchenOrder;
            try
            {
                kitchenOrder = PluginContext.Operations.GetKitchenOrderById(orderId);
            }
            catch (EntityNotFoundException)
            {
                PluginDebugLog.Warn($"HTTP request #{requestId} order status skipped: stale kitchen order {orderId}");
                return KitchenCommandOutcome.FromSnapshot(ComposeSnapshot());
            }

            // Ids are compared with Guid.ToString() output case-insensitively, so requested ids
            // must be in the plain hyphenated form to match; duplicates in the request collapse in
            // the set.
            var requestedIds = new HashSet<string>(requestedItemIds, StringComparer.OrdinalIgnoreCase);
            var items = kitchenOrder.Items
                .OfType<IKitchenOrderCookingItem>()
                .Where(item => requestedIds.Contains(item.Id.ToString()))
                .ToList();
            // If three ids are requested and two exist, the change applies to those two and logs
            // matchedItems=2/3; only when none match is 404 returned.
            if (items.Count == 0)
            {
                PluginDebugLog.Warn($"HTTP request #{requestId} order status skipped: none of the " +
                    $"{requestedIds.Count} requested items exist in kitchen order {orderId}");
                return KitchenCommandOutcome.FromError(HttpStatusCode.NotFound, "Kitchen order items not found");
            }

            var stopwatch = Stopwatch.StartNew();
            var before = FormatItemStatuses(items);
            try
            {
                PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                    kitchenOrder,
                    items,
                    Array.Empty<IKitchenOrderModifierItem>(),
                    status);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Warn(l10n.GetString("warn-log-cannot-change-order-status", TranslationService.Args(
                    "item", kitchenOrder.Id, "status", status.ToString())));
                PluginDebugLog.Error($"Cannot change order {kitchenOrder.Id} status to {status}", exception);
                return KitchenCommandOutcome.FromError(
                    HttpStatusCode.InternalServerError,
                    "Cannot change kitchen order status");
            }

            stopwatch.Stop();
            PluginDebugLog.Info($"HTTP request #{requestId} order status API call finished: order={orderId}, " +
                $"matchedItems={items.Count}/{requestedIds.Count}, before=[{before}], " +
                $"requested={status}, elapsedMs={stopwatch.ElapsedMilliseconds}");
            return KitchenCommandOutcome.FromSnapshot(ComposeSnapshot());
        }

        /// <summary>
        /// Caps the log text at 20 entries: 25 items produce 20 "id:status" parts and then "+5
        /// more"; no items produce "none".
        /// </summary>
        private static string FormatItemStatuses(IEnumerable<IKitchenOrderCookingItem> items)
        {
            var values = items.ToList();
            var parts = values
                .Take(20)
                .Select(item => $"{item.Id}:{item.ProcessingStatus}")
                .ToList();
            if (values.Count > 20)
            {
                parts.Add($"+{values.Count - 20} more");
            }

            return parts.Count == 0
                ? "none"
                : string.Join(",", parts);
        }

        private async Task HandleUpdateMarkingCodeAsync(HttpListenerContext context, KitchenCommand command)
        {
            // When the front API in use lacks marking-code support, the request is refused with
            // 501 before its fields are validated.
            if (!FrontApiCompatibility.SupportsMarkingCodes)
            {
                await WriteJsonAsync(
                    context,
                    new { message = "Marking codes are not supported by V8" },
                    HttpStatusCode.NotImplemented).ConfigureAwait(false);
                return;
            }

            if (!Guid.TryParse(command.KitchenOrderId, out var kitchenOrderId) ||
                !Guid.TryParse(command.KitchenOrderProductItemId, out var kitchenOrderProductItemId) ||
                string.IsNullOrWhiteSpace(command.MarkingCode))
            {
                await WriteJsonAsync(context, new { message = "Invalid kitchen order, item or marking code" }, HttpStatusCode.BadRequest).ConfigureAwait(false);
                return;
            }

            var outcome = await operationsGate.CommandAsync(() =>
                ApplyMarkingCode(kitchenOrderId, kitchenOrderProductItemId, command.MarkingCode)).ConfigureAwait(false);
            await WriteOutcomeAsync(context, outcome).ConfigureAwait(false);
        }

        private KitchenCommandOutcome ApplyMarkingCode(
            Guid kitchenOrderId,
            Guid kitchenOrderProductItemId,
            string markingCode)
        {
            IKitchenOrder kitchenOrder;
            try
            {
                kitchenOrder = PluginContext.Operations.GetKitchenOrderById(kitchenOrderId);
            }
            catch (EntityNotFoundException)
            {
                PluginDebugLog.Warn($"Marking code update skipped for stale kitchen order {kitchenOrderId}");
                return KitchenCommandOutcome.FromSnapshot(ComposeSnapshot());
            }

            // Marking codes attach to product items, so the lookup is over
            // IKitchenOrderProductItem rather than cooking items.
            var kitchenOrderProductItem = kitchenOrder.Items
                .OfType<IKitchenOrderProductItem>()
                .FirstOrDefault(item => item.Id == kitchenOrderProductItemId);
            if (kitchenOrderProductItem == null)
            {
                return KitchenCommandOutcome.FromError(
                    HttpStatusCode.NotFound,
                    "Kitchen order product item not found");
            }

            var result = GetOrderAndOrderProductItem(kitchenOrder, kitchenOrderProductItem);
            // If the base order or its matching item cannot be found, no change is attempted and
            // the current snapshot is returned as if the command were stale.
            if (result.Item1 == null || result.Item2 == null)
            {
                return KitchenCommandOutcome.FromSnapshot(ComposeSnapshot());
            }

            try
            {
                // The change is made under the credentials of the PIN configured in settings, not
                // the PIN sent by the screen.
                var credentials = PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.MARK_SCAN_PIN);
                FrontApiCompatibility.ChangeOrderItemMarkingCode(markingCode, result.Item1, result.Item2, credentials);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error($"Не удалось добавить код маркировки к блюду " +
                    $"{result.Item2.Id} заказа {result.Item1.Id} ({exception.GetType().Name}).");
                PluginDebugLog.Warn($"Marking code update failed for order {result.Item1.Id}, " +
                    $"item {result.Item2.Id} ({exception.GetType().Name})");
                return KitchenCommandOutcome.FromError(
                    HttpStatusCode.InternalServerError,
                    "Cannot update marking code");
            }

            PluginContext.Log.Info($"К блюду \"{result.Item2.Product.Name}\" из заказа " +
                $"{result.Item1.Number} добавлен код маркировки.");
            PluginDebugLog.Info($"Marking code updated for order {result.Item1.Id}, item {result.Item2.Id}");
            return KitchenCommandOutcome.FromSnapshot(ComposeSnapshot());
        }

        /// <summary>
        /// Blank input fails before the lookup; otherwise the lookup's own result decides, and an
        /// unknown name such as "Done" returns false.
        /// </summary>
        private bool TryGetStatus(string? value, out KitchenOrderItemProcessingStatus status)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                status = default;
                return false;
            }

            return itemStatuses.TryGetValue(value, out status);
        }

        /// <summary>
        /// Everything after the last colon is dropped, so "&lt;guid&gt;:&lt;ticks&gt;" and a bare
        /// "&lt;guid&gt;" both yield the same id, while a value with no parsable GUID part fails.
        /// </summary>
        private static bool TryParseKitchenOrderId(string? value, out Guid orderId)
        {
            orderId = Guid.Empty;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Backward compatibility for screens that still send "orderId:cookingTimeTicks".
            var separatorIndex = value.LastIndexOf(':');
            return Guid.TryParse(separatorIndex >= 0 ? value.Substring(0, separatorIndex) : value, out orderId);
        }

        /// <summary>
        /// Wakes every 5 seconds and drops clients idle for more than 30 seconds, so an idle client
        /// leaves within about 30 to 35 seconds.
        /// </summary>
        private async Task CleanUpBufferAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                var now = DateTime.UtcNow;
                List<string> expiredClients;
                lock (clientBufferSync)
                {
                    // The list is materialised before removal because a Dictionary cannot be
                    // modified while it is being enumerated.
                    expiredClients = clientBuffer
                        .Where(pair => (now - pair.Value).TotalSeconds > ClientTimeoutSeconds)
                        .Select(pair => pair.Key)
                        .ToList();
                    foreach (var client in expiredClients)
                    {
                        clientBuffer.Remove(client);
                    }

                    // The license client is updated only when something expired, and still inside
                    // the lock so the count cannot race with TryRegisterClient.
                    if (expiredClients.Count > 0)
                    {
                        licenseClient.SetConnectedDevices(clientBuffer.Count);
                    }
                }

                // Logging runs after the lock is released so log I/O does not hold up registration
                // of clients.
                foreach (var client in expiredClients)
                {
                    PluginDebugLog.Info($"Client {client} expired from the active device buffer");
                }
            }
        }

        public string ComposeLicenseErrorResponse()
        {
            return JsonConvert.SerializeObject(new ResponseLicenseError
            {
                message = licenseClient.licenseErrorMessage
            });
        }

        public string ComposeBadPinResponse(string message)
        {
            return JsonConvert.SerializeObject(new ResponsePinError
            {
                message = message
            });
        }

        /// <summary>
        /// Public form for callers that do not need the generation number.
        /// </summary>
        public string ComposeInitialResponse()
            => ComposeInitialResponse(out _);

        /// <summary>
        /// With an invalid license it returns the license error JSON, sets generation to 0 and
        /// leaves the snapshot sequence untouched.
        /// </summary>
        private string ComposeInitialResponse(out long generation)
        {
            if (!licenseClient.licenseValid)
            {
                generation = 0;
                return ComposeLicenseErrorResponse();
            }

            var hostTerminalGroup = PluginContext.Operations.GetHostTerminalsGroup();

            var response = new ResponseInitial
            {
                RestoApiVersion = frontApiVersion
            };
            var currentOrderIds = new HashSet<Guid>();

            // Only sections whose terminal group is this host's group are included; sections with
            // no terminal group are skipped.
            foreach (var section in PluginContext.Operations.GetRestaurantSections())
            {
                if (section.TerminalsGroup == null || hostTerminalGroup.Id != section.TerminalsGroup.Id)
                {
                    continue;
                }

                response.sections.Add(new ResponseRestaurantSection
                {
                    statuses = PluginContext.Operations.GetAvailableKitchenStatuses(section),
                    id = section.Id.ToString(),
                    name = section.Name,
                    coursesEnabled = section.KitchenCoursesEnabled
                });
            }

            var orders = PluginContext.Operations.GetKitchenOrders();
            // Each order is composed on its own: a stale or failing order is logged and left out,
            // the others are still sent, and the skipped order is not recorded in the snapshot
            // ids.
            foreach (var order in orders)
            {
                try
                {
                    var responseOrder = ComposeOrder(order);
                    if (responseOrder != null)
                    {
                        response.orders.Add(responseOrder);
                        currentOrderIds.Add(order.Id);
                    }
                }
                catch (EntityNotFoundException)
                {
                    PluginDebugLog.Warn($"Stale kitchen order {order.Id} skipped while composing initial response");
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Error($"Не удалось подготовить кухонный заказ {order.Id} для SmartKitchen.", exception);
                    PluginDebugLog.Error($"Kitchen order {order.Id} composition failed", exception);
                }
            }

            response.nomenclature = licenseClient.nomenclatureStringBlob;
            // Every successful compose advances the generation, whether or not the order set
            // changed.
            generation = RecordSnapshot(currentOrderIds, out var addedOrderIds, out var removedOrderIds);
            PluginDebugLog.Info($"Initial response composed; generation={generation}, sections={response.sections.Count}, " +
                $"orders={response.orders.Count}/{orders.Count}, " +
                $"added=[{FormatOrderIds(addedOrderIds)}], removed=[{FormatOrderIds(removedOrderIds)}]");
            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Diffs the new id set against the previous one under snapshotSync and bumps the sequence
        /// in the same lock, so concurrent snapshots never share a generation or lose a diff. With
        /// previous {A, B} and current {B, C}, it reports added [C] and removed [A], and the
        /// generation goes from, say, 4 to 5.
        /// </summary>
        private long RecordSnapshot(
            HashSet<Guid> currentOrderIds,
            out List<Guid> addedOrderIds,
            out List<Guid> removedOrderIds)
        {
            long generation;
            lock (snapshotSync)
            {
                addedOrderIds = currentOrderIds.Except(previousSnapshotOrderIds).ToList();
                removedOrderIds = previousSnapshotOrderIds.Except(currentOrderIds).ToList();
                // A copy is stored so later changes to the caller's set cannot alter the recorded
                // snapshot.
                previousSnapshotOrderIds = new HashSet<Guid>(currentOrderIds);
                generation = ++snapshotSequence;
            }

            return generation;
        }

        /// <summary>
        /// Formats ids for logs the same way as FormatItemStatuses: at most 20 ids, then "+N more",
        /// or "none" when empty.
        /// </summary>
        private static string FormatOrderIds(IEnumerable<Guid> orderIds)
        {
            var values = orderIds.ToList();
            var parts = values
                .Take(20)
                .Select(id => id.ToString())
                .ToList();
            if (values.Count > 20)
            {
                parts.Add($"+{values.Count - 20} more");
            }

            return parts.Count == 0
                ? "none"
                : string.Join(",", parts);
        }

        /// <summary>
        /// Returns null when the order should not be shown: its base order is closed or deleted, or
        /// it has no product items that are not deleted.
        /// </summary>
        private ResponseOrder? ComposeOrder(IKitchenOrder order)
        {
            // The guest count defaults to 1 and stays 1 when the base order is missing or has no
            // guest list.
            var orderGuests = 1;
            IOrder? baseOrder = null;

            try
            {
                baseOrder = PluginContext.Operations.GetOrderById(order.BaseOrderId);
                orderGuests = baseOrder.Guests?.Count ?? orderGuests;
            }
            catch (EntityNotFoundException)
            {
                PluginDebugLog.Warn($"Base order {order.BaseOrderId} is stale for kitchen order {order.Id}; " +
                    "kitchen data will be returned without base-order fields");
            }

            if (baseOrder != null && ShouldExcludeBaseOrderStatus(baseOrder.Status))
            {
                PluginDebugLog.Info($"Kitchen order {order.Id} excluded because base order {order.BaseOrderId} " +
                    $"status is {baseOrder.Status}");
                return null;
            }

            var responseOrder = new ResponseOrder
            {
                id = order.Id.ToString(),
                login = order.Waiter == null ? l10n.GetString("without-waiter") : order.Waiter.Name,
                persons = orderGuests,
                check = order.Number,
                table = order.Table?.Number ?? 0,
                delivery = order.OrderType?.Name ?? string.Empty,
                isDelivery = order.OrderType != null && order.OrderType.OrderServiceType != OrderServiceTypes.Common
            };

            // The expected delivery time needs the base order as IDeliveryOrder, so it stays unset
            // when the base order could not be loaded.
            if (responseOrder.isDelivery && baseOrder is IDeliveryOrder deliveryOrder)
            {
                responseOrder.expectedDeliveryTime = deliveryOrder.ExpectedDeliverTime.ToString("yyyy-MM-ddTHH:mm:ss");
            }

            foreach (var item in order.Items)
            {
                // Only product items are sent to screens; other kitchen item kinds are logged and
                // skipped.
                if (item is not IKitchenOrderProductItem productItem)
                {
                    PluginDebugLog.Info($"Unsupported kitchen item type {item.GetType().Name} skipped in order {order.Id}");
                    continue;
                }

                if (productItem.Deleted)
                {
                    PluginDebugLog.Info($"Deleted kitchen item {productItem.Id} skipped in order {order.Id}");
                    continue;
                }

                // A failure on one item drops just that item; if every item fails, the empty-order
                // check below excludes the whole order.
                try
                {
                    responseOrder.order.Add(ProcessProductItem(order, productItem));
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Error($"Не удалось подготовить блюдо {productItem.Id} заказа {order.Id} для SmartKitchen.", exception);
                    PluginDebugLog.Error($"Kitchen item {productItem.Id} in order {order.Id} composition failed", exception);
                }
            }

            if (responseOrder.order.Count == 0)
            {
                PluginDebugLog.Info($"Kitchen order {order.Id} excluded because it has no non-deleted product items");
                return null;
            }

            return responseOrder;
        }

        /// <summary>
        /// Closed and deleted base orders hide their kitchen orders; every other status keeps them
        /// visible.
        /// </summary>
        internal static bool ShouldExcludeBaseOrderStatus(OrderStatus status)
        {
            return status == OrderStatus.Closed || status == OrderStatus.Deleted;
        }

        private ResponseOrderItem ProcessProductItem(IKitchenOrder order, IKitchenOrderProductItem item)
        {
            // The base order pair supplies the commodity mark; when no base item matches, Item2 is
            // null and goes to GetCommodityMark as null.
            var baseOrderPair = GetOrderAndOrderProductItem(order, item);
            var responseItem = new ResponseOrderItem
            {
                id = item.Id.ToString(),
                productId = item.Product.Id.ToString(),
                name = item.Product.Name,
                OEANC = Properties.Settings.Default.MARK_SCAN_ENABLED
                    ? FrontApiCompatibility.GetOuterEconomicActivityNomenclatureCode(item.Product)
                    : null,
                kitchenName = item.Product.KitchenName,
                comment = item.Comment?.Comment,
                status = item.Deleted ? KitchenOrderItemProcessingStatus.Served.ToString() : item.ProcessingStatus.ToString(),
                count = item.Amount,
                cehName = item.Kitchen?.Name ?? string.Empty,
                cehId = item.Kitchen?.Id.ToString(),
                commodityMark = FrontApiCompatibility.GetCommodityMark(baseOrderPair.Item2),
                priority = (int)item.Course,
                cookingTime = (int)(item.CookingTime?.TotalSeconds ?? ClientTimeoutSeconds),
                printDateTime = item.PrintTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                deleted = item.Deleted
            };

            // Course numbers 0 to 10 map to keys "course-0" through "course-10"; any other value,
            // including a negative one, uses "course-default".
            responseItem.priorityName = responseItem.priority >= 0 && responseItem.priority <= 10
                ? l10n.GetString($"course-{responseItem.priority}")
                : l10n.GetString("course-default");
            // The deadline is print time plus cooking seconds: printed at 12:00:00 with 600
            // seconds to cook gives 12:10:00.
            responseItem.deadlineDateTime = item.PrintTime.Add(TimeSpan.FromSeconds(responseItem.cookingTime)).ToString("yyyy-MM-ddTHH:mm:ss");

            // A null modifier list is treated as empty, so the item is sent with no additives.
            foreach (var modifier in item.Modifiers ?? Array.Empty<IKitchenOrderModifierItem>())
            {
                responseItem.additives.Add(new Additive
                {
                    id = modifier.Id.ToString(),
                    name = modifier.Product.Name,
                    count = modifier.Amount
                });
            }

            return responseItem;
        }

        /// <summary>
        /// Finds the base order and its product item for a kitchen item. It tries an exact id match
        /// first, then the first base item with the same product, so with two lines of one product
        /// and no id match the earlier line is chosen. If the base order is gone, both parts are
        /// null.
        /// </summary>
        private Tuple<IOrder?, IOrderProductItem?> GetOrderAndOrderProductItem(
            IKitchenOrder kitchenOrder,
            IKitchenOrderProductItem kitchenOrderProductItem)
        {
            try
            {
                var baseOrder = PluginContext.Operations.GetOrderById(kitchenOrder.BaseOrderId);
                var baseItems = baseOrder.Items.OfType<IOrderProductItem>().ToList();
                var baseItem = baseItems.FirstOrDefault(item => item.Id == kitchenOrderProductItem.Id) ??
                               baseItems.FirstOrDefault(item => item.Product.Id == kitchenOrderProductItem.Product.Id);
                if (baseItem == null)
                {
                    PluginDebugLog.Warn($"Base order item was not found for kitchen item {kitchenOrderProductItem.Id} " +
                        $"in kitchen order {kitchenOrder.Id}");
                }

                return Tuple.Create<IOrder?, IOrderProductItem?>(baseOrder, baseItem);
            }
            catch (EntityNotFoundException)
            {
                PluginDebugLog.Warn($"Base order {kitchenOrder.BaseOrderId} disappeared while mapping " +
                    $"kitchen item {kitchenOrderProductItem.Id}");
                return Tuple.Create<IOrder?, IOrderProductItem?>(null, null);
            }
        }

        /// <summary>
        /// The "Bearer " prefix is matched case-insensitively, but the token after it is compared
        /// exactly and ordinally after trimming; a missing header or another scheme fails.
        /// </summary>
        private static bool IsAuthorized(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            if (string.IsNullOrWhiteSpace(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return string.Equals(header.Substring("Bearer ".Length).Trim(), HttpToken, StringComparison.Ordinal);
        }

        private static void AddCorsHeaders(HttpListenerResponse response, HttpListenerRequest request)
        {
            // The caller's Origin is echoed back, and Vary: Origin is added so caches keep
            // separate copies per origin.
            var origin = request.Headers["Origin"];
            if (!string.IsNullOrEmpty(origin))
            {
                response.Headers.Add("Access-Control-Allow-Origin", origin);
                response.Headers.Add("Vary", "Origin");
            }

            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Content-Type");
            // The request id and generation headers are exposed so browser scripts on other
            // origins can read them.
            response.Headers.Add("Access-Control-Expose-Headers", "X-SmartKitchen-Request-Id, X-SmartKitchen-Generation");
        }

        private static void AddNoCacheHeaders(HttpListenerResponse response)
        {
            // The three headers together stop both HTTP/1.1 and HTTP/1.0 caches from reusing a
            // snapshot.
            response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            response.Headers["Pragma"] = "no-cache";
            response.Headers["Expires"] = "Thu, 01 Jan 1970 00:00:00 GMT";
        }

        private async Task WriteInitialResponseAsync(HttpListenerContext context)
        {
            // The snapshot is composed through operationsGate.QueryAsync, and its generation is
            // set as a header before the body is written, since headers cannot change once writing
            // starts.
            var snapshot = await operationsGate.QueryAsync(ComposeSnapshot).ConfigureAwait(false);
            context.Response.Headers["X-SmartKitchen-Generation"] = snapshot.Generation.ToString();
            await WriteStringAsync(context, snapshot.Body).ConfigureAwait(false);
        }

        private KitchenSnapshot ComposeSnapshot()
        {
            return new KitchenSnapshot(ComposeInitialResponse(out var generation), generation);
        }

        private static async Task WriteOutcomeAsync(HttpListenerContext context, KitchenCommandOutcome outcome)
        {
            // Error outcomes carry no generation, so the header is set only when there is one.
            if (outcome.GenerationHeader != null)
            {
                context.Response.Headers["X-SmartKitchen-Generation"] = outcome.GenerationHeader;
            }

            await WriteStringAsync(context, outcome.Body, outcome.StatusCode).ConfigureAwait(false);
        }

        private static Task WriteJsonAsync(
            HttpListenerContext context,
            object value,
            HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            return WriteStringAsync(context, JsonConvert.SerializeObject(value), statusCode);
        }

        private static async Task WriteStringAsync(
            HttpListenerContext context,
            string value,
            HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            // Status, content type and length must be set before the first write sends the
            // headers; a null value is sent as an empty body.
            var buffer = Encoding.UTF8.GetBytes(value ?? string.Empty);
            context.Response.StatusCode = (int)statusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = buffer.Length;

            try
            {
                await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            }
            finally
            {
                // Close runs even when the write throws, so the connection is not left open on a
                // failed write.
                context.Response.Close();
            }
        }

        /// <summary>
        /// If the response has already started or the connection is broken, writing the 500 throws
        /// and the response is aborted instead.
        /// </summary>
        private static async Task TryWriteInternalServerErrorAsync(HttpListenerContext context)
        {
            try
            {
                await WriteJsonAsync(
                    context,
                    new { message = "Internal plugin error" },
                    HttpStatusCode.InternalServerError).ConfigureAwait(false);
            }
            catch
            {
                TryAbortResponse(context);
            }
        }

        /// <summary>
        /// Aborting is best effort and any error from it is swallowed, because it only runs when a
        /// connection is already failing.
        /// </summary>
        private static void TryAbortResponse(HttpListenerContext? context)
        {
            try { context?.Response?.Abort(); }
            catch { }
        }

        public void Dispose()
        {
            // Only the first call does the shutdown; later or concurrent calls return at once.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            // Cancel comes first so the accept loop's exception filters treat the errors caused by
            // stopping the listener as a normal shutdown.
            cancellation.Cancel();

            try
            {
                if (listener.IsListening)
                {
                    // Stopping the listener ends the pending GetContextAsync, which unblocks the
                    // accept loop.
                    listener.Stop();
                }

                listener.Close();
            }
            catch (Exception exception)
            {
                PluginDebugLog.Error("HTTP listener shutdown failed", exception);
            }

            lock (clientBufferSync)
            {
                clientBuffer.Clear();
                // The license client is told that no devices remain connected.
                licenseClient.SetConnectedDevices(0);
            }

            // The wait set covers both loops plus every request still in flight when the snapshot
            // of activeRequests is taken.
            var waitTasks = new[] { listenerTask, cleanupTask }
                .Where(task => task != null)
                .Cast<Task>()
                .Concat(activeRequests.Values)
                .ToArray();

            try
            {
                // Waits at most 5 seconds; a timeout does not throw, and a failed task is logged
                // as a flattened AggregateException.
                Task.WaitAll(waitTasks, TimeSpan.FromSeconds(5));
            }
            catch (AggregateException exception)
            {
                PluginDebugLog.Error("HTTP server tasks stopped with an error", exception.Flatten());
            }

            // The cancellation source and gate are disposed only after the wait, so tasks still
            // running during the wait can use them.
            cancellation.Dispose();
            operationsGate.Dispose();

            PluginContext.Log.Info("SmartKitchen HTTP server stopped.");
        }

        /// <summary>
        /// Port and token are read from settings once, when the type is first used; later setting
        /// changes need a restart of the plugin.
        /// </summary>
        internal static readonly int HttpPort = Properties.Settings.Default.HTTP_PORT;
        private static readonly string HttpToken = Properties.Settings.Default.HTTP_TOKEN;

        /// <summary>
        /// JSON shape of a screen command; "oid" binds to OrderId, and all fields are optional
        /// strings that each handler validates itself.
        /// </summary>
        private sealed class KitchenCommand
        {
            [JsonProperty("action")]
            public string? Action { get; set; }

            [JsonProperty("pin")]
            public string? Pin { get; set; }

            [JsonProperty("id")]
            public string? Id { get; set; }

            [JsonProperty("ids")]
            public List<string>? Ids { get; set; }

            [JsonProperty("oid")]
            public string? OrderId { get; set; }

            [JsonProperty("status")]
            public string? Status { get; set; }

            [JsonProperty("kitchenOrderId")]
            public string? KitchenOrderId { get; set; }

            [JsonProperty("kitchenOrderProductItemId")]
            public string? KitchenOrderProductItemId { get; set; }

            [JsonProperty("markingCode")]
            public string? MarkingCode { get; set; }
        }

        /// <summary>
        /// Outcome of PIN checking: Invalid for failed authentication, ShiftClosed for a known user
        /// whose shift is not open, Valid otherwise.
        /// </summary>
        private enum PinValidationResult
        {
            Invalid,
            ShiftClosed,
            Valid
        }
    }
}
