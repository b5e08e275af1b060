using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TorraRel
{
    // The month panel and the HUD line under the minimap, drawn with IMGUI from Client's list.
    internal static class Ui
    {
        internal static bool Open;
        private static int s_monthOffset;
        private static string s_date = "";
        private static string s_time = "20:00";
        private static string s_title = "";
        private static string s_place = "";
        private static string s_status = "";

        // The minimap's bottom-right corner sits this far from the screen's top-right corner.
        private const float MinimapBottom = 210f, MinimapWidth = 200f, Margin = 10f;

        internal static void Toggle()
        {
            Open = !Open;
            if (Open)
            {
                s_monthOffset = 0;
                if (s_date.Length == 0) s_date = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }

        internal static void Tick()
        {
            if (Plugin.PanelKey.Value.IsDown()) Toggle();
        }

        internal static void Draw()
        {
            if (Plugin.ShowHudLine.Value)
            {
                string line = HudLine();
                if (line.Length > 0)
                    GUI.Label(new Rect(Screen.width - MinimapWidth - Margin, MinimapBottom + Plugin.HudOffsetY.Value, MinimapWidth, 24f), line);
            }
            if (Open) Panel();
        }

        // Season (day n of m, or the festival) and the next holiday or event, whichever is first.
        internal static string HudLine()
        {
            if (!Client.HasList) return "";
            DateTime now = DateTime.UtcNow;
            StringBuilder sb = new StringBuilder();
            DateTime end;
            int number;
            bool festival;
            if (Client.Season(now, out end, out number, out festival))
            {
                int day = (int)(now - end.AddDays(-Client.SeasonLength)).TotalDays + 1;
                sb.Append(festival ? "Festival, season " + number + " ends " + end.ToLocalTime().ToString("MMM d", CultureInfo.InvariantCulture)
                    : "Season " + number + ", day " + day + " of " + Client.SeasonLength);
            }
            string next = null;
            DateTime nextAt = DateTime.MaxValue;
            foreach (CalEvent e in Client.Events)
            {
                if (e.End > now && e.Start < nextAt)
                {
                    nextAt = e.Start;
                    next = e.Title + " " + Client.Local(e.Start);
                }
            }
            foreach (Holiday h in Client.Holidays)
            {
                DateTime start = h.NextStart(now.Date);
                if (start < nextAt && start.AddDays(1) > now)
                {
                    nextAt = start;
                    next = h.Name + " " + start.ToString("ddd MMM d", CultureInfo.InvariantCulture);
                }
            }
            if (next != null) sb.Append(sb.Length > 0 ? " | next: " : "Next: ").Append(next);
            return sb.ToString();
        }

        private static void Panel()
        {
            GUILayout.BeginArea(new Rect(Screen.width / 2f - 300f, 120f, 600f, 640f));
            DateTime today = DateTime.Now.Date;
            DateTime first = new DateTime(today.Year, today.Month, 1).AddMonths(s_monthOffset);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<")) s_monthOffset--;
            GUILayout.Label(first.ToString("MMMM yyyy", CultureInfo.InvariantCulture));
            if (GUILayout.Button(">")) s_monthOffset++;
            if (GUILayout.Button("Close")) Open = false;
            GUILayout.EndHorizontal();
            if (!Client.HasList) GUILayout.Label("Waiting for the server's calendar...");
            GUILayout.BeginHorizontal();
            foreach (string d in new[] { "Mo", "Tu", "We", "Th", "Fr", "Sa", "Su" }) GUILayout.Label(d, GUILayout.Width(70f));
            GUILayout.EndHorizontal();
            // Weeks start on Monday; a day with an event is marked *, a holiday +.
            DateTime cell = first.AddDays(-(((int)first.DayOfWeek + 6) % 7));
            while (cell < first.AddMonths(1))
            {
                GUILayout.BeginHorizontal();
                for (int i = 0; i < 7; i++, cell = cell.AddDays(1))
                {
                    string text = cell.Month == first.Month ? cell.Day.ToString("00") + (HasEvent(cell) ? "*" : " ") + (HolidayOn(cell) != null ? "+" : " ") : " .  ";
                    GUILayout.Label(text, GUILayout.Width(70f));
                }
                GUILayout.EndHorizontal();
            }
            foreach (CalEvent e in Client.Events)
            {
                DateTime local = e.Start.ToLocalTime();
                if (local.Year == first.Year && local.Month == first.Month)
                    GUILayout.Label("#" + e.Id + " " + Client.Local(e.Start) + " " + e.Title + (e.Place.Length > 0 ? " @ " + e.Place : "") + " (by " + e.By + ")");
            }
            for (DateTime d = first; d < first.AddMonths(1); d = d.AddDays(1))
            {
                Holiday h = HolidayOn(d);
                if (h != null && h.NextStart(d) == d) GUILayout.Label("+ " + h.Name + " from " + d.ToString("ddd MMM d", CultureInfo.InvariantCulture));
            }
            GUILayout.Label("Add an event (your local time):");
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("date");
            s_date = GUILayout.TextField(s_date, GUILayout.Width(110f));
            GUI.SetNextControlName("time");
            s_time = GUILayout.TextField(s_time, GUILayout.Width(60f));
            GUI.SetNextControlName("title");
            s_title = GUILayout.TextField(s_title, GUILayout.Width(220f));
            GUI.SetNextControlName("place");
            s_place = GUILayout.TextField(s_place, GUILayout.Width(140f));
            if (GUILayout.Button("Add"))
            {
                DateTime at;
                s_status = Cal.TryParseLocal(s_date, s_time, out at)
                    ? Client.SendAdd(at, 60, s_title, s_place)
                    : "Date as YYYY-MM-DD, time as HH:MM.";
            }
            GUILayout.EndHorizontal();
            if (s_status.Length > 0) GUILayout.Label(s_status);
            GUILayout.EndArea();
        }

        private static bool HasEvent(DateTime localDay)
        {
            foreach (CalEvent e in Client.Events) if (e.Start.ToLocalTime().Date == localDay) return true;
            return false;
        }

        private static Holiday HolidayOn(DateTime day)
        {
            foreach (Holiday h in Client.Holidays)
            {
                DateTime start = h.NextStart(day);
                if (start <= day) return h;
            }
            return null;
        }
    }
}
