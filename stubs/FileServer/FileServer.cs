// Stand-in for the download server file.majorsoft.example: an HTTP file server on 127.0.0.1.
// Usage: FileServer.exe <folder> <port> (port 0 takes a free one); it prints the port it listens on.
// The setup reaches it through http_proxy, so a request names either a path or a whole URL; the
// file is looked up by the URL's path under <folder>, and a missing one answers 404.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FileServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var root = Path.GetFullPath(args[0]);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, root)).Start();
            }
        }

        private static void Serve(TcpClient client, string root)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                var url = request.Length > 1 ? request[1] : "/";
                var path = Uri.UnescapeDataString(url.StartsWith("/") ? url.Split('?')[0] : new Uri(url).AbsolutePath);
                var file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
                var found = request[0] == "GET" && file.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(file);
                var body = found ? File.ReadAllBytes(file) : new byte[0];
                var head = Encoding.ASCII.GetBytes((found ? "HTTP/1.0 200 OK" : "HTTP/1.0 404 Not Found") +
                    "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
                Console.WriteLine(request[0] + " " + url + " " + (found ? 200 : 404));
            }
        }
    }
}
