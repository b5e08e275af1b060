using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TorraRel
{
    // Every peer's copy of the server's calendar, for the console, the panel and the HUD line.
    internal static class Client
    {
        internal static bool HasList;
        internal static readonly List<CalEvent> Events = new List<CalEvent>();
        internal static List<Holiday> Holidays = new List<Holiday>();
        internal static long SeasonStartTicks;
        internal static int SeasonLength;
        internal static int FestivalDays;
        internal static int MaxPerPlayer;
        private static float s_nextAsk;

        // Reads the fields in the order Server.Package writes them.
        internal static void OnList(long sender, ZPackage pkg)
        {
            try
            {
                byte version = pkg.ReadByte();
                if (version != Plugin.PacketVersion) return;
                string holidays = pkg.ReadString();
                long seasonStart = pkg.ReadLong();
                int length = pkg.ReadInt();
                int festival = pkg.ReadInt();
                int max = pkg.ReadInt();
                int count = pkg.ReadInt();
                List<CalEvent> events = new List<CalEvent>();
                for (int i = 0; i < count; i++)
                {
                    events.Add(new CalEvent
                    {
                        Id = pkg.ReadInt(), StartUtc = pkg.ReadLong(), Minutes = pkg.ReadInt(), Kind = (Kind)pkg.ReadInt(),
                        Title = pkg.ReadString(), Place = pkg.ReadString(), By = pkg.ReadString(), ByHost = pkg.ReadString(),
                    });
                }
                Holidays = Cal.ParseHolidays(holidays, null);
                SeasonStartTicks = seasonStart;
                SeasonLength = length;
                FestivalDays = festival;
                MaxPerPlayer = max;
                Events.Clear();
                Events.AddRange(events);
                HasList = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Calendar: could not read the server's list: " + e.Message);
            }
        }

        internal static void Reset()
        {
            HasList = false;
            Events.Clear();
            Holidays = new List<Holiday>();
            SeasonStartTicks = 0;
            s_nextAsk = 0f;
        }

        // Without a list, asks the server for one every few seconds.
        internal static void Tick()
        {
            if (HasList || ZRoutedRpc.instance == null || Time.time < s_nextAsk) return;
            s_nextAsk = Time.time + 5f;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Plugin.RpcRequest);
        }

        // The season running now: its end, its number and whether the festival is on.
        internal static bool Season(DateTime now, out DateTime end, out int number, out bool festival)
        {
            end = DateTime.MinValue;
            number = 0;
            festival = false;
            if (SeasonStartTicks == 0 || SeasonLength < 1) return false;
            end = Cal.SeasonEnd(now, new DateTime(SeasonStartTicks, DateTimeKind.Utc), SeasonLength, out number);
            festival = number > 0 && FestivalDays > 0 && now >= end.AddDays(-FestivalDays);
            return number > 0;
        }

        internal static string Local(DateTime utc)
        {
            return utc.ToLocalTime().ToString("ddd yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        // The lines of `cal list` for the coming days.
        internal static List<string> Describe(int days)
        {
            List<string> lines = new List<string>();
            if (!HasList)
            {
                lines.Add("Calendar: no list from the server yet.");
                return lines;
            }
            DateTime now = DateTime.UtcNow, until = now.AddDays(days);
            lines.Add("Calendar, the next " + days + " days:");
            foreach (CalEvent e in Events)
            {
                if (e.End <= now || e.Start >= until) continue;
                lines.Add("#" + e.Id + " " + Local(e.Start) + " " + e.Title + (e.Kind != Kind.Event ? " [" + e.Kind + "]" : "")
                    + (e.Place.Length > 0 ? " @ " + e.Place : "") + " (by " + e.By + ")");
            }
            foreach (Holiday h in Holidays)
            {
                DateTime start = h.NextStart(now.Date);
                if (start < until)
                    lines.Add("Holiday: " + h.Name + " from " + start.ToString("ddd yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            DateTime end;
            int number;
            bool festival;
            if (Season(now, out end, out number, out festival) && end < until)
            {
                DateTime fest = end.AddDays(-FestivalDays);
                lines.Add("Season " + number + " ends " + Local(end)
                    + (FestivalDays > 0 ? (festival ? "; the festival is on" : "; the festival starts " + Local(fest)) : ""));
            }
            if (lines.Count == 1) lines.Add("Nothing on the calendar in the next " + days + " days.");
            return lines;
        }

        internal static void SendRemove(int id)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Plugin.RpcRemove, id);
        }

        // Sends the package Server.OnAdd reads; the server answers with a message of its own.
        internal static string SendAdd(DateTime localTime, int minutes, string title, string place)
        {
            if (ZRoutedRpc.instance == null) return "Calendar: not connected to a server.";
            ZPackage p = new ZPackage();
            p.Write(Plugin.PacketVersion);
            p.Write(localTime.ToUniversalTime().Ticks);
            p.Write(minutes);
            p.Write((int)Kind.Event);
            p.Write(title ?? "");
            p.Write(place ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Plugin.RpcAdd, p);
            return "Calendar: sent '" + Cal.Clean(title, 60) + "' on " + Local(localTime.ToUniversalTime()) + " to the server.";
        }
    }
}
