// Stand-in for the launcher's CDN, which can't be had here: serves the files of one folder
// over HTTP on a loopback address. GET by path, 404 for a missing file, Content-Length set.
// Usage: dotnet run --project stubs/Cdn -- <folder> <base url, e.g. http://127.0.0.1:8080>
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Cdn
{
    public sealed class StubCdn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;

        public StubCdn(string root, string baseUrl)
        {
            _root = Path.GetFullPath(root);
            _listener.Prefixes.Add(baseUrl.TrimEnd('/') + "/");
            _listener.Start();
            _ = ServeAsync();
        }

        public static void Main(string[] args)
        {
            using var cdn = new StubCdn(args[0], args[1]);
            Console.WriteLine($"Serving {args[0]} at {args[1]}; Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                var response = context.Response;
                string path = Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] data = await File.ReadAllBytesAsync(path);
                    response.ContentLength64 = data.Length;
                    await response.OutputStream.WriteAsync(data);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
