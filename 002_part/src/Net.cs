// HTTPS client of the launcher (HttpWebRequest, so an unreachable server surfaces as WebException) and its JSON helpers.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace Talmelix.DorrobexLauncher
{
    public sealed class Net
    {
        readonly bool allowLoopbackHttp;

        // allowLoopbackHttp: plain http is accepted for 127.0.0.1/localhost only (tests); everything else must be https.
        public Net(bool allowLoopbackHttp) { this.allowLoopbackHttp = allowLoopbackHttp; }

        /// <summary>
        /// Returns the body and status for successes and for HTTP error statuses alike, by catching
        /// a WebException that carries a response and reading that response. Callers therefore
        /// decide by status. Request failures without a response, such as an unreachable host,
        /// propagate as WebException. Replies larger than 1 MiB are refused by ReadAll.
        /// </summary>
        public byte[] Post(Uri uri, byte[] json, string bearer, CancellationToken ct, out int status)
        {
            HttpWebRequest request = Create(uri, "POST");
            request.ContentType = "application/json; charset=utf-8";
            if (bearer != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
            // Cancelling ct aborts the request. The WebException this causes is turned into
            // OperationCanceledException by the last catch, and the first catch's filter keeps it
            // from being read as a server reply.
            using (ct.Register(request.Abort))
            {
                try
                {
                    using (Stream body = request.GetRequestStream()) body.Write(json, 0, json.Length);
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) { status = (int)response.StatusCode; return ReadAll(response, ct); }
                }
                catch (WebException caught) when (caught.Response is HttpWebResponse && !ct.IsCancellationRequested)
                {
                    using (HttpWebResponse response = (HttpWebResponse)caught.Response) { status = (int)response.StatusCode; return ReadAll(response, ct); }
                }
                catch (WebException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
            }
        }

        /// <summary>
        /// Streams the body to sink in 80 KiB chunks. The running total is checked before each
        /// chunk is passed on, so sink never receives more than maxBytes. For an HTTP error status,
        /// the body is tried as an ApiReply. Its message becomes an IOException, and without a
        /// message the original WebException is rethrown. The cancellation catch comes first so an
        /// aborted request is never parsed.
        /// </summary>
        public void Download(Uri uri, long maxBytes, Action<byte[], int> sink, CancellationToken ct)
        {
            HttpWebRequest request = Create(uri, "GET");
            using (ct.Register(request.Abort))
            {
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    {
                        byte[] buffer = new byte[81920];
                        long total = 0;
                        for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0;)
                        {
                            ct.ThrowIfCancellationRequested();
                            if ((total += read) > maxBytes) throw new InvalidDataException("Sunucudan beklenenden büyük veri geldi.");
                            sink(buffer, read);
                        }
                    }
                }
                catch (WebException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                catch (WebException caught) when (caught.Response is HttpWebResponse)
                {
                    ApiReply reply = null;
                    // A body that is not valid JSON is ignored here, leaving reply null.
                    using (HttpWebResponse response = (HttpWebResponse)caught.Response) try { reply = Json.Read<ApiReply>(ReadAll(response, ct)); } catch (InvalidDataException) { }
                    if (reply == null || string.IsNullOrEmpty(reply.message)) throw;
                    throw new IOException(reply.message, caught);
                }
            }
        }

        /// <summary>
        /// Buffers a whole download in memory; maxBytes bounds its size.
        /// </summary>
        public byte[] Get(Uri uri, long maxBytes, CancellationToken ct)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                Download(uri, maxBytes, (buffer, count) => memory.Write(buffer, 0, count), ct);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Every request of this class goes through here. Only https is accepted, plus http to a
        /// loopback host when the constructor allowed it. Redirects are not followed, and
        /// connection and read/write timeouts are 30 seconds each.
        /// </summary>
        HttpWebRequest Create(Uri uri, string method)
        {
            bool loopbackHttp = allowLoopbackHttp && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
            if (uri.Scheme != Uri.UriSchemeHttps && !loopbackHttp) throw new InvalidDataException("Güvenli olmayan sunucu adresi reddedildi.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.AllowAutoRedirect = false;
            request.UserAgent = "DorrobexOnlineLauncher";
            return request;
        }

        /// <summary>
        /// Shared by Post and Download's error path. It caps a reply at 1 MiB by checking before
        /// each write. For example, 1,040,000 buffered bytes plus a 16,384-byte read gives
        /// 1,056,384, which is over 1,048,576 and throws.
        /// </summary>
        static byte[] ReadAll(HttpWebResponse response, CancellationToken ct)
        {
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memory = new MemoryStream())
            {
                byte[] buffer = new byte[16384];
                for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    ct.ThrowIfCancellationRequested();
                    if (memory.Length + read > 1024 * 1024) throw new InvalidDataException("Sunucu yanıtı çok büyük.");
                    memory.Write(buffer, 0, read);
                }
                return memory.ToArray();
            }
        }
    }

    /// <summary>
    /// Converts serializer failures into InvalidDataException so callers catch a single type. A
    /// JSON null can still come back as null, which is why callers check the result.
    /// </summary>
    static class Json
    {
        public static T Read<T>(byte[] data)
        {
            try
            {
                using (MemoryStream memory = new MemoryStream(data)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(memory);
            }
            catch (Exception caught) when (caught is SerializationException || caught is System.Xml.XmlException) { throw new InvalidDataException("Sunucudan geçersiz veri geldi.", caught); }
        }

        public static byte[] Write<T>(T value)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(memory, value);
                return memory.ToArray();
            }
        }
    }
}
