/*
 * Sends a problem report to a local HttpListener and checks what was posted, then points the same
 * command at a port where nothing listens and expects a failure line and a non-zero exit code.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace FileRenamer.Tests
{
    public class ReportTests
    {
        [Fact]
        public async Task ReportReachesServerAndFailsWhereNothingListens()
        {
            string dir = Run.TempDir();
            int port = FreePort();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                // The server takes exactly one request on a background task; GetContext blocks
                // until it arrives, so the test awaits it only after the run.
                var got = Task.Run(() =>
                {
                    var c = server.GetContext();
                    string text = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    c.Response.Close();
                    return text;
                });
                // The body text and the mail address must both reach the posted text.
                var (code, log) = Run.Test(dir, $"report=http://127.0.0.1:{port}/report", "body=사진 이름이 안 바뀜", "mail=me@x.example");
                Assert.Contains("REPORT OK", log);
                Assert.Equal(0, code);
                string posted = await got;
                Assert.Contains("사진 이름이 안 바뀜", posted);
                Assert.Contains("me@x.example", posted);
                Assert.Contains(AppInfo.Name + " " + AppInfo.VersionText, posted);   // info
                Assert.Contains("시험: 실패 줄", posted);
            }
            // A fresh free port has no listener, so the report fails with a reason after the tab.
            var (code2, log2) = Run.Test(dir, $"report=http://127.0.0.1:{FreePort()}/report");
            Assert.Matches("REPORT FAIL\t.+", log2);
            Assert.NotEqual(0, code2);
        }

        static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused loopback port, and stopping at once
            // frees it for the listener.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
