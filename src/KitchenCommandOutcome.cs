using System.Net;
using Newtonsoft.Json;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    /// <summary>
    /// The reply to a kitchen command: a fresh snapshot with its generation header, or an error
    /// message with no generation.
    /// </summary>
    internal sealed class KitchenCommandOutcome
    {
        private KitchenCommandOutcome(string body, HttpStatusCode statusCode, string generationHeader)
        {
            Body = body;
            StatusCode = statusCode;
            GenerationHeader = generationHeader;
        }

        public string Body { get; }
        public HttpStatusCode StatusCode { get; }
        public string GenerationHeader { get; }

        public static KitchenCommandOutcome FromSnapshot(KitchenSnapshot snapshot)
        {
            return new KitchenCommandOutcome(snapshot.Body, HttpStatusCode.OK, snapshot.Generation.ToString());
        }

        public static KitchenCommandOutcome FromError(HttpStatusCode statusCode, string message)
        {
            return new KitchenCommandOutcome(JsonConvert.SerializeObject(new { message }), statusCode, null);
        }
    }
}
