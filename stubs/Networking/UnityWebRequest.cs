// Stand-in for UnityEngine.Networking (UnityWebRequest, upload and download handlers): each request is handed on to a shared HttpClient on a background task.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation
    {
        internal volatile bool done;
        internal volatile float fraction;
        public bool isDone => done;
        public float progress => done ? 1f : fraction;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public void Dispose() { }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        volatile bool complete;
        public bool isDone => complete;
        public byte[] data => GetData();
        public string text => GetText();
        protected virtual byte[] GetData() => null;
        protected virtual string GetText() { var bytes = GetData(); return bytes == null ? null : Encoding.UTF8.GetString(bytes); }
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void CompleteContent() { }
        internal virtual byte[] Chunk() => new byte[65536];
        internal virtual bool Receive(byte[] chunk, int length) { var copy = new byte[length]; Buffer.BlockCopy(chunk, 0, copy, 0, length); return ReceiveData(copy, length); }
        internal void Complete() { CompleteContent(); complete = true; }
        public virtual void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream stream = new MemoryStream();
        protected override bool ReceiveData(byte[] data, int dataLength) { stream.Write(data, 0, dataLength); return true; }
        protected override byte[] GetData() => stream.ToArray();
    }

    public class DownloadHandlerScript : DownloadHandler
    {
        readonly byte[] preallocated;
        public DownloadHandlerScript() { }
        public DownloadHandlerScript(byte[] preallocatedBuffer) { preallocated = preallocatedBuffer; }
        internal override byte[] Chunk() => preallocated ?? base.Chunk();
        internal override bool Receive(byte[] chunk, int length) => preallocated != null ? ReceiveData(chunk, length) : base.Receive(chunk, length);
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly Lazy<HttpClient> following = new Lazy<HttpClient>(() => Client(true));
        static readonly Lazy<HttpClient> direct = new Lazy<HttpClient>(() => Client(false));
        static HttpClient Client(bool redirects) => new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = redirects }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        volatile Dictionary<string, string> responseHeaders;
        long received;
        volatile bool aborted;

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public bool useHttpContinue { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public void SetRequestHeader(string name, string value) { requestHeaders[name] = value; }

        public string GetResponseHeader(string name)
        {
            var headers = responseHeaders;
            return headers != null && headers.TryGetValue(name, out var value) ? value : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call on the same request starts another transfer here, whereas
            // UnityWebRequest throws InvalidOperationException because the request was already
            // sent.
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(() => Run(operation));
            return operation;
        }

        async Task Run(UnityWebRequestAsyncOperation operation)
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(abort.Token);
            if (timeout > 0) limit.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.data != null) message.Content = new ByteArrayContent(uploadHandler.data);
                foreach (var header in requestHeaders)
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value)) message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                message.Headers.ExpectContinue = useHttpContinue && message.Content != null;
                // Only zero versus nonzero matters here: any positive redirectLimit follows the
                // HttpClient handler's own redirect cap. UnityWebRequest instead stops after
                // redirectLimit redirects.
                var client = redirectLimit == 0 ? direct.Value : following.Value;
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                responseHeaders = response.Headers.Concat(response.Content.Headers).GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => string.Join(", ", g.SelectMany(h => h.Value)), StringComparer.OrdinalIgnoreCase);
                long length = response.Content.Headers.ContentLength ?? 0;
                using var body = await response.Content.ReadAsStreamAsync(limit.Token).ConfigureAwait(false);
                var chunk = downloadHandler?.Chunk() ?? new byte[65536];
                int count;
                while ((count = await body.ReadAsync(chunk, 0, chunk.Length, limit.Token).ConfigureAwait(false)) > 0)
                {
                    var total = Interlocked.Add(ref received, count);
                    if (length > 0) operation.fraction = Math.Min(1f, (float)total / length);
                    if (downloadHandler != null && !downloadHandler.Receive(chunk, count)) { Finish(Result.DataProcessingError, "Data Processing Error, see Download Handler error"); return; }
                }
                downloadHandler?.Complete();
                if (responseCode >= 400) Finish(Result.ProtocolError, "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase);
                else Finish(Result.Success, null);
            }
            catch (OperationCanceledException) { Finish(Result.ConnectionError, aborted ? "Request aborted" : "Request timeout"); }
            catch (Exception e) { Finish(Result.ConnectionError, e.InnerException != null ? e.Message + " " + e.InnerException.Message : e.Message); }
            finally { operation.done = true; }
        }

        void Finish(Result outcome, string message) { error = message; result = outcome; }

        public void Abort() { aborted = true; abort.Cancel(); }

        public void Dispose()
        {
            if (result == Result.InProgress) Abort();
            downloadHandler?.Dispose(); uploadHandler?.Dispose();
        }
    }
}
