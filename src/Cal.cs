using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TorraRel
{
    // What an event is; only admins pick a kind other than Event.
    internal enum Kind
    {
        Event = 0,
        Tournament = 1,
        Notice = 2,
    }

    // One calendar entry; the start is kept as UTC ticks.
    internal sealed class CalEvent
    {
        internal int Id;
        internal long StartUtc;
        internal int Minutes;
        internal Kind Kind;
        internal string Title = "";
        internal string Place = "";
        internal string By = "";
        internal string ByHost = "";

        internal DateTime Start { get { return new DateTime(StartUtc, DateTimeKind.Utc); } }
        internal DateTime End { get { return Start.AddMinutes(Minutes); } }
    }

    // A yearly holiday from the Holidays setting; a range may run across the year's end.
    internal sealed class Holiday
    {
        internal string Name;
        internal int FromMonth, FromDay, ToMonth, ToDay;

        // The start of the occurrence that runs on day, or else of the next one.
        internal DateTime NextStart(DateTime day)
        {
            DateTime d = day.Date;
            for (int year = d.Year - 1; ; year++)
            {
                DateTime start = Date(year, FromMonth, FromDay, day.Kind);
                DateTime end = Date(year, ToMonth, ToDay, day.Kind);
                if (end < start) end = Date(year + 1, ToMonth, ToDay, day.Kind);
                if (end >= d) return start;
            }
        }

        // 02-29 falls on the 28th in other years.
        private static DateTime Date(int year, int month, int dayOfMonth, DateTimeKind kind)
        {
            return new DateTime(year, month, Math.Min(dayOfMonth, DateTime.DaysInMonth(year, month)), 0, 0, 0, kind);
        }
    }

    internal static class Cal
    {
        private static readonly Regex s_holiday = new Regex(@"^(\d\d)-(\d\d)(?:\s*\.\.\s*(\d\d)-(\d\d))?\s+(\S.*)$");

        // id, start UTC, minutes, kind, title, place, by, by-host; one event a line.
        internal static string ToTsv(List<CalEvent> events)
        {
            StringBuilder sb = new StringBuilder();
            foreach (CalEvent e in events)
            {
                sb.Append(e.Id).Append('\t')
                    .Append(e.Start.ToString("o", CultureInfo.InvariantCulture)).Append('\t')
                    .Append(e.Minutes).Append('\t')
                    .Append((int)e.Kind).Append('\t')
                    .Append(Escape(e.Title)).Append('\t')
                    .Append(Escape(e.Place)).Append('\t')
                    .Append(Escape(e.By)).Append('\t')
                    .Append(Escape(e.ByHost)).Append('\n');
            }
            return sb.ToString();
        }

        internal static List<CalEvent> FromTsv(string text, List<string> warnings)
        {
            List<CalEvent> events = new List<CalEvent>();
            string[] lines = (text ?? "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Trim().Length == 0) continue;
                string[] f = line.Split('\t');
                int id, minutes, kind;
                DateTime start;
                if (f.Length != 8 || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                    || !DateTime.TryParse(f[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out start)
                    || !int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes)
                    || !int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out kind)
                    || kind < 0 || kind > 2)
                {
                    if (warnings != null) warnings.Add("line " + (i + 1) + " skipped: " + Clean(line, 60));
                    continue;
                }
                events.Add(new CalEvent
                {
                    Id = id, StartUtc = start.Ticks, Minutes = minutes, Kind = (Kind)kind,
                    Title = Unescape(f[4]), Place = Unescape(f[5]), By = Unescape(f[6]), ByHost = Unescape(f[7]),
                });
            }
            return events;
        }

        private static string Escape(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // "MM-DD..MM-DD Name; MM-DD Name"; a bad part is warned about (when warnings is given) and
        // skipped.
        internal static List<Holiday> ParseHolidays(string text, List<string> warnings)
        {
            List<Holiday> list = new List<Holiday>();
            foreach (string raw in (text ?? "").Split(';'))
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                Match m = s_holiday.Match(part);
                Holiday h = null;
                if (m.Success)
                {
                    h = new Holiday
                    {
                        Name = m.Groups[5].Value.Trim(),
                        FromMonth = int.Parse(m.Groups[1].Value), FromDay = int.Parse(m.Groups[2].Value),
                    };
                    h.ToMonth = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : h.FromMonth;
                    h.ToDay = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : h.FromDay;
                    if (!Valid(h.FromMonth, h.FromDay) || !Valid(h.ToMonth, h.ToDay)) h = null;
                }
                if (h == null)
                {
                    if (warnings != null) warnings.Add("'" + part + "' is not MM-DD..MM-DD Name or MM-DD Name; skipped.");
                    continue;
                }
                list.Add(h);
            }
            return list;
        }

        private static bool Valid(int month, int day)
        {
            // 2000 is a leap year, so 02-29 is allowed.
            return month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(2000, month);
        }

        // Trimmed, control characters dropped, cut to max characters.
        internal static string Clean(string text, int max)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in text ?? "") if (!char.IsControl(c)) sb.Append(c);
            string s = sb.ToString().Trim();
            return s.Length > max ? s.Substring(0, max).TrimEnd() : s;
        }

        // The end of the season running at now; seasons of lengthDays follow each other from
        // seasonStart. season is its number, from 1; before the first season it is 0 and the
        // first season's start is returned.
        internal static DateTime SeasonEnd(DateTime now, DateTime seasonStart, int lengthDays, out int season)
        {
            season = 0;
            if (lengthDays < 1) return DateTime.MinValue;
            if (now < seasonStart) return seasonStart;
            TimeSpan length = TimeSpan.FromDays(lengthDays);
            season = (int)((now - seasonStart).Ticks / length.Ticks) + 1;
            return seasonStart + TimeSpan.FromTicks(length.Ticks * season);
        }

        // "YYYY-MM-DD" and "HH:MM" in the player's local time, given back as UTC.
        internal static bool TryParseLocal(string date, string time, out DateTime utc)
        {
            DateTime local;
            bool ok = DateTime.TryParseExact((date ?? "").Trim() + " " + (time ?? "").Trim(), new[] { "yyyy-MM-dd H:mm", "yyyy-MM-dd HH:mm" },
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out local);
            utc = ok ? local.ToUniversalTime() : DateTime.MinValue;
            return ok;
        }
    }
}
