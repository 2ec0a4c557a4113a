// Stand-in for Unity's UnityWebRequest and its download handlers: real HTTP through the BCL's HttpClient.
// The environment variable UNITY_URL_MAP ("FROM=TO") sends every URL that starts with FROM to TO instead.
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
    /// <summary>
    /// SendWebRequest runs Send as a thread-pool task, and both the AsyncOperation it returns and
    /// isDone complete with that task. The headers, result, error and downloadProgress are written
    /// from that task. A non-success status gives ProtocolError without reading the body. An
    /// exception or a timeout gives ConnectionError.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        private static readonly HttpClient mClient = new() { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string mUrl;
        private readonly string mMethod;
        private readonly Dictionary<string, string> mHeaders = new(StringComparer.OrdinalIgnoreCase);
        private AsyncOperation mOperation;

        public DownloadHandler downloadHandler;
        public int timeout;
        public Result result { get; private set; }
        public string error { get; private set; }
        public float downloadProgress { get; internal set; }
        public bool isDone => mOperation != null && mOperation.isDone;

        public UnityWebRequest(string iUrl, string iMethod)
        {
            mUrl = iUrl;
            mMethod = iMethod;
        }

        public static UnityWebRequest Get(string iUrl)
        {
            return new UnityWebRequest(iUrl, kHttpVerbGET) { downloadHandler = new DownloadHandler() };
        }

        public static UnityWebRequest Head(string iUrl)
        {
            return new UnityWebRequest(iUrl, "HEAD");
        }

        public AsyncOperation SendWebRequest()
        {
            return mOperation = new AsyncOperation(Task.Run(Send));
        }

        public string GetResponseHeader(string iName)
        {
            return mHeaders.TryGetValue(iName, out var aValue) ? aValue : null;
        }

        /// <summary>
        /// Does nothing, unlike Unity's Dispose, which also frees the request and, by default, its
        /// download handler.
        /// </summary>
        public void Dispose()
        {
        }

        private async Task Send()
        {
            try
            {
                using var aCancel = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
                using var aResponse = await mClient.SendAsync(new HttpRequestMessage(new HttpMethod(mMethod), MapUrl(mUrl)),
                    HttpCompletionOption.ResponseHeadersRead, aCancel.Token);

                foreach (var aHeader in aResponse.Headers.Concat(aResponse.Content.Headers))
                {
                    mHeaders[aHeader.Key] = string.Join(", ", aHeader.Value);
                }

                if (!aResponse.IsSuccessStatusCode)
                {
                    error = $"HTTP/1.1 {(int)aResponse.StatusCode} {aResponse.ReasonPhrase}";
                    result = Result.ProtocolError;
                    return;
                }

                if (downloadHandler != null)
                {
                    await downloadHandler.Receive(aResponse.Content, this, aCancel.Token);
                }

                result = Result.Success;
            }
            catch (Exception aE)
            {
                error = aE is OperationCanceledException ? "Request timeout" : aE.Message;
                result = Result.ConnectionError;
            }
        }

        private static string MapUrl(string iUrl)
        {
            var aMap = Environment.GetEnvironmentVariable("UNITY_URL_MAP")?.Split('=', 2);
            return aMap?.Length == 2 && iUrl.StartsWith(aMap[0]) ? aMap[1] + iUrl.Substring(aMap[0].Length) : iUrl;
        }
    }

    // keeps what it receives in memory, read as text
    public class DownloadHandler
    {
        public string text { get; private set; }

        internal virtual Stream Open()
        {
            return new MemoryStream();
        }

        internal async Task Receive(HttpContent iContent, UnityWebRequest iRequest, CancellationToken iToken)
        {
            var aTotal = iContent.Headers.ContentLength ?? -1;
            long aReceived = 0;
            var aBuffer = new byte[81920];
            int aCount;

            await using var aSource = await iContent.ReadAsStreamAsync(iToken);
            await using (var aTarget = Open())
            {
                while ((aCount = await aSource.ReadAsync(aBuffer, iToken)) > 0)
                {
                    await aTarget.WriteAsync(aBuffer.AsMemory(0, aCount), iToken);
                    aReceived += aCount;
                    iRequest.downloadProgress = aTotal > 0 ? (float)aReceived / aTotal : 0f;
                }

                if (aTarget is MemoryStream aMemory)
                {
                    text = Encoding.UTF8.GetString(aMemory.ToArray());
                }
            }
        }
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string mPath;

        public DownloadHandlerFile(string iPath)
        {
            mPath = iPath;
        }

        internal override Stream Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(mPath));
            return File.Create(mPath);
        }
    }
}
