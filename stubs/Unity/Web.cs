// Stand-in for Unity's UnityEngine.Networking (UnityWebRequest and its handlers): a real HTTP client over System.Net.Http.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Sends each request through HttpClient as soon as SendWebRequest is called and keeps the
    /// outcome as a deferred action, so nothing on the request changes until CompleteInFlight runs;
    /// that call blocks on each pending reply, applies it and marks its operation done, whereas
    /// Unity finishes requests by itself.
    /// </summary>
    public class UploadHandler { internal byte[] data; }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) => this.data = data; }

    public class DownloadHandler : IDisposable
    {
        internal byte[] data;
        public string text => data == null || data.Length == 0 ? "" : Encoding.UTF8.GetString(data);
        public void Dispose() => data = null;
    }

    public class DownloadHandlerBuffer : DownloadHandler { public DownloadHandlerBuffer() { } }

    public class UnityWebRequestAsyncOperation : AsyncOperation { internal UnityWebRequestAsyncOperation() { } }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly List<(UnityWebRequest request, Task<Action> reply)> inFlight = new();
        readonly string url, method;
        readonly List<(string name, string value)> headers = new();
        UnityWebRequestAsyncOperation operation;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(Uri uri) => new(uri.AbsoluteUri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public long responseCode { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => headers.Add((name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation();
            inFlight.Add((this, Send()));
            return operation;
        }

        static bool Loopback(string host) => host == "localhost" || IPAddress.TryParse(host.Trim('[', ']'), out IPAddress ip) && IPAddress.IsLoopback(ip);

        async Task<Action> Send()
        {
            try
            {
                // Certificate errors are accepted for localhost and loopback addresses; Unity
                // rejects an invalid certificate unless a certificate handler accepts it.
                var handler = new HttpClientHandler
                {
                    AllowAutoRedirect = redirectLimit > 0,
                    ServerCertificateCustomValidationCallback = (m, c, ch, e) => e == SslPolicyErrors.None || Loopback(m.RequestUri.Host),
                };
                if (redirectLimit > 0) handler.MaxAutomaticRedirections = redirectLimit;
                using var client = new HttpClient(handler) { Timeout = timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan };
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null) message.Content = new ByteArrayContent(uploadHandler.data);
                foreach (var (name, value) in headers)
                    if (!message.Headers.TryAddWithoutValidation(name, value)) message.Content?.Headers.TryAddWithoutValidation(name, value);
                using HttpResponseMessage response = await client.SendAsync(message);
                byte[] body = await response.Content.ReadAsByteArrayAsync();
                int code = (int)response.StatusCode;
                string status = $"HTTP/{response.Version} {code} {response.ReasonPhrase}";
                return () =>
                {
                    responseCode = code;
                    if (downloadHandler != null) downloadHandler.data = body;
                    bool ok = code is >= 200 and < 300;
                    result = ok ? Result.Success : Result.ProtocolError;
                    error = ok ? null : status;
                };
            }
            catch (Exception x)
            {
                string message = x is TaskCanceledException ? "Request timeout" : x.Message;
                return () => { result = Result.ConnectionError; error = message; };
            }
        }

        internal static void CompleteInFlight()
        {
            var done = inFlight.ToArray();
            inFlight.Clear();
            foreach (var (request, reply) in done)
            {
                reply.Result();
                request.operation.isDone = true;
            }
        }

        public void Dispose() => downloadHandler?.Dispose();
    }
}
