using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AgentNotifications.Properties;
using Xunit;

namespace AgentNotifications.Tests
{
    /// <summary>
    /// A server on http://localhost:&lt;free port&gt;/ that answers each request through the handler
    /// and keeps every request's path and Authorization header.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly ConcurrentQueue<(string Path, string Auth)> Requests = new ConcurrentQueue<(string, string)>();
        public Uri Url { get; } = new Uri($"http://localhost:{FreePort()}/");

        public TestServer(Action<HttpListenerContext> handler)
        {
            listener.Prefixes.Add(Url.AbsoluteUri);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); } catch { return; }
                    Requests.Enqueue((ctx.Request.RawUrl, ctx.Request.Headers["Authorization"]));
                    handler(ctx);
                    ctx.Response.Close();
                }
            });
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static void Reply(HttpListenerContext ctx, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// One WPF Application whose Dispatcher runs on an STA thread, as ClientConnection expects; the
    /// logins set as App.Init sets them; English texts.
    /// </summary>
    public class AppFixture
    {
        public AppFixture()
        {
            Settings.Default.Logins ??= new StringCollection();
            LocRm.Init("en");
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                _ = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }
    }

    /// <summary>
    /// All tests share the Application and LocRm's static language, so they run one at a time.
    /// </summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture> { }
}
