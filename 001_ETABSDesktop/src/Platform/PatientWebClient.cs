/*
 * WebClient subclasses that put one configurable timeout on each request they create, plus a price
 * reply type.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ETABS.Desktop.Platform
{
    public class PatientWebClient : WebClient
    {
        // Default: 5 minutes.
        public int TimeoutMs = 300000;

        /// <summary>
        /// Applies TimeoutMs both to Timeout and, for HTTP requests, to ReadWriteTimeout. It is
        /// read per request, so changing it between calls takes effect.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request != null)
            {
                request.Timeout = TimeoutMs;
                var http = request as HttpWebRequest;
                if (http != null) http.ReadWriteTimeout = TimeoutMs;
            }
            return request;
        }
    }

    // Short timeout: 4 seconds.
    public class ImpatientWebClient : PatientWebClient
    {
        public ImpatientWebClient()
        {
            // Set in the constructor; a later assignment to TimeoutMs still overrides it.
            TimeoutMs = 4000;
        }
    }

    public class WalletPriceResponse
    {
        public bool Ok { get; set; }
        public string Id { get; set; }
        public bool Known { get; set; }
        public double Price { get; set; }
        public double List { get; set; }
    }
}
