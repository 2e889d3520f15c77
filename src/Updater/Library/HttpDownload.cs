/*
 * Streams one HTTP resource into a file in 8 KB chunks, raising ProgressChanged every 100 reads
 * and once at the end of the stream. StartDownload creates the client that Dispose releases, and
 * it logs and swallows every failure, so callers learn nothing from it directly.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Updater.Library
{
    public class HttpDownload : IDisposable
    {
        private readonly string _downloadUrl;
        private readonly string _destinationFilePath;
        private HttpClient _httpClient;

        public delegate void ProgressChangedHandler(long? totalFileSize, long totalBytesDownloaded,
            double progressPercentage);

        public event ProgressChangedHandler ProgressChanged;

        public HttpDownload(string downloadUrl, string destinationFilePath)
        {
            _downloadUrl = downloadUrl;
            _destinationFilePath = destinationFilePath;
        }

        public async Task StartDownload()
        {
            // A one-day timeout leaves room for large files; no-cache and no-store ask
            // intermediaries not to serve or keep a copy.
            _httpClient = new HttpClient {Timeout = TimeSpan.FromDays(1)};
            _httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is streamed instead
                // of buffered in memory.
                using (var response = await _httpClient.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    var totalBytes = response.Content.Headers.ContentLength;
                    // Without a positive Content-Length the percentage cannot be computed, so
                    // nothing is written and the destination file is left untouched.
                    if (totalBytes == null || totalBytes <= 0)
                    {
                        return;
                    }
                    
                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    {
                        await ProcessContentStream(totalBytes.Value, contentStream);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log($"StartDownload exception: {e.Message}");
                return;
            }               
            
        }

        private async Task ProcessContentStream(long totalDownloadSize, Stream contentStream)
        {
            var totalBytesRead = 0L;
            var readCount = 0L;
            var buffer = new byte[8192];
            var moreToRead = true;

            // FileMode.Create truncates the existing temporary file; the last argument enables
            // asynchronous I/O.
            using (var fileStream = new FileStream(_destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
            {            
                do
                {
                    var bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                    // End of stream: report the final total once, then leave the loop.
                    if (bytesRead == 0)
                    {
                        moreToRead = false;
                        TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                        continue;
                    }

                    await fileStream.WriteAsync(buffer, 0, bytesRead);

                    totalBytesRead += bytesRead;
                    readCount += 1;

                    // E.g. with full 8192-byte reads, the hundredth read reports 819,200 bytes.
                    if (readCount % 100 == 0)
                        TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                }
                while (moreToRead);
            }
        }

        private void TriggerProgressChanged(long totalDownloadSize, long totalBytesRead)
        {
            // E.g. 409,600 of 819,200 bytes gives 50, rounded to two decimals.
            double progressPercentage = Math.Round((double)totalBytesRead / totalDownloadSize * 100, 2);
            ProgressChanged?.Invoke(totalDownloadSize, totalBytesRead, progressPercentage);
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
