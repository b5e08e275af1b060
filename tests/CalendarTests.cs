using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace TorraRel.Tests
{
    public class CalendarTests
    {
        private static string Line(int id, DateTime startUtc, string title, string host)
        {
            return id + "\t" + startUtc.ToString("o") + "\t60\t0\t" + title + "\t\tAnn\t" + host + "\n";
        }

        [Fact]
        public void ServerLoadsPrunesSavesAndContinuesIds()
        {
            DateTime now = DateTime.UtcNow;
            using (Game g = new Game(prepare: dir => File.WriteAllText(Path.Combine(dir, "draravo-calendar.tsv"),
                Line(4, now.AddDays(-30), "Old raid", "a") + "garbage line\n" + Line(9, now.AddDays(3), "Feast", "a"))))
            {
                Assert.Contains("Calendar file: line 2 skipped", g.Output);
                Assert.Equal(new[] { 9 }, Client.Events.Select(e => e.Id));
                g.Run("cal add " + Game.Local(DateTime.Now.AddDays(2)) + " Market day");
                string saved = File.ReadAllText(Path.Combine(g.Dir, "draravo-calendar.tsv"));
                Assert.DoesNotContain("Old raid", saved);
                Assert.Contains("10\t", saved);
                Assert.Equal(new[] { "Market day", "Feast" }, Client.Events.Select(e => e.Title));
                // A server config change reaches the clients on the next 30 s tick.
                g.Run("set Server SeasonLengthDays 28");
                Assert.Equal(21, Client.SeasonLength);
                g.Run("wait 31");
                Assert.Equal(28, Client.SeasonLength);
            }
            // A calendar file that is locked at startup is kept, not saved over.
            FileStream lockStream = null;
            using (Game g = new Game(prepare: dir =>
            {
                File.WriteAllText(Path.Combine(dir, "draravo-calendar.tsv"), Line(9, now.AddDays(3), "Feast", "a"));
                lockStream = new FileStream(Path.Combine(dir, "draravo-calendar.tsv"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }))
            {
                Assert.Contains("could not read", g.Output);
                g.Run("cal add " + Game.Local(DateTime.Now.AddDays(2)) + " Market day");
                lockStream.Dispose();
                Assert.Contains("Feast", File.ReadAllText(Path.Combine(g.Dir, "draravo-calendar.tsv")));
            }
        }

        [Fact]
        public void ConsoleAddListRemove()
        {
            using (Game g = new Game())
            {
                DateTime at = DateTime.Now.AddDays(2);
                Assert.Contains("(center) Added to the calendar: Raid night", g.Run("cal add " + Game.Local(at) + " Raid night"));
                DateTime from = DateTime.UtcNow.Date.AddDays(-2);
                g.Run("set Server Holidays " + from.ToString("MM-dd") + ".." + from.AddDays(4).ToString("MM-dd") + " Fair");
                g.Run("wait 31");
                string list = g.Run("cal list");
                Assert.Contains("#1 " + Client.Local(at.ToUniversalTime()) + " Raid night (by Host)", list);
                Assert.Contains("Holiday: Fair from " + from.ToString("ddd yyyy-MM-dd", CultureInfo.InvariantCulture), list);
                Assert.Contains("Removed from the calendar: Raid night", g.Run("cal del 1"));
                Assert.Contains("Nothing on the calendar", g.Run("set Server Holidays") + g.Run("set Server SeasonStart") + g.Run("wait 31") + g.Run("cal list"));
                Assert.Contains("no event #1", g.Run("cal del 1"));
                Assert.Contains("cal del <id>", g.Run("cal del x"));
                Assert.Contains("cal add 2026-12-20 20:00", g.Run("cal add 2027-02-30 20:00 Raid"));
                Assert.Contains("give the event a name", g.Run("cal add " + Game.Local(at) + " ab"));
                Assert.Contains("pick a time between now and 90 days", g.Run("cal add " + Game.Local(at.AddDays(-3)) + " Too late"));
            }
        }

        [Fact]
        public void NonAdminRulesForASecondPeer()
        {
            using (Game g = new Game())
            {
                string day = Game.Local(DateTime.Now.AddDays(2));
                g.Run("cal add " + day + " Host feast");
                g.Run("join Bob");
                g.Run("as Bob");
                g.Run("wait 6");
                Assert.Contains("[Bob] (center) Added", g.Run("cal add " + day + " Bob one"));
                Assert.Contains("wait a moment", g.Run("cal add " + day + " Bob two"));
                g.Run("wait 31");
                g.Run("cal add " + day + " Bob two");
                // A non-admin asking for another kind gets an Event.
                g.Run("wait 31");
                ZPackage p = new ZPackage();
                p.Write((byte)1); p.Write(DateTime.UtcNow.AddDays(3).Ticks); p.Write(60); p.Write(2); p.Write("Bob three"); p.Write("");
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Plugin.RpcAdd, p);
                Assert.Equal(Kind.Event, Client.Events.Single(e => e.Title == "Bob three").Kind);
                g.Run("wait 31");
                Assert.Contains("you already have 3 upcoming events", g.Run("cal add " + day + " Bob four"));
                Assert.Contains("only the person who posted it", g.Run("cal del 1"));
                Assert.Contains("Removed from the calendar: Bob one", g.Run("cal del 2"));
                g.Run("as Host");
                Assert.Contains("Removed from the calendar: Bob two", g.Run("cal del 3"));
            }
        }

        [Fact]
        public void OnListReadsWhatServerPackageWrote()
        {
            using (Game g = new Game())
            {
                g.Run("cal add " + Game.Local(DateTime.Now.AddDays(2)) + " Raid night");
                ZPackage pkg = new ZPackage(Server.Package().GetArray());
                Client.Reset();
                Client.OnList(0L, pkg);
                CalEvent e = Assert.Single(Client.Events);
                Assert.Equal(new object[] { 1, "Raid night", "Host", "local", 60 }, new object[] { e.Id, e.Title, e.By, e.ByHost, e.Minutes });
                Assert.Equal(new DateTime(2026, 11, 23).Ticks, Client.SeasonStartTicks);
                Assert.Equal(new object[] { 6, 21, 3, 3 }, new object[] { Client.Holidays.Count, Client.SeasonLength, Client.FestivalDays, Client.MaxPerPlayer });
            }
        }
    }
}
