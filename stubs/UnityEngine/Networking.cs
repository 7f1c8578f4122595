// Stand-in for the Unity engine: UnityEngine.Networking.UnityWebRequest doing real HTTP(S) with HttpClient (system certificate validation), finished on the main thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { public UnityWebRequest webRequest { get; internal set; } }

    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        public virtual void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { public static string GetContent(UnityWebRequest www) => www?.downloadHandler?.text; }
    public abstract class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string contentType { get; set; }
        public float progress { get; internal set; }
        public virtual void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { m_Data = data; } }
    public class CertificateHandler : IDisposable { public virtual void Dispose() { } }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbCREATE = "CREATE", kHttpVerbDELETE = "DELETE";
        static readonly Dictionary<int, HttpClient> s_Clients = new Dictionary<int, HttpClient>();
        static readonly List<UnityWebRequest> s_InFlight = new List<UnityWebRequest>();
        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> m_ResponseHeaders;
        Task<(long code, byte[] body, Dictionary<string, string> headers, Result result, string error)> m_Task;
        CancellationTokenSource m_Cts; UnityWebRequestAsyncOperation m_Op; bool m_Disposed;
        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(Uri uri) { url = uri?.ToString(); }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(Uri uri, string method) : this(uri?.ToString(), method) { }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }
        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value?.ToString(); }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public bool useHttpContinue { get; set; } = true;
        public bool chunkedTransfer { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>
        /// This handler is never consulted, and the shared HttpClient validates certificates in the
        /// system's way, unlike Unity, which asks a set handler's ValidateCertificate.
        /// </summary>
        public CertificateHandler certificateHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        /// <summary>
        /// Results are copied in only when isDone is read or Poll runs, so result, error,
        /// responseCode and headers keep their defaults until then. Unity fills them in as the
        /// engine updates.
        /// </summary>
        public bool isDone { get { Finish(); return m_Op != null && m_Op.isDone; } }
        public bool isModifiable => m_Op == null;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        /// <summary>
        /// Progress jumps from 0 to 1 with no partial values, and uploadProgress shows 0.5 while
        /// the request is in flight, unlike Unity, which reports real progress.
        /// </summary>
        public float downloadProgress => isDone ? 1f : 0f;
        public float uploadProgress => m_Op == null ? 0f : m_Task.IsCompleted ? 1f : 0.5f;
        public ulong downloadedBytes => (ulong)(downloadHandler?.m_Data?.Length ?? 0);
        public ulong uploadedBytes => m_Task != null && m_Task.IsCompleted ? (ulong)(uploadHandler?.m_Data?.Length ?? 0) : 0;
        public void SetRequestHeader(string name, string value)
        {
            if (m_Op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be modified");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name"); m_Headers[name] = value;
        }
        public string GetRequestHeader(string name) => m_Headers.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => m_ResponseHeaders;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.ToString());
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData) { contentType = "application/octet-stream" });
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));
        public static UnityWebRequest Post(string uri, string postData, string contentType) => new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });
        public static UnityWebRequest Post(string uri, string postData) => Post(uri, Uri.EscapeDataString(postData ?? ""), "application/x-www-form-urlencoded");
        public static UnityWebRequest PostWwwForm(string uri, string form) => Post(uri, form);
        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields) => Post(uri, string.Join("&", formFields.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? ""))), "application/x-www-form-urlencoded");
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s ?? "");

        static HttpClient Client(int redirects)
        {
            lock (s_Clients)
            {
                if (s_Clients.TryGetValue(redirects, out var c)) return c;
                var h = new SocketsHttpHandler { AllowAutoRedirect = redirects > 0, MaxAutomaticRedirections = Math.Max(1, redirects), AutomaticDecompression = DecompressionMethods.All, UseCookies = false };
                return s_Clients[redirects] = new HttpClient(h) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            }
        }
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Op != null) throw new InvalidOperationException("UnityWebRequest has already been sent. You cannot send a request multiple times.");
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            m_Op = new UnityWebRequestAsyncOperation { webRequest = this }; m_Cts = new CancellationTokenSource();
            if (timeout > 0) m_Cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https")) { m_Task = Task.FromResult((0L, (byte[])null, (Dictionary<string, string>)null, Result.ConnectionError, "Cannot resolve destination host")); }
            else
            {
                var msg = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? "GET" : method), u);
                if (uploadHandler?.m_Data != null) { msg.Content = new ByteArrayContent(uploadHandler.m_Data); var ct = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream"; if (MediaTypeHeaderValue.TryParse(ct, out var mt)) msg.Content.Headers.ContentType = mt; }
                foreach (var kv in m_Headers) { if (kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue; if (!msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value)) msg.Content?.Headers.TryAddWithoutValidation(kv.Key, kv.Value); }
                var client = Client(redirectLimit); var token = m_Cts.Token; bool wantBody = downloadHandler != null;
                m_Task = Task.Run(async () =>
                {
                    try
                    {
                        using var resp = await client.SendAsync(msg, token).ConfigureAwait(false);
                        var body = wantBody ? await resp.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false) : null;
                        var hs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); foreach (var h in resp.Headers.Concat(resp.Content.Headers)) hs[h.Key] = string.Join(", ", h.Value);
                        int code = (int)resp.StatusCode;
                        return ((long)code, body, hs, code >= 400 ? Result.ProtocolError : Result.Success, code >= 400 ? $"HTTP/1.1 {code} {resp.ReasonPhrase}" : null);
                    }
                    catch (OperationCanceledException) { return (0L, (byte[])null, (Dictionary<string, string>)null, Result.ConnectionError, m_Aborted ? "Request aborted" : "Request timeout"); }
                    catch (HttpRequestException e) { return (0L, (byte[])null, (Dictionary<string, string>)null, Result.ConnectionError, e.InnerException is System.Security.Authentication.AuthenticationException ? "Unable to complete SSL connection" : "Cannot connect to destination host"); }
                    catch (Exception e) { return (0L, (byte[])null, (Dictionary<string, string>)null, Result.DataProcessingError, e.Message); }
                    finally { msg.Dispose(); }
                });
            }
            lock (s_InFlight) s_InFlight.Add(this);
            return m_Op;
        }
        volatile bool m_Aborted;
        public void Abort() { if (m_Op == null || m_Op.isDone) return; m_Aborted = true; m_Cts?.Cancel(); }
        void Finish()
        {
            if (m_Op == null || m_Op.m_Done || m_Task == null || !m_Task.IsCompleted) return;
            var r = m_Task.Result; responseCode = r.code; result = r.result; error = r.error; m_ResponseHeaders = r.headers;
            if (downloadHandler != null) { downloadHandler.m_Data = r.body ?? new byte[0]; downloadHandler.isDone = true; }
            if (uploadHandler != null) uploadHandler.progress = 1f;
            lock (s_InFlight) s_InFlight.Remove(this);
            m_Op.Complete();
        }
        internal static bool Poll() { UnityWebRequest[] l; lock (s_InFlight) l = s_InFlight.ToArray(); foreach (var w in l) w.Finish(); lock (s_InFlight) return s_InFlight.Count > 0; }
        public void Dispose()
        {
            if (m_Disposed) return; m_Disposed = true; if (m_Op != null && !m_Op.isDone) { m_Aborted = true; m_Cts?.Cancel(); }
            lock (s_InFlight) s_InFlight.Remove(this);
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose(); if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose(); if (disposeCertificateHandlerOnDispose) certificateHandler?.Dispose();
        }
    }
}
