/*
 * Tests the tray program's language lookup, its per-server client connection, device listing and
 * switching, the MJPEG reader and the reading of remote servers from the settings, mostly against
 * a TestServer on a free localhost port. The connection updates its properties in the background,
 * so tests poll with Until instead of reading them at once. All tests share the "App" collection's
 * Application and static state, and the login test clears the logins it adds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AgentNotifications.Properties;
using Xunit;

namespace AgentNotifications.Tests
{
    /// <summary>
    /// Joining "App" gives these tests the shared AppFixture and keeps them from running in
    /// parallel with each other.
    /// </summary>
    [Collection("App")]
    public class JobTests
    {
        /// <summary>
        /// The status test expects this to read as "Armed • 5 devices, 3 active, 1 Recording".
        /// </summary>
        const string Status = "{\"name\":\"Office\",\"armed\":true,\"devices\":5,\"active\":3,\"recording\":1}";

        /// <summary>
        /// Every path but getStatus gets an empty JSON object, so the client's other calls find no
        /// data.
        /// </summary>
        static void StatusServer(System.Net.HttpListenerContext ctx) =>
            TestServer.Reply(ctx, ctx.Request.RawUrl == "/command/getStatus" ? Status : "{}");

        static async Task Until(Func<bool> condition)
        {
            // Up to 100 polls 100 ms apart, about ten seconds; the final assert makes a condition
            // that never holds fail the test instead of passing silently.
            for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
            Assert.True(condition());
        }

        [Fact]
        public void LanguageFollowsTheCulture()
        {
            Assert.Equal(new[] { "de", "en" }, LocRm.Languages.OrderBy(l => l));
            LocRm.Init("de-DE");
            Assert.Equal("Scharf", LocRm.GetString("armed"));
            // "ar" is not one of the two languages, yet right-to-left flow and the "ar/" web
            // folder are still expected.
            LocRm.Init("ar");
            Assert.Equal(FlowDirection.RightToLeft, LocRm.FlowDirection);
            Assert.Equal("ar/", LocRm.WebFolder);
            // An unknown culture falls back to English texts.
            LocRm.Init("xx-YY");
            Assert.Equal("en", LocRm.Language);
            Assert.Equal("Armed", LocRm.GetString("armed"));
        }

        [Fact]
        public async Task StatusShowsNameAndSummary()
        {
            using var server = new TestServer(StatusServer);
            var client = new ClientConnection(server.Url);
            await Until(() => client.Summary != null);
            Assert.Equal("Office", client.DeviceName);
            Assert.Equal("Armed • 5 devices, 3 active, 1 Recording", client.Summary);
            client.Close();
        }

        [Fact]
        public async Task UnreachableOrFailingServerAsksToCheckTheFirewall()
        {
            // An error status other than 401 is a failure too, not an empty status.
            using var server = new TestServer(ctx => ctx.Response.StatusCode = 500);
            // First a port nothing listens on, then a server answering 500; both must give the
            // firewall message and hide the connected parts.
            foreach (var url in new[] { new Uri($"http://localhost:{TestServer.FreePort()}/"), server.Url })
            {
                var client = new ClientConnection(url);
                await Until(() => client.Summary != null);
                Assert.Equal(LocRm.GetString("checkfirewall"), client.Summary);
                Assert.Equal(Visibility.Collapsed, client.ConnectedVisibility);
                client.Close();
            }
        }

        [Fact]
        public async Task LoginIsAskedForThenSentAsBasicAuth()
        {
            using var server = new TestServer(ctx => ctx.Response.StatusCode = 401);
            var client = new ClientConnection(server.Url);
            await Until(() => client.Summary != null);
            Assert.Equal(LocRm.GetString("needslogin"), client.Summary);
            Assert.Equal(Visibility.Visible, client.NeedsAuthVisibility);

            client.SetAuth("YTpi");
            // Pinging inside the condition keeps requests going until one carries the new header.
            await Until(() => { client.Ping(); return server.Requests.Any(r => r.Auth == "Basic YTpi"); });
            client.Close();

            // A login saved in the settings is sent from the first request on.
            Settings.Default.Logins.Add(server.Url.AbsoluteUri + "=Yzpk");
            var saved = new ClientConnection(server.Url);
            await Until(() => server.Requests.Any(r => r.Auth == "Basic Yzpk"));
            saved.Close();
            // Cleared so later tests on the shared settings start with no saved login.
            Settings.Default.Logins.Clear();
        }

        [Fact]
        public async Task ArmedServerIsDisarmed()
        {
            using var server = new TestServer(StatusServer);
            var client = new ClientConnection(server.Url);
            // Waiting for the armed status makes the toggle a disarm.
            await Until(() => client.IsArmed);
            Assert.True(await client.ToggleArmAsync());
            Assert.Contains(server.Requests, r => r.Path == "/command/disarm");
            client.Close();
        }

        [Fact]
        public async Task DevicesAreListedAndSwitched()
        {
            // Two views, one unnamed, and three objects; the expected names show the unnamed view
            // shown as "View 1" and neither the typeID 1 object nor the id 0 object listed.
            const string objects = "{\"views\":[{\"name\":\"Hall\"},{\"name\":\"\"}],\"objectList\":[" +
                "{\"id\":1,\"typeID\":2,\"name\":\"Door\"},{\"id\":2,\"typeID\":1,\"name\":\"Mic\"},{\"id\":0,\"typeID\":2,\"name\":\"None\"}]}";
            using var server = new TestServer(ctx => TestServer.Reply(ctx, ctx.Request.RawUrl == "/command/getObjects" ? objects : "{}"));
            var client = new ClientConnection(server.Url);
            await client.LoadDevicesAsync();
            Assert.Equal(new[] { "Hall", "View 1", "Door" }, client.Devices.Select(d => d.Name));

            // Door comes third, after the two views.
            var door = client.Devices[2];
            Assert.True(await client.ToggleDeviceAsync(door));
            // The switch request carries the device's id as oid and its typeID as ot.
            Assert.Contains(server.Requests, r => r.Path == "/command/switchOff?oid=1&ot=2");
            Assert.False(door.Enabled);
            client.Close();
        }

        [Fact]
        public async Task LivePictureHandsOnEachJpeg()
        {
            // A 16 by 16 grey JPEG built in memory, so the stream has real frames to decode.
            var encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(16, 16, 96, 96, PixelFormats.Gray8, null, new byte[256], 16)));
            var stream = new MemoryStream();
            encoder.Save(stream);
            var jpeg = stream.ToArray();
            using var server = new TestServer(ctx =>
            {
                ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=frame";
                // Two parts are written, then the handler returns and the server closes the
                // response, which ends the stream and lets StartAsync return.
                for (var i = 0; i < 2; i++)
                {
                    var head = Encoding.ASCII.GetBytes($"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");
                    ctx.Response.OutputStream.Write(head, 0, head.Length);
                    ctx.Response.OutputStream.Write(jpeg, 0, jpeg.Length);
                }
            });
            var camera = new DeviceModel { Id = 1 };
            var frames = new List<BitmapImage>();
            using var http = new HttpClient { BaseAddress = server.Url };
            await MjpegStream.StartAsync(http, camera.MjpegPath, frames.Add, CancellationToken.None);
            Assert.Equal(2, frames.Count);
            Assert.Equal(16, frames[1].PixelWidth);
        }

        [Fact]
        public void RemoteServersAreReadFromTheSettings()
        {
            var found = new List<(Uri, bool, bool)>();
            discovery.NewDeviceEventHandler record = (url, isRemote, isSecure) => found.Add((url, isRemote, isSecure));
            // The lines include a blank, a non-URL and a trailing space; the expected result keeps
            // only the two URLs, all marked remote, and only https marked secure.
            Settings.Default.Servers = "http://one.example:8090/\r\n\r\nnot a url\r\nhttps://two.example/ ";
            discovery.NewDevice += record;
            // The remote list is read first. The mDNS query after it fails, as the tests never
            // start mDNS (discovery.Init) and so stay off the network.
            Record.Exception(() => discovery.Requery(true));
            // Unsubscribing keeps the static event from calling into this test later.
            discovery.NewDevice -= record;
            Assert.Equal(new[] { (new Uri("http://one.example:8090/"), true, false), (new Uri("https://two.example/"), true, true) }, found);
        }
    }
}
