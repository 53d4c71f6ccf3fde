// Stand-in for the Unity engine's UnityWebRequest: file:// is read from disk and http(s):// is
// fetched with HttpClient, off the main thread; the request completes on a later frame.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        internal AssetBundle bundle;

        public static AssetBundle GetContent(UnityWebRequest www)
        {
            // Gives null for a missing or foreign download handler, where Unity throws instead.
            if (!(www.downloadHandler is DownloadHandlerAssetBundle handler) || www.result != UnityWebRequest.Result.Success) return null;
            handler.bundle ??= AssetBundle.LoadFromMemory(handler.data);
            return handler.bundle;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override float progress => webRequest.downloadProgress;
    }

    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient s_client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource abort = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation operation;
        private volatile bool finished;

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public UnityWebRequest(string url) : this(url, "GET") { }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
            downloadHandler = new DownloadHandler();
        }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone => finished;
        /// <summary>
        /// Stays 0 until the request completes and then becomes 1, while Unity raises it as data
        /// arrives.
        /// </summary>
        public float downloadProgress { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            _ = FetchAsync();
            return operation;
        }

        private async Task FetchAsync()
        {
            try
            {
                if (timeout > 0) abort.CancelAfter(TimeSpan.FromSeconds(timeout));
                var uri = new Uri(url);
                byte[] bytes;
                if (uri.IsFile)
                {
                    bytes = await Task.Run(() => File.ReadAllBytes(uri.LocalPath), abort.Token).ConfigureAwait(false);
                }
                else
                {
                    // Always sends GET whatever method holds, unlike Unity, which sends the set
                    // method.
                    using var response = await s_client.GetAsync(uri, abort.Token).ConfigureAwait(false);
                    bytes = await response.Content.ReadAsByteArrayAsync(abort.Token).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        Finish(Result.ProtocolError, "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase, bytes);
                        return;
                    }
                }

                Finish(Result.Success, null, bytes);
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, abortedByCaller ? "Request aborted" : "Request timeout", null);
            }
            catch (Exception e) when (e is IOException || e is HttpRequestException || e is UnauthorizedAccessException || e is UriFormatException)
            {
                Finish(Result.ConnectionError, e is FileNotFoundException || e is DirectoryNotFoundException ? "Cannot read file: " + url : e.Message, null);
            }
        }

        private bool abortedByCaller;

        private void Finish(Result outcome, string message, byte[] bytes)
        {
            // The result is published on the main thread, as the engine does.
            Player.NextFrame(() =>
            {
                if (finished) return;
                downloadHandler.data = bytes;
                result = outcome;
                error = message;
                downloadProgress = 1f;
                finished = true;
                operation.Complete();
            });
        }

        public void Abort()
        {
            abortedByCaller = true;
            abort.Cancel();
        }

        public void Dispose() => abort.Dispose();
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAssetBundle() };
        /// <summary>
        /// The crc is ignored here, so no checksum failure is ever reported, whereas Unity fails a
        /// bundle whose CRC does not match.
        /// </summary>
        public static UnityWebRequest GetAssetBundle(string uri, uint crc) => GetAssetBundle(uri);
    }
}
