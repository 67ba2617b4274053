// Replacement for SimpleHttpServer (not served): the members Scanner/HTTP.cs calls. Listen() binds all interfaces on
// the port, reads the request line, headers and body of each connection on its own thread, and hands the request to
// the first route whose UrlRegex matches the URL (path and query) and whose Method matches; else 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SimpleHttpServer.Models;

namespace SimpleHttpServer
{
    public class HttpServer
    {
        private readonly int port;
        private readonly List<Route> routes;
        private TcpListener listener;

        public HttpServer(int port, List<Route> routes)
        {
            this.port = port;
            this.routes = routes;
        }

        /// <summary>Blocks, accepting connections.</summary>
        public void Listen()
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => HandleClient(client)) { IsBackground = true }.Start();
            }
        }

        private void HandleClient(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    HttpRequest request = ReadRequest(stream);
                    HttpResponse response = Route(request);
                    WriteResponse(stream, response);
                }
                catch (Exception) { }
            }
        }

        private HttpResponse Route(HttpRequest request)
        {
            if (request == null) return Status("400", "Bad Request");
            Route route = routes.FirstOrDefault(r => Regex.Match(request.Url, r.UrlRegex).Success
                && string.Equals(r.Method, request.Method, StringComparison.OrdinalIgnoreCase));
            if (route == null) return Status("404", "Not Found");
            try
            {
                return route.Callable(request);
            }
            catch (Exception e)
            {
                Console.WriteLine("HTTP " + request.Url + ": " + e.Message);
                return Status("500", "Internal Server Error");
            }
        }

        private static HttpResponse Status(string code, string reason)
        {
            return new HttpResponse { StatusCode = code, ReasonPhrase = reason, ContentAsUTF8 = code + " " + reason };
        }

        private static string ReadLine(Stream stream)
        {
            var sb = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) != -1 && c != '\n')
                if (c != '\r') sb.Append((char)c);
            return c == -1 && sb.Length == 0 ? null : sb.ToString();
        }

        private static HttpRequest ReadRequest(Stream stream)
        {
            string[] first = (ReadLine(stream) ?? "").Split(' ');
            if (first.Length < 3) return null;
            var request = new HttpRequest { Method = first[0], Url = first[1] };
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string length;
            if (request.Headers.TryGetValue("Content-Length", out length) && int.TryParse(length, out int n) && n > 0)
            {
                byte[] body = new byte[n];
                int got = 0, r;
                while (got < n && (r = stream.Read(body, got, n - got)) > 0) got += r;
                request.Content = Encoding.UTF8.GetString(body, 0, got);
            }
            return request;
        }

        private static void WriteResponse(Stream stream, HttpResponse response)
        {
            byte[] content = response.Content ?? new byte[0];
            var head = new StringBuilder();
            head.Append("HTTP/1.0 " + response.StatusCode + " " + response.ReasonPhrase + "\r\n");
            if (!response.Headers.ContainsKey("Content-Type")) response.Headers["Content-Type"] = "text/html; charset=utf-8";
            response.Headers["Content-Length"] = content.Length.ToString();
            response.Headers["Connection"] = "close";
            foreach (var h in response.Headers) head.Append(h.Key + ": " + h.Value + "\r\n");
            head.Append("\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(content, 0, content.Length);
            stream.Flush();
        }
    }
}
