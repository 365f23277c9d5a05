/*
 * Sends an HTTP request with retries. The body is buffered once, and each attempt sends a fresh
 * copy with its own timeout linked to the caller's token. Transient status codes, timeouts and
 * HttpRequestException failures are retried after a RetryPolicy delay. The first non-transient
 * response is handed back for the caller to dispose. When the last attempt fails, an
 * HttpRequestException names the path without its query, plus the last failure message or status
 * code.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public static class HttpRetry
    {
        /// <summary>The same, with no cancellation and the usual 100 seconds for each attempt.</summary>
        public static Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage original) =>
            SendAsync(client, original, CancellationToken.None, TimeSpan.FromSeconds(100));

        public static async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage original,
            CancellationToken cancellation, TimeSpan timeout, int maxRetries = 4)
        {
            // A request message cannot be sent twice, so the body bytes are read here once and
            // wrapped anew for each cloned attempt.
            byte[] body = original.Content == null ? null : await original.Content.ReadAsByteArrayAsync();
            string path = RequestPath(original.RequestUri);
            HttpStatusCode last = HttpStatusCode.ServiceUnavailable;
            string failure = null;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                using (HttpRequestMessage request = Clone(original, body))
                using (CancellationTokenSource linked = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellation))
                {
                    linked.CancelAfter(timeout);
                    try
                    {
                        HttpResponseMessage response = await client.SendAsync(request, linked.Token);
                        if (!RetryPolicy.IsTransient(response.StatusCode))
                            return response;
                        last = response.StatusCode;
                        // Cleared so that a transient status on the last attempt is reported by
                        // its code, e.g. "(503)", not by an earlier exception message.
                        failure = null;
                        response.Dispose();
                    }
                    catch (OperationCanceledException) when (linked.IsCancellationRequested &&
                        !cancellation.IsCancellationRequested)
                    {
                        // Reached only when the per-attempt timeout fired and the caller's token
                        // did not. Caller cancellation is not caught and ends the whole call.
                        failure = "The request timed out.";
                        last = HttpStatusCode.RequestTimeout;
                    }
                    catch (HttpRequestException exception)
                    {
                        failure = string.IsNullOrWhiteSpace(exception.Message) ? exception.GetType().Name : exception.Message;
                        last = HttpStatusCode.ServiceUnavailable;
                    }
                }
                // No delay after the final attempt; the loop falls through to the error.
                if (attempt == maxRetries) break;
                // The wait between attempts also honours the caller's token.
                await Task.Delay(RetryPolicy.DelayMilliseconds(attempt), cancellation);
            }
            string reason = string.IsNullOrWhiteSpace(failure) ? ((int)last).ToString() : failure;
            throw new HttpRequestException("APS request failed after retries: " + path + " (" + reason + ").");
        }

        private static string RequestPath(Uri uri)
        {
            if (uri == null) return "request";
            // A relative URI keeps only the part before the query, so "issues/42?x=1" becomes
            // "issues/42".
            if (!uri.IsAbsoluteUri) return uri.OriginalString.Split('?')[0];
            return uri.GetLeftPart(UriPartial.Path);
        }
        private static HttpRequestMessage Clone(HttpRequestMessage original, byte[] body)
        {
            var request = new HttpRequestMessage(original.Method, original.RequestUri) { Version = original.Version };
            // Headers are copied without validation so their values go out exactly as on the
            // original. Content headers such as Content-Type follow the rebuilt body.
            foreach (KeyValuePair<string, IEnumerable<string>> h in original.Headers) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
            if (body != null)
            {
                request.Content = new ByteArrayContent(body);
                foreach (KeyValuePair<string, IEnumerable<string>> h in original.Content.Headers)
                    request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return request;
        }
    }
}
