// Stand-in for the Unity engine: web requests. The work is handed to HttpClient for http URLs,
// and file URLs are read from disk, off the main thread; the AsyncOperation that
// SendWebRequest returns turns isDone when the request ends.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient s_client = new HttpClient();
        byte[] m_body;
        string m_contentType;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
            // Unlike Unity, whose two-argument constructor leaves downloadHandler null, this stub
            // creates a download handler.
            downloadHandler = new DownloadHandler();
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        // Null on success; set when the request fails or the server answers with an error status.
        public string error { get; private set; }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            UnityWebRequest request = new UnityWebRequest(uri, "POST");
            request.m_body = Encoding.UTF8.GetBytes(postData);
            request.m_contentType = contentType;
            return request;
        }

        public AsyncOperation SendWebRequest()
        {
            // Sending the same request twice starts a second fetch here, unlike Unity, which
            // throws on a second send.
            AsyncOperation operation = new AsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    downloadHandler.data = await Fetch();
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                operation.Complete();
            });
            return operation;
        }

        async Task<byte[]> Fetch()
        {
            Uri uri = new Uri(url);
            if (uri.IsFile)
            {
                return await File.ReadAllBytesAsync(uri.LocalPath);
            }
            using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), uri);
            if (m_body != null)
            {
                request.Content = new ByteArrayContent(m_body);
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(m_contentType);
            }
            using HttpResponseMessage response = await s_client.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
            }
            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which frees the request's native resources and
        /// handlers.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }

        public string text
        {
            get { return data == null ? null : Encoding.UTF8.GetString(data); }
        }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D m_texture;

        // Made from the downloaded bytes on first use.
        public Texture2D texture
        {
            get
            {
                if (m_texture == null && data != null)
                {
                    m_texture = new Texture2D(2, 2);
                    m_texture.LoadImage(data);
                }
                return m_texture;
            }
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            UnityWebRequest request = new UnityWebRequest(uri, "GET");
            request.downloadHandler = new DownloadHandlerTexture();
            return request;
        }
    }
}
