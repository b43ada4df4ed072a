// Stand-in save server for the library's Web storage, not a real game server: it keeps the body
// posted to a path and returns it on a GET of that path (404 until something was posted there).
// It listens on 127.0.0.1 only, on the port given as the first argument or in SAVE_SERVER_PORT.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading.Tasks;

public static class SaveServer
{
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        var saves = new ConcurrentDictionary<string, byte[]>();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Answer(context, saves);
            }
        });
        return listener;
    }

    static void Answer(HttpListenerContext context, ConcurrentDictionary<string, byte[]> saves)
    {
        string path = context.Request.Url.AbsolutePath;
        byte[] body;
        if (context.Request.HttpMethod == "POST")
        {
            var buffer = new MemoryStream();
            context.Request.InputStream.CopyTo(buffer);
            saves[path] = buffer.ToArray();
        }
        else if (saves.TryGetValue(path, out body))
        {
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
        else
        {
            context.Response.StatusCode = 404;
        }
        context.Response.Close();
    }

    public static void Main(string[] args)
    {
        string port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SAVE_SERVER_PORT");
        if (string.IsNullOrEmpty(port))
        {
            Console.Error.WriteLine("usage: SaveServer PORT (or set SAVE_SERVER_PORT)");
            Environment.Exit(2);
        }
        using (Start(int.Parse(port)))
        {
            Console.WriteLine("Save server on http://127.0.0.1:" + port + "/ ; Ctrl+C stops it.");
            Task.Delay(-1).Wait();
        }
    }
}
