// Stand-in for the Unity engine's UnityWebRequest (2019 API): real HTTP through one shared HttpClient, and
// file:// URLs read from disk. Requests run on the thread pool; the operation is done when they end.
//
// Only loopback is ever contacted. The environment variable STANDIN_HOSTS, read at each send, maps host
// names to loopback addresses like a hosts file, e.g.
//   STANDIN_HOSTS="overpass-api.de=127.0.0.1:8790 api.openstreetmap.org=127.0.0.1:8790"
// A mapped http or https URL goes to that address over plain http with the same path and query. A URL whose
// host is itself loopback (127.x.x.x, localhost, ::1) is sent as it is. Any other host fails at once as a
// network error "Cannot resolve destination host". Redirects are not followed and no proxy is used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient Client = CreateClient();

        private readonly string url;
        private readonly string method;
        private readonly List<KeyValuePair<string, string>> requestHeaders = new List<KeyValuePair<string, string>>();
        private readonly object gate = new object();
        private Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private UnityWebRequestAsyncOperation operation;
        private CancellationTokenSource cancel;
        private bool finished;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public CertificateHandler certificateHandler { get; set; }

        /// <summary>Seconds before the request gives up; 0 waits without limit.</summary>
        public int timeout { get; set; }

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public bool isNetworkError { get; private set; }

        public bool isHttpError
        {
            get { return responseCode >= 400; }
        }

        public static UnityWebRequest Get(string uri)
        {
            var request = new UnityWebRequest(uri, "GET");
            request.downloadHandler = new DownloadHandlerBuffer();
            return request;
        }

        /// <summary>
        /// Escapes a string for a URL query or a form body: UTF-8, every character but the RFC 3986 unreserved
        /// ones (letters, digits, - _ . ~) as %XX, a space as %20 (which form decoders read as a space too).
        /// </summary>
        public static string EscapeURL(string s)
        {
            return Uri.EscapeDataString(s);
        }

        public void SetRequestHeader(string name, string value)
        {
            requestHeaders.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            requestHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>A header of the response, by case-insensitive name; null when absent.</summary>
        public string GetResponseHeader(string name)
        {
            lock (gate)
            {
                string value;
                return name != null && responseHeaders.TryGetValue(name, out value) ? value : null;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation();
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                Finish(0, "Cannot resolve destination host", true, null, null);
                return operation;
            }
            if (uri.IsFile)
            {
                string path = uri.LocalPath;
                Task.Run(() => ReadFile(path));
                return operation;
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                Finish(0, "Unsupported protocol", true, null, null);
                return operation;
            }
            Uri target = MapToLoopback(uri);
            if (target == null)
            {
                Finish(0, "Cannot resolve destination host", true, null, null);
                return operation;
            }
            HttpRequestMessage message = BuildMessage(target);
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            CancellationToken token = cancel.Token;
            Task.Run(() => SendAsync(message, token));
            return operation;
        }

        /// <summary>Stops a request in flight: it ends at once as a network error "Request aborted".</summary>
        public void Abort()
        {
            if (operation == null) return;
            Finish(0, "Request aborted", true, null, null);
        }

        /// <summary>Aborts a request still in flight.</summary>
        public void Dispose()
        {
            Abort();
        }

        private static HttpClient CreateClient()
        {
            var handler = new HttpClientHandler();
            handler.AllowAutoRedirect = false;
            handler.UseProxy = false;
            handler.UseCookies = false;
            var client = new HttpClient(handler);
            client.Timeout = Timeout.InfiniteTimeSpan;
            return client;
        }

        /// <summary>The loopback URL to contact for this http(s) URL, or null if it must not be contacted.</summary>
        private static Uri MapToLoopback(Uri uri)
        {
            string hosts = Environment.GetEnvironmentVariable("STANDIN_HOSTS") ?? "";
            foreach (string entry in hosts.Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0) continue;
                if (!string.Equals(entry.Substring(0, eq), uri.Host, StringComparison.OrdinalIgnoreCase)) continue;
                Uri mapped;
                if (!Uri.TryCreate("http://" + entry.Substring(eq + 1) + uri.PathAndQuery, UriKind.Absolute, out mapped)) return null;
                return mapped.IsLoopback ? mapped : null;
            }
            return uri.IsLoopback ? uri : null;
        }

        private HttpRequestMessage BuildMessage(Uri target)
        {
            var message = new HttpRequestMessage(new HttpMethod(method), target);
            if (uploadHandler != null)
            {
                var content = new ByteArrayContent(uploadHandler.StandInData ?? new byte[0]);
                content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
                message.Content = content;
            }
            foreach (KeyValuePair<string, string> h in requestHeaders)
            {
                if (message.Headers.TryAddWithoutValidation(h.Key, h.Value)) continue;
                if (message.Content != null)
                {
                    message.Content.Headers.Remove(h.Key);
                    message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }
            return message;
        }

        private async Task SendAsync(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using (message)
                using (HttpResponseMessage response = await Client.SendAsync(message, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers)
                        headers[h.Key] = string.Join(", ", h.Value);
                    foreach (KeyValuePair<string, IEnumerable<string>> h in response.Content.Headers)
                        headers[h.Key] = string.Join(", ", h.Value);
                    int code = (int)response.StatusCode;
                    string err = null;
                    if (code >= 400)
                        err = "HTTP/" + response.Version.Major + "." + response.Version.Minor + " " + code + " " + response.ReasonPhrase;
                    Finish(code, err, false, headers, body);
                }
            }
            catch (OperationCanceledException)
            {
                Finish(0, "Request timeout", true, null, null);
            }
            catch (HttpRequestException)
            {
                Finish(0, "Cannot connect to destination host", true, null, null);
            }
            catch (Exception)
            {
                Finish(0, "Failed to receive data", true, null, null);
            }
        }

        private void ReadFile(string path)
        {
            byte[] body;
            try
            {
                body = File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                Finish(0, "Cannot connect to destination host", true, null, null);
                return;
            }
            Finish(0, null, false, null, body);
        }

        /// <summary>Sets the outcome once (the first caller wins) and marks the operation done.</summary>
        private void Finish(long code, string err, bool networkError, Dictionary<string, string> headers, byte[] body)
        {
            CancellationTokenSource stop;
            lock (gate)
            {
                if (finished) return;
                finished = true;
                responseCode = code;
                error = err;
                isNetworkError = networkError;
                if (headers != null) responseHeaders = headers;
                if (body != null && downloadHandler != null) downloadHandler.StandInReceive(body);
                stop = cancel;
                cancel = null;
                operation.isDone = true;
            }
            if (stop != null)
            {
                stop.Cancel();
                stop.Dispose();
            }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            var request = new UnityWebRequest(uri, "GET");
            request.downloadHandler = new DownloadHandlerTexture();
            return request;
        }
    }
}
