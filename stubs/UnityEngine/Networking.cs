// Stand-in for Unity's web requests (UnityEngine.Networking): real HTTP through System.Net.Http on a background
// task, so that frames go on while it runs. The setting UNITY_WEB_BASE (for example http://127.0.0.1:8080), when
// set, sends every request to that base with the path and query of its URL. As in Unity, the download handler gets
// the body of an error answer too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation
    {
        internal volatile bool done;

        public bool isDone => done;
    }

    // Keeps the body in memory.
    public class DownloadHandler
    {
        MemoryStream body;

        public string text => body == null ? null : Encoding.UTF8.GetString(body.ToArray());

        internal virtual Stream Open() => body = new MemoryStream();
    }

    // Writes the body to the file as it arrives.
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        readonly bool append;

        public DownloadHandlerFile(string path, bool append = false)
        {
            this.path = path;
            this.append = append;
        }

        internal override Stream Open() => new FileStream(path, append ? FileMode.Append : FileMode.Create);
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly string url;
        readonly string method;
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        long received;
        long expected = -1;

        UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandler() };

        public static UnityWebRequest Head(string url) => new UnityWebRequest(url, "HEAD");

        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);
        public float downloadProgress => expected > 0 ? (float)downloadedBytes / expected : 0f;

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out var value) ? value : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            if (timeout > 0)
                cancel.CancelAfter(timeout * 1000);
            Task.Run(Transfer).ContinueWith(_ => operation.done = true);
            return operation;
        }

        async Task Transfer()
        {
            try
            {
                var target = new Uri(url);
                string webBase = Environment.GetEnvironmentVariable("UNITY_WEB_BASE");
                if (!string.IsNullOrEmpty(webBase))
                    target = new Uri(new Uri(webBase), target.PathAndQuery);
                var request = new HttpRequestMessage(new HttpMethod(method), target);
                // Headers are added only to the request, so TryAddWithoutValidation rejects a
                // content header such as Content-Type and it is silently not sent, unlike Unity,
                // which sends any header set. Request headers such as Range pass through.
                foreach (var header in requestHeaders)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    responseCode = (long)response.StatusCode;
                    foreach (var header in response.Headers.Concat(response.Content.Headers))
                        responseHeaders[header.Key] = string.Join(", ", header.Value);
                    expected = method == "HEAD" ? 0 : response.Content.Headers.ContentLength ?? -1;
                    using (var body = await response.Content.ReadAsStreamAsync())
                    using (var output = downloadHandler?.Open() ?? Stream.Null)
                    {
                        var buffer = new byte[65536];
                        int count;
                        while ((count = await body.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                        {
                            output.Write(buffer, 0, count);
                            Interlocked.Add(ref received, count);
                        }
                    }
                    if (received < expected)
                        throw new IOException("The connection closed before the whole body arrived.");
                    if (!response.IsSuccessStatusCode)
                    {
                        error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                        result = Result.ProtocolError;
                        return;
                    }
                    result = Result.Success;
                }
            }
            catch (Exception e)
            {
                error = cancel.IsCancellationRequested ? "Request timeout" : e.GetBaseException().Message;
                result = Result.ConnectionError;
            }
        }

        public void Dispose() => cancel.Cancel();
    }
}
