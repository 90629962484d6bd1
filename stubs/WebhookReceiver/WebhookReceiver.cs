/*
 * Stand-in for a Discord webhook, which cannot be reached here. It listens on loopback, records the
 * body of every POST, prints it and answers 204 No Content as a webhook does. Run it with a port:
 * `mono WebhookReceiver.exe 8765`, then set the webhook to http://127.0.0.1:8765/api/webhooks/1/x.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

public sealed class WebhookReceiver : IDisposable {
    readonly HttpListener listener = new HttpListener();
    public readonly List<string> Posts = new List<string>();
    public WebhookReceiver(int port) {
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }
    void Serve() {
        while (listener.IsListening) {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            if (context.Request.HttpMethod == "POST") { lock (Posts) Posts.Add(body); Console.WriteLine(body); }
            context.Response.StatusCode = 204;
            context.Response.Close();
        }
    }
    public void Dispose() { listener.Close(); }
    static void Main(string[] args) {
        using (new WebhookReceiver(int.Parse(args[0]))) { Console.WriteLine("Listening on 127.0.0.1:" + args[0]); Thread.Sleep(Timeout.Infinite); }
    }
}
