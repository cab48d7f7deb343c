// Stand-in for the Unity engine (UnityWebRequestModule: UnityEngine.Networking): plain; there is no network, so every request completes at once with a connection error.
namespace UnityEngine.Networking
{
    public partial class DownloadHandler
    {
    }

    public sealed partial class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture => null;
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public partial class UnityWebRequest : System.IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Every request fails at once with ConnectionError and nothing is fetched, where Unity
            // sends it over the network and completes it later.
            result = Result.ConnectionError;
            error = "Cannot connect to destination host (no network)";
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation { webRequest = this };
            operation.Complete();
            return operation;
        }

        public void Dispose()
        {
        }
    }

    public static partial class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture() };
    }
}
