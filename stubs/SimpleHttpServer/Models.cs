// Replacement for SimpleHttpServer (not served): the route and message types Scanner/HTTP.cs uses.
using System;
using System.Collections.Generic;
using System.Text;

namespace SimpleHttpServer.Models
{
    public class Route
    {
        public string Name { get; set; }
        public string UrlRegex { get; set; }
        public string Method { get; set; }
        public Func<HttpRequest, HttpResponse> Callable { get; set; }
    }

    public class HttpRequest
    {
        public string Method { get; set; }
        /// <summary>Path and query as sent in the request line.</summary>
        public string Url { get; set; }
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Content { get; set; }
    }

    public class HttpResponse
    {
        public string StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public byte[] Content { get; set; }
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        public string ContentAsUTF8 { set { Content = Encoding.UTF8.GetBytes(value); } }
    }
}
