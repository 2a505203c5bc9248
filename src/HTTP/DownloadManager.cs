/*
 * Wraps WebClientWithTimeout for two kinds of download. A blocking string fetch turns any error
 * into null. A file download runs in the background and reports percent progress and one success
 * flag through callbacks.
 */
namespace Updater.HTTP
{
    using System;

    internal class DownloadManager
    {
        /// <summary>
        /// Blocks until the text arrives; any failure, including a malformed URL, comes back as
        /// null.
        /// </summary>
        public static string DownloadString(string url)
        {
            try
            {
                using (var client = new WebClientWithTimeout())
                    return client.DownloadString(new Uri(url));
            }
            catch
            {
                return null;
            }
        }

        public static void DownloadFileAsync(string url, string zipPath, Action<int> progressCallback, Action<bool> finishedCallback)
        {
            // An empty URL fails at once through the callback, so the caller still hears back
            // without a download being started.
            if (string.IsNullOrEmpty(url))
            {
                finishedCallback(false);
                return;
            }

            WebClientWithTimeout client = null;
            try
            {
                client = new WebClientWithTimeout
                {
                    IsAutomaticDecompression = true,
                    IsDefaultCredentials = true
                };

                client.DownloadProgressChanged += (o, args) =>
                {
                    progressCallback?.Invoke(args.ProgressPercentage);
                };

                // This method returns before the download ends and keeps no reference to the
                // client, so the completion handler disposes it after reporting the outcome.
                client.DownloadFileCompleted += (o, args) =>
                {
                    var c = o as WebClientWithTimeout;
                    
                    if (args.Error != null)
                    {
                        finishedCallback(false);
                    }
                    else
                    {
                        finishedCallback(true);
                    }

                    c?.Dispose();
                };

                client.DownloadFileAsync(new Uri(url), zipPath);
            }
            catch
            {
                // If setup or the start call throws, the client is disposed here and failure is
                // reported instead.
                client?.Dispose();
                finishedCallback(false);
            }
        }
    }
}
