/*
 * Runs an HttpListener on a loopback prefix with a background thread that takes requests one at a
 * time. For each request it queues the path and body, then answers with the fixed status and
 * closes the response. The queues are concurrent because the test thread polls them while the
 * listener thread fills them. FreeAddress gives the address to build the prefix from, and Dispose
 * closes the listener.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ScaleSerialService.Tests
{
    /// <summary>
    /// A loopback HTTP host for the tests: records the path and body of each request and answers
    /// with the given status.
    /// </summary>
    class Host : IDisposable
    {
        public readonly ConcurrentQueue<string> Paths = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Bodies = new ConcurrentQueue<string>();
        readonly HttpListener listener = new HttpListener();

        public Host(string address, int status)
        {
            // HttpListener needs prefixes to end in "/", which FreeAddress's address does.
            listener.Prefixes.Add("http://" + address);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    Paths.Enqueue(context.Request.Url.AbsolutePath);
                    Bodies.Enqueue(new StreamReader(context.Request.InputStream).ReadToEnd());
                    context.Response.StatusCode = status;
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public static string FreeAddress()
        {
            // Port 0 lets the OS pick a free port, which is read back and released so the Host can
            // bind it.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return "127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
