using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SELTELOR.Licensing
{
    /// <summary>
    /// Holds the signed license of this computer, verifies it with the public key of SelteLorDefaults,
    /// renews it from the licensing service and links this computer to an account.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Environment setting that replaces the service address of SelteLorDefaults; tests point it at
        /// a stand-in on this machine. The public key cannot be replaced.
        /// </summary>
        public const string FunctionsUrlSetting = "SELTELOR_LICENSING_URL";

        /// <summary>A license that has not been renewed online for this long counts as Expired.</summary>
        internal static readonly TimeSpan OfflineLimit = TimeSpan.FromDays(7);

        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private static readonly object Gate = new object();
        private static LicenseConfig _config;
        private static LicenseInfo _held;
        private static DateTime _heldWrittenUtc;
        private static string _usableKey;

        /// <summary>
        /// Raised when what the held license makes usable changes. It may be raised off the UI thread.
        /// </summary>
        public static event EventHandler LicenseChanged;

        /// <summary>Builds the configuration once; throws when SelteLorDefaults was never filled in.</summary>
        public static void EnsureConfigured()
        {
            Config();
        }

        /// <summary>The plans page; empty when none is configured.</summary>
        public static string PricingUrl => Config().PricingUrl;

        /// <summary>True while a sign-in is saved on this computer, even one the service may no longer accept.</summary>
        public static bool IsSignedIn => File.Exists(SessionPath);

        /// <summary>The license held on this computer; the not-signed-in license when none verifies.</summary>
        public static LicenseInfo Current
        {
            get
            {
                lock (Gate)
                {
                    DateTime written = File.Exists(LicensePath) ? File.GetLastWriteTimeUtc(LicensePath) : DateTime.MinValue;
                    if (_held == null || written != _heldWrittenUtc)
                    {
                        _held = ReadHeld();
                        _heldWrittenUtc = written;
                        if (_usableKey == null) _usableKey = _held.UsableKey(DateTime.UtcNow);
                    }
                    return _held;
                }
            }
        }

        /// <summary>True when the held license grants the product now. No network and no dialog.</summary>
        public static bool IsEntitled(string productId)
        {
            return Current.Has(productId);
        }

        /// <summary>
        /// Renews the held license from the service. A refused sign-in signs this computer out; network
        /// trouble keeps the held license, which stops on its own once the offline limit passes.
        /// </summary>
        public static async Task<LicenseInfo> RefreshAsync()
        {
            string session = ReadText(SessionPath);
            if (session != null)
            {
                try
                {
                    Reply reply = await PostAsync("license-refresh", new Request { Session = session, Computer = ComputerId },
                        CancellationToken.None).ConfigureAwait(false);
                    if (reply == null) SignOut();
                    else if (Verify(reply.License, Config(), DateTime.UtcNow) != null) WriteText(LicensePath, reply.License);
                }
                catch (Exception ex) when (IsServiceTrouble(ex))
                {
                }
            }
            RaiseIfChanged();
            return Current;
        }

        /// <summary>
        /// Links this computer to an account: the browser opens the link page, and the service is asked
        /// until the person has confirmed, or the token is cancelled.
        /// </summary>
        public static async Task<SignInResult> SignInAsync(CancellationToken cancellationToken)
        {
            try
            {
                Reply start = await PostAsync("plugin-link-start", new Request { Computer = ComputerId }, cancellationToken).ConfigureAwait(false);
                if (start == null || string.IsNullOrEmpty(start.Code))
                    return SignInResult.Fail("The licensing service did not accept the sign-in request. Try again later.");

                OpenBrowser(Config().LinkPageUrl + "?code=" + Uri.EscapeDataString(start.Code));
                while (true)
                {
                    await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
                    Reply poll = await PostAsync("plugin-link-poll", new Request { Code = start.Code, Computer = ComputerId },
                        cancellationToken).ConfigureAwait(false);
                    if (poll != null && poll.Pending) continue;
                    if (poll == null || string.IsNullOrEmpty(poll.Session))
                        return SignInResult.Fail("Linking this computer was declined or has expired.");

                    LicenseInfo license = Verify(poll.License, Config(), DateTime.UtcNow);
                    if (license == null) return SignInResult.Fail("The license from the licensing service could not be verified.");
                    WriteText(SessionPath, poll.Session);
                    WriteText(LicensePath, poll.License);
                    RaiseIfChanged();
                    return new SignInResult { Success = true, License = license, TrialUnavailable = poll.TrialUnavailable };
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return SignInResult.Fail("Sign-in was canceled.");
            }
            catch (Exception ex) when (IsServiceTrouble(ex))
            {
                return SignInResult.Fail("Could not reach the licensing service (" + ex.GetBaseException().Message + ").");
            }
        }

        /// <summary>
        /// Reads a signed license: null unless its signature verifies with the configured public key and
        /// it names the configured issuer. An Active license not renewed within the offline limit is Expired.
        /// </summary>
        internal static LicenseInfo Verify(string token, LicenseConfig config, DateTime utcNow)
        {
            string[] parts = (token ?? string.Empty).Trim().Split('.');
            if (parts.Length != 2) return null;
            try
            {
                byte[] payload = FromBase64Url(parts[0]);
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = FromHex(config.PublicKeyModulusHex),
                        Exponent = TrimLeadingZeros(Enumerable.Reverse(BitConverter.GetBytes(config.PublicKeyExponent)).ToArray())
                    });
                    if (!rsa.VerifyData(payload, FromBase64Url(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return null;
                }
                return FromPayload(Read<LicensePayload>(payload), config, utcNow);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is SerializationException)
            {
                return null;
            }
        }

        internal static LicenseInfo FromPayload(LicensePayload payload, LicenseConfig config, DateTime utcNow)
        {
            LicenseStatus status;
            if (payload == null || payload.Issuer != config.Issuer || !Enum.TryParse(payload.Status, out status)) return null;

            DateTime renewed = FromUnix(payload.IssuedAt);
            if (status == LicenseStatus.Active && utcNow - renewed >= OfflineLimit) status = LicenseStatus.Expired;
            ProductEntry[] products = payload.Products ?? new ProductEntry[0];
            return new LicenseInfo
            {
                Status = status,
                UserId = payload.UserId,
                IsTrial = payload.Trial,
                ExpiresUtc = FromUnix(payload.ExpiresAt),
                Products = products.Select(p => p.Id).ToArray(),
                ProductEndsUtc = products.Where(p => p.Ends.HasValue)
                    .ToDictionary(p => p.Id, p => FromUnix(p.Ends.Value), StringComparer.OrdinalIgnoreCase)
            };
        }

        private static LicenseConfig Config()
        {
            lock (Gate)
            {
                if (_config == null)
                {
                    LicenseConfig config = SelteLorDefaults.Create();
                    string url = Environment.GetEnvironmentVariable(FunctionsUrlSetting);
                    if (!string.IsNullOrWhiteSpace(url)) config.FunctionsUrl = url;
                    _config = config;
                }
                return _config;
            }
        }

        private static LicenseInfo ReadHeld()
        {
            string token = ReadText(LicensePath);
            LicenseInfo license = token == null ? null : Verify(token, Config(), DateTime.UtcNow);
            return license ?? LicenseInfo.None(LicenseStatus.NotSignedIn);
        }

        private static void SignOut()
        {
            foreach (string path in new[] { SessionPath, LicensePath })
                if (File.Exists(path)) File.Delete(path);
        }

        private static void RaiseIfChanged()
        {
            string key = Current.UsableKey(DateTime.UtcNow);
            lock (Gate)
            {
                if (key == _usableKey) return;
                _usableKey = key;
            }
            LicenseChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Posts to a service function. Null means the service refused (401, 403 or 404); 202 means the
        /// answer is not ready yet.
        /// </summary>
        private static async Task<Reply> PostAsync(string function, Request request, CancellationToken cancellationToken)
        {
            string url = Config().FunctionsUrl.TrimEnd('/') + "/" + function;
            using (var content = new ByteArrayContent(Write(request)))
            {
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                using (HttpResponseMessage response = await Http.PostAsync(url, content, cancellationToken).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden ||
                        response.StatusCode == HttpStatusCode.NotFound)
                        return null;
                    response.EnsureSuccessStatusCode();
                    if (response.StatusCode == HttpStatusCode.Accepted) return new Reply { Pending = true };
                    return Read<Reply>(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                }
            }
        }

        private static bool IsServiceTrouble(Exception ex)
        {
            return ex is HttpRequestException || ex is TaskCanceledException || ex is SerializationException ||
                   ex is IOException || ex is UnauthorizedAccessException;
        }

        private static void OpenBrowser(string url)
        {
            var start = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
            using (System.Diagnostics.Process.Start(start)) { }
        }

        private static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELTELOR", "Licensing");

        private static string LicensePath => Path.Combine(Folder, "license.token");

        private static string SessionPath => Path.Combine(Folder, "session.txt");

        /// <summary>Identifies this computer to the service, which counts free trials per computer.</summary>
        private static string ComputerId
        {
            get
            {
                using (SHA256 sha = SHA256.Create())
                    return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())));
            }
        }

        private static string ReadText(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch (IOException) { return null; }
        }

        private static void WriteText(string path, string text)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(path, text);
        }

        private static T Read<T>(byte[] json)
        {
            using (var stream = new MemoryStream(json))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        private static byte[] Write<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        private static DateTime FromUnix(long seconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }

        private static byte[] FromBase64Url(string text)
        {
            string padded = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
        }

        private static byte[] FromHex(string hex)
        {
            if (hex == null || hex.Length % 2 != 0) throw new FormatException("The public key is not hex.");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        private static string ToHex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        private static byte[] TrimLeadingZeros(byte[] bytes)
        {
            return bytes.SkipWhile(b => b == 0).ToArray();
        }

        [DataContract]
        private sealed class Request
        {
            [DataMember(Name = "computer", EmitDefaultValue = false)] public string Computer { get; set; }
            [DataMember(Name = "session", EmitDefaultValue = false)] public string Session { get; set; }
            [DataMember(Name = "code", EmitDefaultValue = false)] public string Code { get; set; }
        }

        [DataContract]
        private sealed class Reply
        {
            public bool Pending { get; set; }
            [DataMember(Name = "code")] public string Code { get; set; }
            [DataMember(Name = "session")] public string Session { get; set; }
            [DataMember(Name = "license")] public string License { get; set; }
            [DataMember(Name = "trialUnavailable")] public bool TrialUnavailable { get; set; }
        }
    }

    /// <summary>The signed fields of a license token ("payload.signature", both base64url; RS256).</summary>
    [DataContract]
    internal sealed class LicensePayload
    {
        [DataMember(Name = "iss")] public string Issuer { get; set; }
        [DataMember(Name = "sub")] public string UserId { get; set; }
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "trial")] public bool Trial { get; set; }
        /// <summary>When the service last renewed this license, in Unix seconds.</summary>
        [DataMember(Name = "iat")] public long IssuedAt { get; set; }
        [DataMember(Name = "exp")] public long ExpiresAt { get; set; }
        [DataMember(Name = "products")] public ProductEntry[] Products { get; set; }
    }

    [DataContract]
    internal sealed class ProductEntry
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        /// <summary>The product's own end, in Unix seconds; absent when only the shared end applies.</summary>
        [DataMember(Name = "ends")] public long? Ends { get; set; }
    }
}
