using System;
using System.Net;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>Which answers of the cloud service are worth trying again, and how long to wait first.</summary>
    public static class RetryPolicy
    {
        /// <summary>Timeouts, throttling and the server errors that pass.</summary>
        public static bool IsTransient(HttpStatusCode status) =>
            status == HttpStatusCode.RequestTimeout || (int)status == 429 || status == HttpStatusCode.InternalServerError ||
            status == HttpStatusCode.BadGateway || status == HttpStatusCode.ServiceUnavailable || status == HttpStatusCode.GatewayTimeout;

        /// <summary>Doubles from half a second after the first attempt, up to eight seconds.</summary>
        public static int DelayMilliseconds(int attempt) => (int)Math.Min(8000, 500 * Math.Pow(2, Math.Max(0, attempt - 1)));
    }
}
