using System;
using System.IO;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service.Communication
{
    /// <summary>
    /// Downloads the data behind a URL (e.g. a job's data link) into memory.
    /// </summary>
    public class DataDownloader
    {
        private readonly IShortLivedHttpClientFactory _httpClientFactory;

        public DataDownloader(IShortLivedHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }

        /// <summary>
        /// The whole body as a stream positioned at 0; an HTTP error status throws.
        /// </summary>
        public Stream DownloadData(string url)
        {
            Logger.Log("[DataDownloader.DownloadData] Downloading {0}", new Uri(url).GetLeftPart(UriPartial.Path));
            using (var client = _httpClientFactory.CreateHttpClient())
            using (var response = client.GetAsync(url).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                var data = new MemoryStream();
                response.Content.CopyToAsync(data).GetAwaiter().GetResult();
                data.Position = 0;
                return data;
            }
        }
    }
}
