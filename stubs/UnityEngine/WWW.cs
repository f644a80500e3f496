// Stand-in for Unity's WWW: fetches a url in the background through one shared HttpClient, which
// takes https_proxy from the environment and checks the server's certificate against the trusted ones
// (SSL_CERT_FILE names them).
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Wraps one background GET whose completion isDone reports.
    /// </summary>
    public class WWW : IDisposable
    {
        private static readonly HttpClient _client = new HttpClient();
        private readonly Task _fetch;
        private byte[] _bytes = null;
        private string _error = null;
        private AssetBundle _assetBundle = null;

        public WWW(string url)
        {
            _fetch = Fetch(url);
        }

        private async Task Fetch(string url)
        {
            try
            {
                using (HttpResponseMessage response = await _client.GetAsync(url))
                {
                    if (response.IsSuccessStatusCode)
                        _bytes = await response.Content.ReadAsByteArrayAsync();
                    else _error = string.Format("{0} {1}", (int)response.StatusCode, response.ReasonPhrase);
                }
            }
            catch (Exception e)
            {
                _error = e.Message;
            }
        }

        public bool isDone
        {
            get { return _fetch.IsCompleted; }
        }

        public string error
        {
            get { return _error; }
        }

        public byte[] bytes
        {
            get { return _bytes; }
        }

        public string text
        {
            get { return Encoding.UTF8.GetString(_bytes); }
        }

        public AssetBundle assetBundle
        {
            get
            {
                if (null == _assetBundle)
                    _assetBundle = new AssetBundle(_bytes);
                return _assetBundle;
            }
        }

        /// <summary>
        /// Does nothing here; Unity's Dispose aborts an unfinished request and frees its data.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
