/*
 * Keeps the latest licence verdict in public fields that other code reads. Each check posts the
 * host terminals group id and the connected-device count as JSON, records the reply time in the
 * config and then copies the reply's fields. A WebException or JsonException instead sets the
 * licence invalid with a translated message and leaves licenseData and nomenclatureStringBlob as
 * they were, which is null if no check has ever succeeded. The first check runs synchronously in
 * the constructor, so a verdict exists before the object is returned. Later checks run on a timer
 * callback every ten minutes.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    /// <summary>
    /// The licence check. Asks the licence server at LICENSE_SERVER_URL when created and then on a
    /// timer; only the server's answer makes the licence valid. Without an answer it is not valid.
    /// </summary>
    internal sealed class SmartLicenseClient : IDisposable
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(10);

        private readonly Config config;
        private readonly TranslationService l10n;
        private readonly Timer timer;

        public bool licenseValid;
        public LicenseData licenseData;
        public string licenseErrorMessage;
        public string nomenclatureStringBlob;

        public SmartLicenseClient(Config config, TranslationService l10n)
        {
            this.config = config;
            this.l10n = l10n;
            CheckLicense();
            // The first due time equals the interval, so the check the constructor just made is
            // not repeated at once.
            timer = new Timer(_ => CheckLicense(), null, CheckInterval, CheckInterval);
        }

        public void SetConnectedDevices(int count)
        {
            // The count is only stored here; the server first sees it in the next timed check.
            config.data.VirtualDevicesCount = count;
        }

        private void CheckLicense()
        {
            try
            {
                var request = JsonConvert.SerializeObject(new
                {
                    terminalsGroupId = PluginContext.Operations.GetHostTerminalsGroup().Id,
                    connectedDevices = config.data.VirtualDevicesCount
                });
                string answerJson;
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    answerJson = client.UploadString(Properties.Settings.Default.LICENSE_SERVER_URL, request);
                }

                // The time is stamped as soon as any reply arrives, before parsing, so a reply
                // that then fails to parse still counts as a server response.
                config.data.LastLicenseServerResponseDateTime = DateTime.Now;
                config.Save();
                // A body that is the JSON literal null deserializes to null. Throwing
                // JsonSerializationException sends it to the same catch as any other unreadable
                // reply.
                var answer = JsonConvert.DeserializeObject<LicenseAnswer>(answerJson)
                    ?? throw new JsonSerializationException("The licence server answered with no data.");
                licenseData = new LicenseData { Virtual = answer.Virtual };
                nomenclatureStringBlob = answer.Nomenclature;
                licenseErrorMessage = answer.Message;
                licenseValid = answer.Valid;
                PluginDebugLog.Info($"Licence server answered: valid={answer.Valid}, virtual={answer.Virtual}");
            }
            catch (Exception exception) when (exception is WebException || exception is JsonException)
            {
                PluginContext.Log.Warn("Сервер лицензий SmartKitchen не дал ответа: " + exception.Message);
                licenseValid = false;
                licenseErrorMessage = l10n.GetString("msg-license-server-unavailable");
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        public sealed class LicenseData
        {
            public int Virtual { get; set; }
        }

        /// <summary>
        /// Fields missing from the reply keep their defaults, so a reply without "valid" counts as
        /// invalid and one without "virtual" gives 0.
        /// </summary>
        private sealed class LicenseAnswer
        {
            [JsonProperty("valid")]
            public bool Valid { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("virtual")]
            public int Virtual { get; set; }

            [JsonProperty("nomenclature")]
            public string Nomenclature { get; set; }
        }
    }
}
