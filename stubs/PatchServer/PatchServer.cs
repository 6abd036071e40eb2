// Stand-in for the servers the launcher calls (the update server, the guard's git server and the connection-check
// host): serves one folder on 127.0.0.1. GET and HEAD answer with Content-Length and "Accept-Ranges: bytes";
// "Range: bytes=N-" answers 206 with the rest; a folder answers with its entries' names; a missing file 404.
// Usage: PatchServer.exe FOLDER PORT
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public sealed class PatchServer : IDisposable
{
    readonly string root;
    readonly TcpListener listener;
    readonly List<TcpClient> clients = new List<TcpClient>();

    // Each request as "METHOD PATH" with " bytes=N-" when it asked for a range.
    public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

    public PatchServer(string root, int port)
    {
        this.root = root;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        Task.Run(Accept);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    static void Main(string[] args)
    {
        var server = new PatchServer(args[0], int.Parse(args[1]));
        Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at http://127.0.0.1:{server.Port}/");
        Thread.Sleep(Timeout.Infinite);
    }

    async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }
            lock (clients)
                clients.Add(client);
            _ = Task.Run(() =>
            {
                try
                {
                    Serve(client.GetStream());
                }
                catch (Exception)
                {
                }
                lock (clients)
                    clients.Remove(client);
                client.Close();
            });
        }
    }

    void Serve(NetworkStream stream)
    {
        var reader = new StreamReader(stream, Encoding.ASCII);
        string[] request = reader.ReadLine().Split(' ');
        string range = null, line;
        while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            if (line.StartsWith("Range: bytes=", StringComparison.OrdinalIgnoreCase))
                range = line.Substring("Range: ".Length);
        string entry = request[0] + " " + request[1] + (range == null ? "" : " " + range);
        Requests.Enqueue(entry);
        Console.WriteLine(entry);

        string path = Path.Combine(root, Uri.UnescapeDataString(request[1].Split('?')[0]).TrimStart('/'));
        string status = "200 OK", headers = "";
        Stream content;
        if (Directory.Exists(path))
        {
            content = new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", Directory.GetFileSystemEntries(path).Select(Path.GetFileName))));
        }
        else if (File.Exists(path))
        {
            content = File.OpenRead(path);
            headers = "Accept-Ranges: bytes\r\n";
            if (range != null)
            {
                // Only the start of the range is read. A request for "bytes=1000-1999" still gets
                // everything from byte 1000 to the end, where HTTP range rules send bytes 1000 to
                // 1999 alone, and a start past the end gets no 416 answer.
                content.Position = long.Parse(range.Substring("bytes=".Length).Split('-')[0]);
                status = "206 Partial Content";
                headers += $"Content-Range: bytes {content.Position}-{content.Length - 1}/{content.Length}\r\n";
            }
        }
        else
        {
            content = new MemoryStream(Encoding.ASCII.GetBytes("Not found"));
            status = "404 Not Found";
        }
        using (content)
        {
            byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {content.Length - content.Position}\r\n{headers}Connection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            if (request[0] != "HEAD")
                content.CopyTo(stream);
        }
    }

    // Stops listening and ends the answers under way.
    public void Dispose()
    {
        listener.Stop();
        lock (clients)
            clients.ForEach(client => client.Close());
    }
}
