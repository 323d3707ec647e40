/*
 * Checks that EventStream.Track sends one event as an HTTP POST through the process-wide default
 * web proxy. The test points that proxy at a bare TCP listener on loopback, so the request arrives
 * in proxy form. It parses the request line and headers by hand, replies as a successful upload,
 * and then checks the shape of the JSON batch. The original proxy is restored in finally because
 * other tests share it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BsgoAgent;
using Xunit;

namespace Tests
{
    public class EventStreamTests
    {
        [Fact]
        public async Task TrackPostsTheEventAsJsonToAnEventStreamHost()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            try
            {
                new EventStream().Track(new Dictionary<string, object> { { "event", "test" }, { "files", 2 } });

                // WaitAsync makes the test fail after 30 seconds, rather than hang, if nothing
                // connects.
                using (var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30)))
                {
                    var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    // A proxied request names the absolute URL. The pattern accepts any of the
                    // hosts numbered 01 to 08.
                    Assert.Matches(@"^POST http://eventstream-829-weblog-0[1-8]\.telemetry\.example/json\.php HTTP/1\.1$", reader.ReadLine());
                    int length = 0;
                    // Headers end at the first empty line. The text after the 15 characters of
                    // "Content-Length:" keeps its leading space, which int.Parse accepts.
                    for (string line = reader.ReadLine(); line != ""; line = reader.ReadLine())
                    {
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15));
                    }
                    var body = new char[length];
                    // The body is ASCII, so its character count equals the byte count given in
                    // Content-Length.
                    reader.ReadBlock(body, 0, length);
                    // The reply body {"success":true} is exactly 16 bytes, which matches its
                    // Content-Length.
                    client.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 16\r\nConnection: close\r\n\r\n{\"success\":true}"));

                    var batch = JsonDocument.Parse(new string(body)).RootElement;
                    Assert.Equal(JsonValueKind.Object, batch.GetProperty("context").ValueKind);
                    Assert.Equal(JsonValueKind.Number, batch.GetProperty("time").ValueKind);
                    var e = Assert.Single(batch.GetProperty("events").EnumerateArray());
                    Assert.Equal("test", e.GetProperty("event").GetString());
                    Assert.Equal(2, e.GetProperty("files").GetInt32());
                    Assert.Equal(JsonValueKind.Number, e.GetProperty("time").ValueKind);
                    Assert.Equal("bsgo.patcher", e.GetProperty("generator").GetString());
                }
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                listener.Stop();
            }
        }
    }
}
