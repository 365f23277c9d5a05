/*
 * Signs a user in with the authorization-code flow and keeps an access token ready. The browser
 * opens the authorize page, a one-shot HttpListener on the redirect address catches the returned
 * code, and the code is exchanged at the token endpoint. Later calls reuse the cached token until
 * shortly before expiry, then trade a refresh token, taken from memory or TokenStore, for a new
 * one. Both exchanges share one request method, which updates the cache and saves the refresh
 * token under the client id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RenneMex.Clash_Detection.Support_Classes
{
    /// <summary>
    /// Three-legged sign-in to the cloud service: the user authorises in the browser, the code comes back to
    /// the redirect address, and is exchanged for an access token. The refresh token is kept in TokenStore
    /// so later sessions sign in without the browser.
    /// </summary>
    public class ForgeAuth3Legged
    {
        /// <summary>
        /// Shared by every instance, so token requests reuse one client and its connections.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _redirectUri;
        private readonly string _scopes;
        /// <summary>
        /// Token cache, set only by RequestTokenAsync. While _accessToken is null, the expiry is
        /// not read, so its initial default value never matters.
        /// </summary>
        private string _accessToken;
        private string _refreshToken;
        private DateTime _expiresUtc;

        public ForgeAuth3Legged(string clientId, string clientSecret, string redirectUri, string scopes)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _redirectUri = redirectUri;
            _scopes = scopes;
        }

        private static string BaseUrl => Properties.Settings.Default.ApsBaseUrl.TrimEnd('/');

        public string AuthorizationUrl => BaseUrl + "/authentication/v2/authorize?response_type=code&client_id=" +
            Uri.EscapeDataString(_clientId) + "&redirect_uri=" + Uri.EscapeDataString(_redirectUri) + "&scope=" + Uri.EscapeDataString(_scopes);

        /// <summary>The token in hand while it lasts (a minute's margin), else one from the stored refresh token.</summary>
        public async Task<string> GetValidAccessTokenAsync()
        {
            // Example: expires_in 3600 received at time t gives an expiry of t + 60 min. The token
            // is reused until t + 59 min, after which the refresh path runs.
            if (_accessToken != null && DateTime.UtcNow < _expiresUtc.AddMinutes(-1)) return _accessToken;
            // A new session has nothing in memory and falls back to the refresh token saved in
            // TokenStore.
            string refresh = _refreshToken ?? TokenStore.Load(_clientId);
            if (string.IsNullOrEmpty(refresh)) throw new InvalidOperationException("Sign-in is needed.");
            return await RequestTokenAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token", ["refresh_token"] = refresh, ["scope"] = _scopes
            });
        }

        /// <summary>Opens the sign-in page in the browser.</summary>
        public void StartAuthorization() => Process.Start(new ProcessStartInfo(AuthorizationUrl) { UseShellExecute = true });

        /// <summary>Waits at the redirect address for the browser to bring the code back.</summary>
        public async Task<string> GetAuthorizationCodeAsync(int timeoutSeconds = 120)
        {
            var listener = new HttpListener();
            // HttpListener prefixes must end in a slash, so one is added when the redirect address
            // lacks it.
            listener.Prefixes.Add(_redirectUri.EndsWith("/") ? _redirectUri : _redirectUri + "/");
            listener.Start();
            try
            {
                Task<HttpListenerContext> next = listener.GetContextAsync();
                // If the delay finishes first, the exception leaves through finally, whose Close
                // stops the listener and the pending wait with it.
                if (await Task.WhenAny(next, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))) != next)
                    throw new TimeoutException("Sign-in was not completed in time.");
                HttpListenerContext context = next.Result;
                string code = context.Request.QueryString["code"];
                // A reply page is sent even when no code came back, so the browser tab gets an
                // answer before the error is thrown.
                byte[] page = Encoding.UTF8.GetBytes(code == null
                    ? "<html><body>Sign-in failed. You can close this window.</body></html>"
                    : "<html><body>Signed in. You can close this window.</body></html>");
                context.Response.ContentType = "text/html";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
                return code ?? throw new InvalidOperationException("Sign-in was refused: " + context.Request.QueryString["error"]);
            }
            finally
            {
                listener.Close();
            }
        }

        public Task<string> GetAccessTokenAsync(string code) => RequestTokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = _redirectUri
        });

        private async Task<string> RequestTokenAsync(Dictionary<string, string> form)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/authentication/v2/token"))
            {
                // Client credentials go as HTTP Basic authentication: base64 of the UTF-8 text
                // id:secret.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(_clientId + ":" + _clientSecret)));
                request.Content = new FormUrlEncodedContent(form);
                using (HttpResponseMessage response = await Http.SendAsync(request))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    // On failure, the cached token, expiry and refresh token are left as they
                    // were.
                    if (!response.IsSuccessStatusCode) throw new HttpRequestException("Sign-in failed: " + (int)response.StatusCode + " " + body);
                    JObject token = JObject.Parse(body);
                    _accessToken = (string)token["access_token"];
                    // A response without expires_in is taken to last 3600 seconds.
                    _expiresUtc = DateTime.UtcNow.AddSeconds((double?)token["expires_in"] ?? 3600);
                    // Keeps the previous refresh token when the response carries none, so the save
                    // that follows does not replace it with null.
                    _refreshToken = (string)token["refresh_token"] ?? _refreshToken;
                    TokenStore.Save(_clientId, _refreshToken);
                    return _accessToken;
                }
            }
        }
    }
}
