using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;
using Xunit;

namespace TorraRel.Tests
{
    public class DiscordTests
    {
        // A webhook on this machine that keeps each body and answers with the given status.
        private sealed class Hook : IDisposable
        {
            internal readonly List<string> Bodies = new List<string>();
            internal readonly string Url;
            private readonly HttpListener _listener = new HttpListener();

            internal Hook(int status)
            {
                Url = "http://127.0.0.1:" + FreePort() + "/hook/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext c = _listener.GetContext();
                            lock (Bodies) Bodies.Add(new StreamReader(c.Request.InputStream).ReadToEnd());
                            c.Response.StatusCode = status;
                            c.Response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            internal int Count { get { lock (Bodies) return Bodies.Count; } }

            public void Dispose() { _listener.Close(); }
        }

        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string Call(Discord d, string url)
        {
            string result = null;
            Assert.True(d.Enqueue("POST", url, "{\"content\":\"hi\"}", (ok, status, body) => result = ok + " " + status));
            DateTime stop = DateTime.UtcNow.AddSeconds(10);
            while (result == null && DateTime.UtcNow < stop) { Thread.Sleep(10); d.Pump(); }
            return result;
        }

        [Fact]
        public void PostsReportTheirStatusThroughPump()
        {
            Discord d = new Discord();
            try
            {
                using (Hook ok = new Hook(204))
                using (Hook bad = new Hook(500))
                {
                    Assert.Equal("True 204", Call(d, ok.Url));
                    Assert.Equal("{\"content\":\"hi\"}", Assert.Single(ok.Bodies));
                    Assert.Equal("False 500", Call(d, bad.Url));
                }
                Assert.Equal("False 0", Call(d, "http://127.0.0.1:" + FreePort() + "/"));
            }
            finally { d.Stop(); }
        }

        [Fact]
        public void NewEventIsPostedAndAFailedPostIsLogged()
        {
            using (Hook hook = new Hook(204))
            using (Game g = new Game())
            {
                g.Run("set Discord DigestDay");
                g.Run("set Discord WebhookUrl " + hook.Url);
                g.Run("cal add " + Game.Local(DateTime.Now.AddDays(2)) + " Raid @everyone");
                g.Until(() => hook.Count == 1);
                Assert.Contains("New on the calendar: **Raid @\u200Beveryone**", Regex.Unescape(hook.Bodies[0]));
                g.Run("set Discord WebhookUrl http://127.0.0.1:" + FreePort() + "/");
                g.Run("wait 31");
                g.Run("cal add " + Game.Local(DateTime.Now.AddDays(3)) + " Feast");
                g.Until(() => g.Output.Contains("Calendar: Discord post failed (0)."));
            }
        }

        [Fact]
        public void DigestIsPostedOncePerDayAcrossARestart()
        {
            using (Hook hook = new Hook(204))
            {
                string dir;
                using (Game g = new Game())
                {
                    dir = g.Dir;
                    g.Run("set Discord WebhookUrl " + hook.Url);
                    g.Run("set Discord DigestDay " + DateTime.UtcNow.DayOfWeek);
                    g.Run("set Discord DigestHourUtc 0");
                    g.Run("set Server Holidays");
                    g.Run("set Server SeasonStart");
                    g.Run("wait 31");
                    g.Until(() => hook.Count == 1);
                    Assert.Contains("Nothing on the calendar yet. Press F9 in game", hook.Bodies[0]);
                    g.Run("wait 31");
                }
                using (Game again = new Game(dir))
                {
                    again.Run("wait 31");
                    again.Run("wait 31");
                }
                Assert.Equal(1, hook.Count);
            }
        }
    }
}
