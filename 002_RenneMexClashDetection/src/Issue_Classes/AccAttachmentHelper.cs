/*
 * Uploads files and bitmap snapshots as attachments to construction issues through the APS HTTP
 * APIs, and lists an issue's existing image and PDF attachments with signed download links. The
 * static Queue methods copy the data to bytes, then run the upload on the thread pool behind a
 * four-slot gate and log any fault. AttachBytesToIssue picks one of two flows from the instance's
 * B360 flag. Both flows follow the same order: create a storage object, request a signed S3 URL,
 * PUT the bytes, finalize with the returned upload key, then link the object to the issue. All
 * instances share two static HttpClients and a per-project cache of the root folder id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.Clash_Detection.UI;

namespace RenneMex.Clash_Detection.Issue_Classes
{
    public class AccAttachmentHelper
    {
        /// <summary>
        /// Shared by every instance for the authenticated API calls, which each set their own
        /// bearer header per request rather than on the client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Kept apart from _httpClient and used only for the PUT to the signed S3 URL, which
        /// carries no bearer header because the URL itself is signed.
        /// </summary>
        private static readonly HttpClient _s3Client = new HttpClient();
        /// <summary>
        /// Maps "accountId:projectId" to the resolved root folder id. An entry is written only
        /// after a lookup succeeds, so a failed lookup is retried on the next upload. Two
        /// concurrent misses for the same key both query the server, and the later write wins.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _rootFolderCache = new ConcurrentDictionary<string, string>();

        static AccAttachmentHelper()
        {
            // Raises the per-host connection cap to at least 16: a default of 2 becomes 16, while
            // an existing 32 stays 32. Any exception from the setter is swallowed so the type
            // still initialises.
            try { ServicePointManager.DefaultConnectionLimit =
                Math.Max(ServicePointManager.DefaultConnectionLimit, 16); } catch { }
        }

        private readonly string _accessToken;
        private readonly bool _b360;
        private readonly string _containerId;

        public AccAttachmentHelper(string accessToken, bool? b360 = null, string containerId = null)
        {
            _accessToken = accessToken;
            // A null argument falls back to the ClashManager globals as they stand at construction
            // time, so later changes to those globals do not affect this instance.
            _b360 = b360 ?? ClashManager.B360;
            _containerId = containerId ?? ClashManager.containerId;
        }

        // Attachment uploads run in the background, at most four at a time; failures are logged.
        private static readonly SemaphoreSlim _uploadGate = new SemaphoreSlim(4);

        /// <summary>
        /// Returns a completed task without logging when the snapshot is null or the issue id is
        /// null or empty. Otherwise the bitmap is encoded to PNG synchronously on the caller's
        /// thread before anything is queued, so the caller may dispose it once this returns.
        /// </summary>
        public static Task QueueSnapshotAttach(string accessToken, string accountId, string projectId,
            string issueId, string fileDisplayName, System.Drawing.Bitmap snapshot, bool? b360 = null, string containerId = null)
        {
            if (snapshot == null || string.IsNullOrEmpty(issueId)) return Task.FromResult(0);
            byte[] bytes;
            using (var stream = new MemoryStream())
            {
                snapshot.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                bytes = stream.ToArray();
            }
            // The same display name goes to the server for both flows, while the stored file name
            // is built separately from a GUID plus ".png".
            return QueueBytesAttach(accessToken, accountId, projectId, issueId,
                                    fileDisplayName, ".png", bytes, b360, containerId);
        }

        /// <summary>
        /// Skips silently on an empty path or issue id. The helper is built from the token alone,
        /// so the B360 flag and container id always come from the ClashManager globals.
        /// </summary>
        public static Task QueueFileAttach(string accessToken, string accountId, string projectId,
            string issueId, string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(issueId)) return Task.FromResult(0);
            var helper = new AccAttachmentHelper(accessToken);
            return ObserveUpload(Task.Run(async () =>
            {
                // Reading the file inside the gated task keeps disk I/O off the caller's thread. A
                // read failure faults the returned task and is logged by ObserveUpload.
                await _uploadGate.WaitAsync();
                try
                {
                    byte[] bytes = File.ReadAllBytes(filePath);
                    string name = Path.GetFileName(filePath);
                    string ext = Path.GetExtension(filePath);
                    await helper.AttachBytesToIssue(accountId, projectId, issueId, name, ext, bytes);
                }
                finally { _uploadGate.Release(); }
            }));
        }

        // Used for images that are not necessarily on disk (e.g. generated report renders).
        private static Task QueueBytesAttach(string accessToken, string accountId, string projectId,
            string issueId, string fileDisplayName, string extension, byte[] bytes, bool? b360, string containerId)
        {
            var helper = new AccAttachmentHelper(accessToken, b360, containerId);
            return ObserveUpload(Task.Run(async () =>
            {
                await _uploadGate.WaitAsync();
                try
                {
                    await helper.AttachBytesToIssue(accountId, projectId, issueId, fileDisplayName, extension, bytes);
                }
                finally { _uploadGate.Release(); }
            }));
        }

        /// <summary>
        /// The continuation runs only when the task faults, since it is excluded on success and on
        /// cancellation, and it logs the innermost exception. The original task is returned, not
        /// the continuation, so a caller that awaits it still sees the fault.
        /// </summary>
        private static Task ObserveUpload(Task upload)
        {
            upload.ContinueWith(task => ClashManager.LogError(task.Exception.GetBaseException()),
                    TaskContinuationOptions.NotOnRanToCompletion |
                    TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously);
            return upload;
        }

        /// <summary>
        /// Every API and S3 call goes through here, so each request is timed under a label such as
        /// "ACC attachment GET" and sent through HttpRetry.
        /// </summary>
        private static async Task<HttpResponseMessage> SendAttachmentAsync(HttpClient client, HttpRequestMessage request)
        {
            using (PerformanceDiagnostics.Measure("ACC attachment " + request.Method.Method))
                return await HttpRetry.SendAsync(client, request);
        }

        // Raw bytes go directly to the S3 URL returned by ACC.
        private static async Task UploadBytesAsync(string uploadUrl, byte[] bytes)
        {
            // The whole byte array goes in a single PUT to the first signed URL, so no multi-part
            // upload is attempted.
            using (var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl))
            {
                request.Content = new ByteArrayContent(bytes);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using (var response = await SendAttachmentAsync(_s3Client, request))
                    response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Exceptions are logged here and rethrown, so callers must still handle or observe the
        /// failure. When _b360 is set, accountId and projectId are ignored and the instance's
        /// container id is used instead.
        /// </summary>
        public async Task AttachBytesToIssue(string accountId, string projectId, string issueId, string fileDisplayName, string extension, byte[] bytes)
        {
            try
            {
                if (_b360)
                {
                    await AttachB360BytesToIssue(_containerId, issueId, fileDisplayName, extension, bytes);
                    return;
                }

                // 🔍 Get the root folder ID (usually "Project Files")
                string folderCacheKey = accountId + ":" + projectId;
                string rootFolderId;
                if (!_rootFolderCache.TryGetValue(folderCacheKey, out rootFolderId))
                {
                    using (var topFoldersReq = new HttpRequestMessage(HttpMethod.Get,
                        $"{Properties.Settings.Default.ApsBaseUrl}/project/v1/hubs/b.{accountId}/projects/b.{projectId}/topFolders"))
                    {
                        topFoldersReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                        topFoldersReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.api+json"));

                        using (var topFoldersResp = await SendAttachmentAsync(_httpClient, topFoldersReq))
                        {
                            topFoldersResp.EnsureSuccessStatusCode();
                            var topFoldersJson = JObject.Parse(await topFoldersResp.Content.ReadAsStringAsync());

                            // Only an exact, case-sensitive "Project Files" name matches. The id
                            // kept is that folder's parent from its relationships, not the
                            // folder's own id; the storage object below is created under that
                            // parent.
                            foreach (var folder in topFoldersJson["data"])
                            {
                                if ((string)folder["attributes"]?["name"] == "Project Files")
                                {
                                    rootFolderId = (string)folder["relationships"]?["parent"]?["data"]?["id"];
                                    break;
                                }
                            }

                            // Covers both a missing "Project Files" entry and one without a parent
                            // id. The throw is caught by the outer handler, logged and rethrown,
                            // and nothing is cached.
                            if (string.IsNullOrEmpty(rootFolderId))
                                throw new Exception("Root folder not found. Check project permissions or folder names.");
                            _rootFolderCache[folderCacheKey] = rootFolderId;
                        }
                    }
                }

                // 🧾 Create storage location
                string attachmentId = $"{Guid.NewGuid()}";
                // The stored name is the GUID plus the normalized extension, so two uploads with
                // the same display name never collide. The same GUID is reused as the attachment
                // id in the link body.
                string fileName = attachmentId + NormalizeExtension(extension);

                var storageBody = new
                {
                    jsonapi = new { version = "1.0" },
                    data = new
                    {
                        type = "objects",
                        attributes = new { name = fileName },
                        relationships = new
                        {
                            target = new
                            {
                                data = new[] { new { type = "folders", id = rootFolderId } }
                            }
                        }
                    }
                };

                string storageUrn;
                string objectKey;
                string bucketKey;

                using (var storageReq = new HttpRequestMessage(HttpMethod.Post,
                    $"{Properties.Settings.Default.ApsBaseUrl}/data/v1/projects/b.{projectId}/storage"))
                {
                    storageReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    storageReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.api+json"));
                    storageReq.Content = new StringContent(JsonConvert.SerializeObject(storageBody), Encoding.UTF8, "application/json");

                    using (var storageResp = await SendAttachmentAsync(_httpClient, storageReq))
                    {
                        storageResp.EnsureSuccessStatusCode();
                        var storageJson = JObject.Parse(await storageResp.Content.ReadAsStringAsync());

                        // The storage id has the form "urn:adsk.objects:os.object:<bucket>/<key>".
                        // For "urn:adsk.objects:os.object:b1/k1.png", splitting on '/' gives
                        // "urn:adsk.objects:os.object:b1" and "k1.png", and stripping the prefix
                        // leaves bucket "b1" and object key "k1.png".
                        storageUrn = (string)storageJson["data"]["id"];
                        objectKey = storageUrn.Split('/')[1];
                        bucketKey = storageUrn.Split('/')[0].Replace("urn:adsk.objects:os.object:", "");
                    }
                }

                // 📤 Get signed S3 upload URL
                string uploadUrl;
                string uploadKey;

                using (var s3Req = new HttpRequestMessage(HttpMethod.Get,
                    $"{Properties.Settings.Default.ApsBaseUrl}/oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload"))
                {
                    s3Req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                    using (var s3Resp = await SendAttachmentAsync(_httpClient, s3Req))
                    {
                        s3Resp.EnsureSuccessStatusCode();
                        var s3Json = JObject.Parse(await s3Resp.Content.ReadAsStringAsync());

                        // Only the first signed URL is used, matching the single PUT in
                        // UploadBytesAsync. The uploadKey must be kept because the finalize call
                        // below needs it.
                        uploadUrl = (string)s3Json["urls"][0];
                        uploadKey = (string)s3Json["uploadKey"];
                    }
                }

                // ⬆️ Upload the bytes to S3
                await UploadBytesAsync(uploadUrl, bytes);

                // ✅ Finalize upload
                using (var finalizeReq = new HttpRequestMessage(HttpMethod.Post,
                    $"{Properties.Settings.Default.ApsBaseUrl}/oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload"))
                {
                    finalizeReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    finalizeReq.Content = new StringContent(JsonConvert.SerializeObject(new { uploadKey }), Encoding.UTF8, "application/json");

                    using (var finalizeResp = await SendAttachmentAsync(_httpClient, finalizeReq))
                        finalizeResp.EnsureSuccessStatusCode();
                }

                // 📎 Link to ACC Issue
                var attachmentBody = new
                {
                    target = issueId,
                    data = new[]
                    {
                        new
                        {
                            // The locally generated GUID is used here, whereas the B360 flow uses
                            // the id that the server returns.
                            attachmentId = attachmentId,
                            displayName = fileDisplayName,
                            fileName = objectKey,
                            attachmentType = "issue-attachment",
                            urn = storageUrn
                        }
                    }
                };

                using (var attachReq = new HttpRequestMessage(HttpMethod.Post,
                    $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/attachments"))
                {
                    attachReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    attachReq.Content = new StringContent(JsonConvert.SerializeObject(attachmentBody), Encoding.UTF8, "application/json");

                    using (var attachResp = await SendAttachmentAsync(_httpClient, attachReq))
                        attachResp.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns a completed task only when the snapshot is null; unlike QueueSnapshotAttach it
        /// does not check the issue id. The upload runs inline on the caller's async flow, without
        /// the upload gate and without ObserveUpload.
        /// </summary>
        public Task AttachB360SnapshotToIssue(string containerId, string issueId, string fileDisplayName, System.Drawing.Bitmap snapshot)
        {
            if (snapshot == null) return Task.FromResult(0);
            byte[] bytes;
            using (var stream = new MemoryStream())
            {
                snapshot.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                bytes = stream.ToArray();
            }
            return AttachB360BytesToIssue(containerId, issueId, fileDisplayName, ".png", bytes);
        }

        public async Task AttachB360BytesToIssue(string containerId, string issueId, string fileDisplayName, string extension, byte[] bytes)
        {
            try
            {
                // This GUID only names the stored file. It is replaced below by the id the server
                // assigns, because the final post-upload call addresses the attachment by that
                // server id.
                string attachmentID = $"{Guid.NewGuid()}";
                string fileName = attachmentID + NormalizeExtension(extension);
                var body = new { fileName = fileName, storageLocation = "oss" };

                string urn;
                string objectKey;
                string bucketKey;

                // In this flow the attachment record is created first, and the server answers with
                // both the storage urn and the attachment id. No separate storage or folder lookup
                // is needed, so the root folder cache is not used.
                using (var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues/{issueId}/attachments"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.api+json"));
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

                    using (var response = await SendAttachmentAsync(_httpClient, request))
                    {
                        response.EnsureSuccessStatusCode();
                        var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                        urn = (string)json["urn"];
                        attachmentID = (string)json["id"];
                        // Parses the urn with the same split-and-strip steps as the non-B360 flow.
                        objectKey = urn.Split('/')[1];
                        bucketKey = urn.Split('/')[0].Replace("urn:adsk.objects:os.object:", "");
                    }
                }

                // Get upload URL
                string uploadUrl, uploadKey;

                using (var request = new HttpRequestMessage(HttpMethod.Get,
                    $"{Properties.Settings.Default.ApsBaseUrl}/oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                    using (var response = await SendAttachmentAsync(_httpClient, request))
                    {
                        response.EnsureSuccessStatusCode();
                        var json = JObject.Parse(await response.Content.ReadAsStringAsync());

                        uploadUrl = (string)json["urls"][0];
                        uploadKey = (string)json["uploadKey"];
                    }
                }


                // Upload the bytes to S3
                await UploadBytesAsync(uploadUrl, bytes);


                // Finalize upload
                using (var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{Properties.Settings.Default.ApsBaseUrl}/oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    request.Content = new StringContent(JsonConvert.SerializeObject(new { uploadKey }), Encoding.UTF8, "application/json");

                    using (var response = await SendAttachmentAsync(_httpClient, request))
                        response.EnsureSuccessStatusCode();
                }


                // Link to Issue
                using (var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{Properties.Settings.Default.ApsBaseUrl}/issues/v2/containers/{containerId}/issues/{issueId}/attachments/{attachmentID}?task=post-upload-process"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    request.Content = new StringContent(string.Empty);

                    using (var response = await SendAttachmentAsync(_httpClient, request))
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                throw;
            }
        }

        // ---------------------------------------------------------------
        // READ: list an issue's existing image and PDF attachments and get
        // signed download URLs.
        // Returns tuples of (display name, storage urn, signed url, whether it is an image).
        public async Task<List<(string displayName, string storageUrn, string signedUrl, bool isImage)>> ListIssueAttachmentsAsync(string accountId, string projectId, string issueId)
        {
            var results = new List<(string, string, string, bool)>();
            try
            {
                string url = $"{Properties.Settings.Default.ApsBaseUrl}/construction/issues/v1/projects/{projectId}/attachments/{issueId}/items";
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                    using (HttpResponseMessage resp = await SendAttachmentAsync(_httpClient, req))
                    {
                        resp.EnsureSuccessStatusCode();
                        JObject json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                        // Accepts the list under either "attachments" or "results". If neither is
                        // an array, the loop sees an empty array and the method returns an empty
                        // list.
                        JArray attachments = json["attachments"] as JArray ?? json["results"] as JArray ?? new JArray();

                        foreach (JToken att in attachments)
                        {
                            string displayName = (string)att["displayName"] ?? (string)att["name"];
                            string fileName = (string)att["fileName"];
                            // An item passes the filter if either name ends in a matching
                            // extension. When a name is both an image and a PDF, isImage wins; for
                            // example, displayName "Clash.PDF" with a null fileName gives isImage
                            // false and isPdf true.
                            bool isImage = LooksLikeImage(displayName) || LooksLikeImage(fileName);
                            bool isPdf = LooksLikePdf(displayName) || LooksLikePdf(fileName);
                            if (!isImage && !isPdf) continue;

                            string urn = (string)att["storageUrn"] ?? (string)att["urn"];
                            // Download URLs are fetched one at a time, so the time taken grows
                            // with the number of matching attachments. Items whose URL cannot be
                            // signed are dropped without being logged.
                            var signed = await GetSignedDownloadUrl(urn);
                            if (signed != null)
                                results.Add((displayName ?? fileName ?? (isImage ? "image" : "document"), urn, signed, isImage));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // best-effort: log and return what was collected
                ClashManager.LogError(ex);
            }
            return results;
        }

        /// <summary>
        /// The check ignores case and treats null as "". Only .png, .jpg and .jpeg count, so a name
        /// such as "a.gif" is skipped by the list filter.
        /// </summary>
        private static bool LooksLikeImage(string name)
        {
            name = (name ?? "").ToLowerInvariant();
            return name.EndsWith(".png") || name.EndsWith(".jpg") || name.EndsWith(".jpeg");
        }

        private static bool LooksLikePdf(string name)
        {
            return (name ?? "").ToLowerInvariant().EndsWith(".pdf");
        }

        // Accepts a bare extension ("png") or a dotted one (".png"), and normalizes to lower-case dotted form.
        // Defaults to ".jpg" when no extension is given.
        private static string NormalizeExtension(string extension)
        {
            // Examples: null or "" gives ".jpg", "PNG" gives ".png", and ".JPG" gives ".jpg".
            if (string.IsNullOrEmpty(extension)) return ".jpg";
            if (!extension.StartsWith(".")) return "." + extension.ToLowerInvariant();
            return extension.ToLowerInvariant();
        }

        // Fetches a signed S3 download URL for an attachment. storageUrn is the attachment storage urn
        // (urn:adsk.objects:os.object:<bucket>/<key>).
        // Best-effort: returns null on any failure rather than throwing.
        public async Task<string> GetSignedDownloadUrl(string storageUrn)
        {
            try
            {
                if (string.IsNullOrEmpty(storageUrn)) return null;

                // The urn prefix is removed wherever it appears. The string is then split at the
                // first slash only, so later slashes stay in the object key:
                // "urn:adsk.objects:os.object:b1/a/x.png" gives bucket "b1" and key "a/x.png".
                // Input with no slash returns null.
                string cleaned = storageUrn.Replace("urn:adsk.objects:os.object:", "");
                int slash = cleaned.IndexOf('/');
                if (slash < 0) return null;
                string bucketKey = cleaned.Substring(0, slash);
                string objectKey = cleaned.Substring(slash + 1);

                string url = $"{Properties.Settings.Default.ApsBaseUrl}/oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3download";
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                    using (HttpResponseMessage resp = await SendAttachmentAsync(_httpClient, req))
                    {
                        // A non-success status returns null without logging, whereas an exception
                        // is logged and also returns null. Callers cannot tell these two cases
                        // apart.
                        if (!resp.IsSuccessStatusCode) return null;
                        JObject json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                        return (string)json["url"];
                    }
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                return null;
            }
        }

    }

    /// <summary>
    /// A plain data holder with public mutable fields and no behavior; nothing in this file creates
    /// or reads it.
    /// </summary>
    public class AccPinTarget
    {
        public string LineageUrn;
        public int CreatedAtVersion;
        public string ViewableGuid;
        public string ViewableName;
        public string ViewableId;
        public string VersionUrn;
    }
}
