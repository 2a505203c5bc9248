/*
 * Extends WebClient so that every HTTP request it builds gets a 30-second timeout, plus
 * gzip/deflate decompression and default credentials when those flags are set, by adjusting the
 * request in GetWebRequest before WebClient sends it.
 */
namespace Updater.HTTP
{
    using System;
    using System.Net;

    internal class WebClientWithTimeout : WebClient
    {
        private const int TimeoutMilliseconds = 30000;

        public bool IsAutomaticDecompression { get; set; }

        public bool IsDefaultCredentials { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            // Requests that are not HttpWebRequest, such as file URIs, are returned without
            // changes.
            if (request is HttpWebRequest httpRequest)
            {
                httpRequest.Timeout = TimeoutMilliseconds;
                if (IsAutomaticDecompression)
                {
                    httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }

                httpRequest.UseDefaultCredentials = IsDefaultCredentials;
            }

            return request;
        }
    }
}
