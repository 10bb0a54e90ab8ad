/*
 * Wraps the SelneNo HTTP/JSON API: LoginAsync stores a bearer token in _session, and DevicesAsync,
 * PollAsync and ReportAsync send that token with each request. Every request goes through
 * SendAsync. It turns transport failures, timeouts and non-success statuses into ApiException, and
 * it parses the body as a JSON object. A caller logs in first, and may need a second LoginAsync
 * with a branchId when the reply asks for a branch. SignOut only forgets the token, so later
 * authenticated calls throw before they reach the network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrideTra.Core.Fiscal;

namespace BrideTra.Core.Link
{
    /// <summary>
    /// SelneNo bulut API'si (HTTP + JSON): giriş, şubenin kablolu cihazları, iş sorgusu ve sonuç bildirimi.
    /// Her hata ApiException olarak çıkar; oturum düşerse (401) AuthLost işaretlidir.
    /// </summary>
    public sealed class SelneNoApi : IDisposable
    {
        private readonly HttpClient _http;
        private readonly string _client;
        /// <summary>
        /// Null means there is no usable login. SendAsync copies it into a local at the start, so
        /// one request checks and sends the same token.
        /// </summary>
        private string _session;

        public SelneNoApi(string baseUrl, string client)
        {
            var root = (baseUrl ?? string.Empty).Trim();
            // When the 30-second timeout runs out, HttpClient raises TaskCanceledException, which
            // SendAsync reports as a connection failure with status 0.
            _http = new HttpClient { BaseAddress = new Uri(root.EndsWith("/", StringComparison.Ordinal) ? root : root + "/"), Timeout = TimeSpan.FromSeconds(30) };
            _client = client ?? string.Empty;
        }

        public bool HasSession => _session != null;

        /// <summary>Sunucunun bildirdiği teknisyen bayrağı; bir giriş yanıtlanana kadar null.</summary>
        public bool? Technician { get; private set; }

        public async Task<LoginResult> LoginAsync(string tenantHost, string username, string password, string branchId, CancellationToken token)
        {
            // The login request is sent without a token. An empty branchId is sent as JSON null,
            // so the server can reply with the branch list.
            var body = new JObject
            {
                ["tenantHost"] = tenantHost,
                ["username"] = (username ?? string.Empty).Trim(),
                ["password"] = password,
                ["branchId"] = string.IsNullOrEmpty(branchId) ? null : branchId,
                ["client"] = _client,
            };
            var reply = await SendAsync(HttpMethod.Post, "auth/login", body, false, token).ConfigureAwait(false);
            var result = new LoginResult
            {
                RequiresBranchSelection = reply.Value<bool?>("requiresBranchSelection") ?? false,
                BranchId = (string)reply["branchId"] ?? string.Empty,
                BranchName = (string)reply["branchName"] ?? string.Empty,
                Username = (string)reply["username"] ?? body.Value<string>("username"),
            };
            // Branches is filled whenever the reply carries a list, whether or not a selection is
            // required.
            if (reply["branches"] is JArray branches)
                result.Branches.AddRange(branches.Select(b => new BranchOption { Id = (string)b["id"] ?? string.Empty, Name = (string)b["name"] ?? string.Empty }));
            // While a branch must still be chosen, no token is kept and Technician keeps its
            // earlier value. The caller repeats LoginAsync with one of the Branches ids.
            if (!result.RequiresBranchSelection)
            {
                // A reply without "token" leaves _session null, so HasSession stays false.
                _session = (string)reply["token"];
                Technician = reply.Value<bool?>("technician");
            }
            return result;
        }

        public async Task<List<WiredDevice>> DevicesAsync(CancellationToken token)
        {
            var reply = await SendAsync(HttpMethod.Get, "devices/wired", null, true, token).ConfigureAwait(false);
            // A missing "devices" array gives an empty list, and entries that are not objects are
            // skipped.
            return (reply["devices"] as JArray ?? new JArray()).OfType<JObject>().Select(Device).ToList();
        }

        public async Task<PollReply> PollAsync(JObject state, CancellationToken token)
        {
            var reply = await SendAsync(HttpMethod.Post, "agent/poll", state, true, token).ConfigureAwait(false);
            var job = reply["job"];
            return new PollReply
            {
                Allowed = reply.Value<bool?>("allowed") ?? true,
                Message = (string)reply["message"] ?? string.Empty,
                Config = reply["config"] as JObject,
                Device = reply["device"] is JObject device ? Device(device) : null,
                JobJson = job == null || job.Type == JTokenType.Null ? null
                    : job.Type == JTokenType.String ? (string)job : job.ToString(Formatting.None),
                NextPollSeconds = reply.Value<int?>("nextPollSeconds") ?? 5,
            };
        }

        /// <summary>
        /// The server's reply body is not used; only a failure, raised as ApiException, reaches the
        /// caller.
        /// </summary>
        public Task ReportAsync(JobResult result, string serial, CancellationToken token)
            => SendAsync(HttpMethod.Post, "agent/results", ResultJson(result, serial), true, token);

        /// <summary>Sonucun SelneNo'a giden JSON'u.</summary>
        public static JObject ResultJson(JobResult result, string serial)
        {
            return new JObject
            {
                ["jobId"] = result.JobId,
                ["serial"] = serial ?? string.Empty,
                ["outcome"] = OutcomeName(result.Outcome),
                ["code"] = result.Code,
                ["message"] = result.Message,
                ["document"] = result.Document,
                ["zNo"] = result.ZNo,
                ["fNo"] = result.FNo,
                ["ejNo"] = result.EJNo,
                ["date"] = result.Date,
                ["time"] = result.Time,
                ["uniqueId"] = result.UniqueId,
                ["total"] = result.Total,
                ["paid"] = result.Paid,
                ["payments"] = new JArray(result.Payments.Select(p => (object)new JObject
                {
                    ["type"] = p.Type,
                    ["name"] = p.Name,
                    ["amount"] = p.Amount,
                    ["info"] = p.Info,
                })),
                ["notes"] = new JArray(result.Notes),
            };
        }

        public static string OutcomeName(JobOutcome outcome)
        {
            switch (outcome)
            {
                case JobOutcome.Done: return "basildi";
                case JobOutcome.Failed: return "basilamadi";
                case JobOutcome.Interrupted: return "yarim-kaldi";
                case JobOutcome.NeedsAttention: return "kontrol-gerekli";
                // An outcome not listed here is sent under its enum name.
                default: return outcome.ToString();
            }
        }

        /// <summary>
        /// Only the local token is dropped; the server is not told, and Technician is left as it
        /// was.
        /// </summary>
        public void SignOut()
        {
            _session = null;
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        /// <summary>
        /// A device entry without these fields gets a TCP connection on port 59000.
        /// </summary>
        private static WiredDevice Device(JObject o) => new WiredDevice
        {
            Serial = (string)o["serial"] ?? string.Empty,
            Name = (string)o["name"] ?? string.Empty,
            Connection = (string)o["connection"] ?? "tcp",
            Ip = (string)o["ip"] ?? string.Empty,
            Port = o.Value<int?>("port") ?? 59000,
        };

        private async Task<JObject> SendAsync(HttpMethod method, string path, JObject body, bool authenticated, CancellationToken token)
        {
            var session = _session;
            // This fails before any network traffic, with status 401 and authLost set, like a
            // rejected session.
            if (authenticated && session == null)
                throw new ApiException(401, "SelneNo oturumu yok.", authLost: true);
            using (var request = new HttpRequestMessage(method, path))
            {
                if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
                if (body != null) request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                string text;
                try
                {
                    response = await _http.SendAsync(request, token).ConfigureAwait(false);
                    text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (!token.IsCancellationRequested && (ex is HttpRequestException || ex is TaskCanceledException))
                {
                    throw new ApiException(0, "Bağlantı kurulamadı (" + (ex.InnerException ?? ex).Message + ").");
                }
                using (response)
                {
                    JObject reply = null;
                    // An empty body, text that is not JSON, or JSON that is not an object (such as
                    // an array) all leave reply null instead of throwing.
                    try { reply = text.Length > 0 ? JToken.Parse(text) as JObject : null; }
                    catch (JsonReaderException) { }
                    int status = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode)
                    {
                        // The server's own "message" is preferred; otherwise the message names the
                        // HTTP status, for example "SelneNo hatası (HTTP 500).".
                        var message = (string)reply?["message"];
                        throw new ApiException(status, string.IsNullOrEmpty(message) ? "SelneNo hatası (HTTP " + status + ")." : message,
                                               authLost: authenticated && status == 401);
                    }
                    // A successful empty or non-object body becomes an empty object, so callers'
                    // lookups fall back to their defaults.
                    return reply ?? new JObject();
                }
            }
        }
    }
}
