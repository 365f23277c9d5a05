// Stand-in for the Autodesk cloud services 002 calls (sign-in, ACC and BIM 360 issues with their comments and attachments, project users, Data
// Management items and storage, OSS storage, Model Derivative manifests and metadata), which can't be reached here. It listens on loopback, keeps what is
// written in memory and answers from it, the endpoints and fields the add-in reads only. Sign-in is a plain stand-in:
// the authorisation step sends a code at once to the redirect address the add-in listens on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SELTELOR.Stubs
{
    public sealed class AccServiceReplacement : IDisposable
    {
        /// <summary>A project as the service knows it: ACC (Issues v1) or BIM 360 (Issues v2 in a container).</summary>
        public sealed class Project
        {
            public string Id;
            public bool Bim360;
            public string ContainerId = Guid.NewGuid().ToString();
            public bool UsersForbidden;
            public List<JObject> Users = new List<JObject>();
            public List<JObject> Issues = new List<JObject>();
            public Dictionary<string, List<JObject>> Comments = new Dictionary<string, List<JObject>>();
            public Dictionary<string, List<JObject>> Attachments = new Dictionary<string, List<JObject>>();
            /// <summary>Issue types as the service lists them: {id, title, subtypes: [{id, title}]}.</summary>
            public List<JObject> IssueTypes = new List<JObject>();
            /// <summary>Top folders as Data Management lists them: {type, id, attributes: {name}, relationships: {parent}}.</summary>
            public List<JObject> TopFolders = new List<JObject>();
            /// <summary>Model items: each lineage urn with its tip version urn.</summary>
            public Dictionary<string, string> Tips = new Dictionary<string, string>();
            /// <summary>Translated versions: each version urn with its Model Derivative manifest.</summary>
            public Dictionary<string, JObject> Manifests = new Dictionary<string, JObject>();
            public string[] PermittedStatuses = { "draft", "open", "pending", "in_progress", "completed", "in_review", "not_approved", "in_dispute", "closed" };
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _gate = new object();
        private readonly Dictionary<string, Project> _projects = new Dictionary<string, Project>();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly Dictionary<string, string> _codes = new Dictionary<string, string>();
        private readonly Dictionary<string, byte[]> _objects = new Dictionary<string, byte[]>();
        private readonly Queue<int> _failures = new Queue<int>();
        private int _displayId;

        public AccServiceReplacement()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseAddress + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The address to give the add-in instead of the real service.</summary>
        public string BaseAddress { get; }

        /// <summary>The user every token signs in as.</summary>
        public string UserId { get; } = "USER-ME";

        /// <summary>Every request received, as "METHOD /path".</summary>
        public List<string> Requests { get; } = new List<string>();

        public Project AddProject(string id, bool bim360 = false)
        {
            lock (_gate) return _projects[id] = new Project { Id = id, Bim360 = bim360 };
        }

        /// <summary>The next requests answer these statuses, one each, before being served.</summary>
        public void FailNext(params int[] statuses)
        {
            lock (_gate) foreach (int status in statuses) _failures.Enqueue(status);
        }

        public JObject Issue(string projectId, string issueId)
        {
            lock (_gate) return _projects[projectId].Issues.FirstOrDefault(i => (string)i["id"] == issueId);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            var raw = new MemoryStream();
            request.InputStream.CopyTo(raw);
            byte[] content = raw.ToArray();
            string body = Encoding.UTF8.GetString(content);
            int status;
            object answer;
            try
            {
                lock (_gate)
                {
                    Requests.Add(request.HttpMethod + " " + request.Url.AbsolutePath);
                    if (_failures.Count > 0) { status = _failures.Dequeue(); answer = new { error = "injected" }; }
                    else (status, answer) = Route(request, body, content);
                }
            }
            catch (Exception ex)
            {
                status = 500;
                answer = new { error = ex.Message };
            }
            byte[] bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(answer as string ?? JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = answer is byte[] ? "application/octet-stream" : answer is string ? "text/html" : "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Route(HttpListenerRequest request, string body, byte[] content)
        {
            string path = request.Url.AbsolutePath, method = request.HttpMethod;
            Match m;
            // Sign-in: the authorisation page answers at once, sending the code to the redirect address.
            if (path == "/authentication/v2/authorize")
            {
                string code = Guid.NewGuid().ToString("N"), redirect = request.QueryString["redirect_uri"];
                _codes[code] = request.QueryString["client_id"];
                // The add-in may still be opening its listener: the code is sent again until it arrives.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    using (var http = new HttpClient())
                        for (int attempt = 0; attempt < 50; attempt++, Thread.Sleep(200))
                            try { if (http.GetAsync(redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + code).Result.IsSuccessStatusCode) return; }
                            catch (AggregateException) { }
                });
                return (200, "<html><body>Signed in.</body></html>");
            }
            if (path == "/authentication/v2/token" && method == "POST")
            {
                var form = HttpUtility.ParseQueryString(body);
                bool valid = form["grant_type"] == "authorization_code" ? _codes.Remove(form["code"] ?? "") : form["grant_type"] == "refresh_token" && _tokens.Contains("refresh:" + form["refresh_token"]);
                if (!valid) return (400, new { error = "invalid_grant" });
                string token = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
                // Tokens stay valid for the life of this stub, whatever expires_in says, unlike
                // the service, where an access token stops working once it expires.
                _tokens.Add(token);
                _tokens.Add("refresh:" + refresh);
                return (200, new { access_token = token, refresh_token = refresh, token_type = "Bearer", expires_in = 3600 });
            }
            // Uploads and downloads at the signed addresses need no token.
            if ((m = Regex.Match(path, "^/s3/([^/]+)/(.+)$")).Success)
            {
                string key = m.Groups[1].Value + "/" + m.Groups[2].Value;
                if (method == "PUT") { _objects[key] = content; return (200, new { }); }
                return _objects.TryGetValue(key, out byte[] bytes) ? (200, (object)bytes) : (404, new { error = "no object" });
            }
            string auth = request.Headers["Authorization"] ?? "";
            // Only the token's presence is checked here; the scopes it was granted are not, unlike
            // the service, which refuses a call that the token's scopes do not cover.
            if (!auth.StartsWith("Bearer ") || !_tokens.Contains(auth.Substring(7))) return (401, new { error = "unauthorized" });

            if ((m = Regex.Match(path, "^/construction/issues/v1/projects/([^/]+)/(.*)$")).Success) return Issues(Find(m.Groups[1].Value), false, m.Groups[2].Value, method, body, request);
            if ((m = Regex.Match(path, "^/issues/v2/containers/([^/]+)/(.*)$")).Success) return Issues(Find(m.Groups[1].Value), true, m.Groups[2].Value, method, body, request);
            if ((m = Regex.Match(path, "^/construction/admin/v1/projects/([^/]+)/users$")).Success)
            {
                Project project = Find(m.Groups[1].Value);
                if (project.UsersForbidden) return (403, new { detail = "forbidden" });
                // Every user comes back in one page with no next page, whatever limit or offset
                // the request carries, unlike the service, which pages the list.
                return (200, new { results = project.Users, pagination = new { nextUrl = (string)null } });
            }
            if ((m = Regex.Match(path, "^/project/v1/hubs/b\\.([^/]+)/projects/b\\.([^/]+)(/topFolders)?$")).Success)
            {
                Project project = Find(m.Groups[2].Value);
                if (m.Groups[3].Success) return (200, new { data = project.TopFolders });
                return (200, new { data = new { type = "projects", id = "b." + project.Id, relationships = new { issues = new { data = new { type = "issueContainerId", id = project.ContainerId } } } } });
            }
            // A model file of a project: its tip version, and the derivatives of a version (the urn in URL-safe base64).
            if ((m = Regex.Match(path, "^/data/v1/projects/b\\.([^/]+)/items/(.+)$")).Success)
            {
                string lineage = Uri.UnescapeDataString(m.Groups[2].Value);
                return Find(m.Groups[1].Value).Tips.TryGetValue(lineage, out string tip)
                    ? (200, (object)new { data = new { type = "items", id = lineage, relationships = new { tip = new { data = new { type = "versions", id = tip } } } } })
                    : (404, new { errors = new[] { new { detail = "no item " + lineage } } });
            }
            if ((m = Regex.Match(path, "^/modelderivative/v2/designdata/([^/]+)/(manifest|metadata)$")).Success)
            {
                string urn = m.Groups[1].Value.Replace('-', '+').Replace('_', '/');
                string version = Encoding.UTF8.GetString(Convert.FromBase64String(urn + new string('=', (4 - urn.Length % 4) % 4)));
                JObject manifest = _projects.Values.Select(p => p.Manifests.TryGetValue(version, out JObject held) ? held : null).FirstOrDefault(held => held != null);
                if (manifest == null) return (404, new { diagnostic = "no derivatives for " + version });
                if (m.Groups[2].Value == "manifest") return (200, manifest);
                var views = manifest.SelectTokens("$..children[?(@.type == 'geometry')]").Select(n => new { name = (string)n["name"], role = (string)n["role"], guid = (string)n["guid"] });
                return (200, new { data = new { type = "metadata", metadata = views } });
            }
            if ((m = Regex.Match(path, "^/data/v1/projects/b\\.([^/]+)/storage$")).Success && method == "POST")
                return (201, new { data = new { type = "objects", id = "urn:adsk.objects:os.object:wip.dm.prod/" + Guid.NewGuid() + Path.GetExtension((string)JObject.Parse(body)["data"]["attributes"]["name"]) } });
            if ((m = Regex.Match(path, "^/oss/v2/buckets/([^/]+)/objects/(.+)/signeds3(upload|download)$")).Success)
            {
                string signed = BaseAddress + "/s3/" + m.Groups[1].Value + "/" + m.Groups[2].Value;
                if (m.Groups[3].Value == "download") return (200, new { url = signed, status = "complete" });
                // Completing an upload here ignores the request body, so no upload key is checked,
                // unlike the service, which needs the key from the earlier GET to finish the
                // upload.
                return method == "GET" ? (200, (object)new { uploadKey = Guid.NewGuid().ToString("N"), urls = new[] { signed } }) : (200, new { objectKey = m.Groups[2].Value });
            }
            return (404, new { error = "not found" });
        }

        private Project Find(string id) =>
            _projects.TryGetValue(id, out Project project) ? project : _projects.Values.FirstOrDefault(p => p.ContainerId == id) ?? throw new KeyNotFoundException("No project " + id);

        /// <summary>ACC issues (Issues v1) and BIM 360 issues (Issues v2 in the project's container), in the one plain form the add-in sends and reads.</summary>
        private (int, object) Issues(Project project, bool v2, string rest, string method, string body, HttpListenerRequest request)
        {
            Match m;
            if (project.Bim360 != v2) return (404, new { detail = v2 ? "not a BIM 360 container" : "not an ACC project" });
            if (rest == "issue-types") return (200, new { results = project.IssueTypes });
            if (rest == "users/me") return (200, new { id = UserId, issues = new { @new = new { permittedStatuses = project.PermittedStatuses } } });
            if (rest == "issues" && method == "POST")
            {
                JObject issue = JObject.Parse(body);
                issue["id"] = Guid.NewGuid().ToString();
                // The display number runs across all projects of this stub, unlike the service,
                // which numbers each project's issues on their own.
                issue["displayId"] = ++_displayId;
                issue["createdBy"] = UserId;
                issue["createdAt"] = DateTime.UtcNow.ToString("o");
                issue["permittedStatuses"] = new JArray(project.PermittedStatuses);
                issue["watchers"] = issue["watchers"] ?? new JArray();
                project.Issues.Add(issue);
                return (201, issue);
            }
            if (rest == "issues")
            {
                // Only offset and limit are read; filter and sort parameters are ignored, unlike
                // the service, which applies them to the list.
                int offset = int.TryParse(request.QueryString["offset"], out int o) ? o : 0, limit = int.TryParse(request.QueryString["limit"], out int l) ? l : 100;
                return (200, new { pagination = new { limit, offset, totalResults = project.Issues.Count }, results = project.Issues.Skip(offset).Take(limit) });
            }
            if ((m = Regex.Match(rest, "^issues/([^/]+)$")).Success)
            {
                JObject issue = project.Issues.FirstOrDefault(i => (string)i["id"] == m.Groups[1].Value);
                if (issue == null) return (404, new { detail = "updating_deleted_issues is not allowed" });
                if (method == "PATCH")
                {
                    JObject changes = JObject.Parse(body);
                    if (changes["assignedTo"] is JValue assignee && assignee.Type == JTokenType.String && project.Users.Count > 0 &&
                        !project.Users.Any(u => (string)u["autodeskId"] == (string)assignee))
                        return (400, new { detail = "assignedTo is not a project member" });
                    // Every field sent is copied onto the issue unchecked, apart from the assignee
                    // test above, so a status outside the permitted list is taken, unlike the
                    // service, which refuses it.
                    foreach (JProperty change in changes.Properties()) issue[change.Name] = change.Value;
                    issue["updatedAt"] = DateTime.UtcNow.ToString("o");
                }
                return (200, issue);
            }
            if ((m = Regex.Match(rest, "^issues/([^/]+)/comments$")).Success)
            {
                if (!project.Comments.TryGetValue(m.Groups[1].Value, out List<JObject> comments)) project.Comments[m.Groups[1].Value] = comments = new List<JObject>();
                if (method == "POST")
                {
                    JObject comment = JObject.Parse(body);
                    comment["id"] = Guid.NewGuid().ToString();
                    comment["createdBy"] = UserId;
                    comment["createdAt"] = DateTime.UtcNow.ToString("o");
                    comments.Add(comment);
                    return (201, comment);
                }
                // The whole comment list comes back at once, unlike the service, which honours
                // limit and offset.
                return (200, new { pagination = new { limit = 20, offset = 0, totalResults = comments.Count }, results = comments });
            }
            if (rest == "attachments" && method == "POST")
            {
                JObject attach = JObject.Parse(body);
                string target = (string)attach["target"];
                if (!project.Attachments.TryGetValue(target, out List<JObject> list)) project.Attachments[target] = list = new List<JObject>();
                foreach (JObject item in attach["data"].OfType<JObject>()) list.Add(item);
                return (201, attach);
            }
            if ((m = Regex.Match(rest, "^attachments/([^/]+)/items$")).Success)
                return (200, new { attachments = project.Attachments.TryGetValue(m.Groups[1].Value, out List<JObject> items) ? items : new List<JObject>() });
            // BIM 360: an issue's attachment record gives the storage urn; the upload is then processed on that record.
            if (v2 && (m = Regex.Match(rest, "^issues/([^/]+)/attachments(?:/([^/]+))?$")).Success && method == "POST")
            {
                if (!project.Issues.Any(i => (string)i["id"] == m.Groups[1].Value)) return (404, new { detail = "no issue" });
                if (!project.Attachments.TryGetValue(m.Groups[1].Value, out List<JObject> list)) project.Attachments[m.Groups[1].Value] = list = new List<JObject>();
                if (m.Groups[2].Success)
                {
                    JObject held = list.FirstOrDefault(a => (string)a["id"] == m.Groups[2].Value);
                    if (held == null) return (404, new { detail = "no attachment" });
                    held["processed"] = true;
                    return (200, held);
                }
                var record = new JObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = JObject.Parse(body)["fileName"] };
                record["urn"] = "urn:adsk.objects:os.object:wip.dm.prod/" + record["name"];
                list.Add(record);
                return (201, record);
            }
            return (404, new { error = "not found" });
        }

        public void Dispose() => _listener.Close();
    }
}
