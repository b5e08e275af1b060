/*
 * Runs the server side of the shared calendar. Start loads events from a TSV file plus the date of
 * the last weekly digest, and must run before Tick does anything. Tick is polled to pump the
 * Discord queue. About every 30 seconds it also drops expired events, rebroadcasts when settings
 * change and may post the digest. OnAdd and OnRemove handle client RPCs: they identify the sender
 * through Who, check the request, change the static event list, then Save, Broadcast and reply.
 * Package serializes the settings and events that Broadcast and OnRequest send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TorraRel
{
    // The server keeps the calendar file and sends it to every client.
    // Holiday occurrences are computed on demand, not stored.
    internal static class Server
    {
        /// <summary>
        /// OnAdd, OnRemove and a pruning Tick each follow a change here with Save then Broadcast,
        /// so the file and clients match.
        /// </summary>
        private static readonly List<CalEvent> s_events = new List<CalEvent>();
        /// <summary>
        /// Start raises this past the largest loaded id, e.g. loaded ids 3 and 7 give 8, so new ids
        /// never collide with stored ones.
        /// </summary>
        private static int s_nextId = 1;
        /// <summary>
        /// Time.time of each host's last accepted add, keyed by host id and used by the 30-second
        /// throttle.
        /// </summary>
        private static readonly Dictionary<string, float> s_lastAdd = new Dictionary<string, float>();
        private static readonly Discord s_discord = new Discord();
        /// <summary>
        /// Date key of the last digest, also stored in s_digestPath so a restart on the same day
        /// does not post it again.
        /// </summary>
        private static string s_lastDigest = "";
        private static string s_path;
        private static string s_digestPath;
        private static bool s_started;
        /// <summary>
        /// Time.time before which Tick skips its slower checks.
        /// </summary>
        private static float s_nextTick;
        /// <summary>
        /// Snapshot of ConfigKey; Tick rebroadcasts when the current key differs.
        /// </summary>
        private static string s_lastConfigKey = "";
        // Set while the calendar file exists but could not be read, so Save keeps it.
        private static bool s_unreadable;

        internal static void Start(string configDir)
        {
            s_path = Path.Combine(configDir, "draravo-calendar.tsv");
            s_digestPath = Path.Combine(configDir, "draravo-calendar-digest.txt");
            // Paths are refreshed on every call, but loading happens only once.
            if (s_started) return;
            s_started = true;
            s_events.Clear();
            try
            {
                if (File.Exists(s_path))
                {
                    List<string> warn = new List<string>();
                    // Set before parsing and cleared only after parsing succeeds, so a read or
                    // parse exception leaves it true and Save will not overwrite the file.
                    s_unreadable = true;
                    s_events.AddRange(Cal.FromTsv(File.ReadAllText(s_path, Encoding.UTF8), warn));
                    s_unreadable = false;
                    foreach (string m in warn) Plugin.Log.LogWarning("Calendar file: " + m);
                }
                if (File.Exists(s_digestPath)) s_lastDigest = File.ReadAllText(s_digestPath).Trim();
            }
            catch (Exception e)
            {
                // Startup continues after a failure, with whatever was loaded before the
                // exception.
                Plugin.Log.LogWarning("Calendar: could not read " + s_path + ": " + e.Message);
            }
            foreach (CalEvent e in s_events) s_nextId = Math.Max(s_nextId, e.Id + 1);
            // Stale events are dropped in memory only; the file is rewritten at the next Save.
            Prune();
            List<string> hw = new List<string>();
            // This call only collects warnings; the one in the log line passes null and just
            // counts holidays.
            Cal.ParseHolidays(Plugin.Holidays.Value, hw);
            foreach (string m in hw) Plugin.Log.LogWarning("Calendar holidays: " + m);
            Plugin.Log.LogInfo("Calendar (server): " + s_events.Count + " event(s) loaded, "
                + Cal.ParseHolidays(Plugin.Holidays.Value, null).Count + " holiday(s), season start '"
                + Plugin.SeasonStart.Value + "' x " + Plugin.SeasonLengthDays.Value + " days"
                + (string.IsNullOrEmpty(Plugin.WebhookUrl.Value) ? ", Discord off." : ", Discord on."));
            // Baseline for Tick, so the first check does not rebroadcast unchanged settings.
            s_lastConfigKey = ConfigKey();
        }

        internal static void Shutdown() { s_discord.Stop(); }

        internal static void Tick()
        {
            if (!s_started) return;
            s_discord.Pump();
            if (Time.time < s_nextTick) return;
            s_nextTick = Time.time + 30f;
            // Saved before broadcasting, and both happen only when Prune removed something.
            if (Prune()) { Save(); Broadcast(); }
            // Config changed -> clients with the same file must see it.
            string k = ConfigKey();
            if (k != s_lastConfigKey) { s_lastConfigKey = k; Broadcast(); }
            // Digest decides for itself whether it is time to post.
            Digest();
        }

        private static string ConfigKey()
        {
            // A change to any of these four settings changes the key and makes Tick resend the
            // package.
            return Plugin.Holidays.Value + "|" + Plugin.SeasonStart.Value + "|" + Plugin.SeasonLengthDays.Value
                + "|" + Plugin.FestivalDays.Value;
        }

        // Events stay in the list until they've been over for a while.
        private static bool Prune()
        {
            // Cutoff is now minus KeepDays, with negatives treated as 0; with KeepDays 2, an event
            // that ended three days ago is removed.
            long cut = DateTime.UtcNow.AddDays(-Math.Max(0, Plugin.KeepDays.Value)).Ticks;
            // Reports whether anything was removed, so callers save only then.
            return s_events.RemoveAll(e => e.End.Ticks < cut) > 0;
        }

        private static void Save()
        {
            if (s_unreadable) { Plugin.Log.LogWarning("Calendar: not saved, " + s_path + " could not be read at startup."); return; }
            try
            {
                // Writing to a temporary file first means a failed write leaves the existing
                // calendar file untouched.
                string tmp = s_path + ".tmp";
                File.WriteAllText(tmp, Cal.ToTsv(s_events), Encoding.UTF8);
                // File.Move throws when the target exists, so the old file is deleted first.
                if (File.Exists(s_path)) File.Delete(s_path);
                File.Move(tmp, s_path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Calendar: could not save " + s_path + ": " + e.Message);
            }
        }

        // Everything a client needs to draw the month, so all clients agree.
        internal static ZPackage Package()
        {
            ZPackage p = new ZPackage();
            // The write order is the wire format: a client must read the fields in exactly this
            // order, starting with the version.
            p.Write(Plugin.PacketVersion);
            p.Write(Plugin.Holidays.Value ?? "");
            DateTime day;
            // A season start that does not parse is sent as 0 ticks.
            p.Write(TryDay(Plugin.SeasonStart.Value, out day) ? day.Ticks : 0L);
            p.Write(Plugin.SeasonLengthDays.Value);
            p.Write(Plugin.FestivalDays.Value);
            p.Write(Plugin.MaxPerPlayer.Value);
            // The count comes before the records so the reader knows how many to read.
            p.Write(s_events.Count);
            foreach (CalEvent e in s_events)
            {
                p.Write(e.Id);
                p.Write(e.StartUtc);
                p.Write(e.Minutes);
                p.Write((int)e.Kind);
                p.Write(e.Title);
                p.Write(e.Place);
                p.Write(e.By);
                p.Write(e.ByHost);
            }
            return p;
        }

        /// <summary>
        /// Accepts only yyyy-MM-dd after trimming and reads it as UTC midnight; null is treated as
        /// empty and fails.
        /// </summary>
        internal static bool TryDay(string s, out DateTime utc)
        {
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);
        }

        private static void Broadcast()
        {
            // Does nothing when there is no routed RPC instance, e.g. before networking is up.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Plugin.RpcList, Package());
        }

        internal static void OnRequest(long sender)
        {
            // Unlike Broadcast, this replies only to the requesting peer.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, Plugin.RpcList, Package());
        }

        // The sender's name and host id.
        private static bool Who(long sender, out string name, out string host, out bool admin)
        {
            name = host = "";
            admin = false;
            ZNet net = ZNet.instance;
            if (net == null) return false;
            if (sender == ZNet.GetUID())
            {
                name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Host";
                host = "local";
                admin = true;
                return true;
            }
            ZNetPeer p = net.GetPeer(sender);
            if (p == null) return false;
            name = p.m_playerName ?? "";
            // An exception from GetHostName leaves the host empty, which makes Who return false.
            try { host = p.m_socket != null ? (p.m_socket.GetHostName() ?? "") : ""; }
            catch { host = ""; }
            admin = IsAdmin(host);
            return host.Length > 0;
        }

        /// <summary>
        /// Reads ZNet's private admin list by reflection and checks it through ZNet.ListContainsId,
        /// falling back to the list's own Contains(string). A missing member, a null list or any
        /// exception gives false.
        /// </summary>
        internal static bool IsAdmin(string host)
        {
            ZNet net = ZNet.instance;
            if (net == null || string.IsNullOrEmpty(host)) return false;
            try
            {
                FieldInfo f = AccessTools.Field(typeof(ZNet), "m_adminList");
                object list = f != null ? f.GetValue(net) : null;
                if (list == null) return false;
                MethodInfo m = AccessTools.Method(typeof(ZNet), "ListContainsId");
                if (m != null) return (bool)m.Invoke(net, new object[] { list, host });
                MethodInfo c = list.GetType().GetMethod("Contains", new Type[] { typeof(string) });
                return c != null && (bool)c.Invoke(list, new object[] { host });
            }
            catch { return false; }
        }

        private static void Tell(long target, string text)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "ShowMessage", (int)MessageHud.MessageType.Center,
                (text ?? "").Replace('$', ' '));
        }

        /// <summary>
        /// Reads and checks an add request, then stores the event, saves, broadcasts, replies to
        /// the sender and may post to Discord.
        /// </summary>
        internal static void OnAdd(long sender, ZPackage pkg)
        {
            string who, host;
            bool admin;
            if (!Who(sender, out who, out host, out admin)) return;
            long start;
            int minutes, kind;
            string title, place;
            try
            {
                // Every field is read before the version is checked, so a short or differently
                // shaped packet throws and gets the version message, while version 0 is dropped
                // silently.
                byte v = pkg.ReadByte();
                start = pkg.ReadLong();
                minutes = pkg.ReadInt();
                kind = pkg.ReadInt();
                title = pkg.ReadString();
                place = pkg.ReadString();
                if (v == 0) return;
            }
            catch { Tell(sender, "Calendar: your game has a different TorraRel version."); return; }
            title = Cal.Clean(title, 60);
            place = Cal.Clean(place, 40);
            DateTime now = DateTime.UtcNow;
            if (title.Length < 3) { Tell(sender, "Calendar: give the event a name (3 letters or more)."); return; }
            // The start must lie between one hour ago and MaxDaysAhead days ahead; MaxDaysAhead is
            // raised to at least 1, so a setting of 0 still allows a day.
            if (start < now.AddHours(-1).Ticks || start > now.AddDays(Math.Max(1, Plugin.MaxDaysAhead.Value)).Ticks)
            {
                Tell(sender, "Calendar: pick a time between now and " + Plugin.MaxDaysAhead.Value + " days ahead.");
                return;
            }
            // The duration is capped at 1440 minutes, and negative values become 0.
            minutes = Mathf.Clamp(minutes, 0, 1440);
            // Only admins pick the kind, clamped to 0..2; every other sender gets Kind.Event.
            Kind k = admin ? (Kind)Mathf.Clamp(kind, 0, 2) : Kind.Event;
            // Throttle per host, 30 s (admins excepted), and an upcoming cap per host.
            if (!admin)
            {
                float last;
                if (s_lastAdd.TryGetValue(host, out last) && Time.time - last < 30f)
                {
                    Tell(sender, "Calendar: wait a moment before adding another event."); return;
                }
                // Counts only this host's events that have not ended yet. A negative MaxPerPlayer
                // is treated as 0, which blocks every add by a non-admin.
                int mine = s_events.FindAll(x => x.ByHost == host && x.End > now).Count;
                if (mine >= Math.Max(0, Plugin.MaxPerPlayer.Value))
                {
                    Tell(sender, "Calendar: you already have " + mine + " upcoming events (the limit is "
                        + Plugin.MaxPerPlayer.Value + "). Remove one first."); return;
                }
            }
            // Also recorded for admins, although only non-admins are checked against it.
            s_lastAdd[host] = Time.time;
            // Ids come from the counter, so ids of removed events are not reused.
            CalEvent e = new CalEvent
            {
                Id = s_nextId++, StartUtc = start, Minutes = minutes, Kind = k,
                Title = title, Place = place, By = Cal.Clean(who, 40), ByHost = host,
            };
            s_events.Add(e);
            // Keeps the list ordered by start time after each add, which is the order the digest
            // lists them in.
            s_events.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));
            Save();
            Broadcast();
            Tell(sender, "Added to the calendar: " + title);
            Plugin.Log.LogInfo("Calendar: #" + e.Id + " '" + title + "' at " + e.Start.ToString("yyyy-MM-dd HH:mm")
                + " UTC by " + e.By + " (" + host + ")");
            // Post itself also returns early when no webhook is set.
            if (Plugin.PostNewEvents.Value)
                Post("📅 New on the calendar: **" + Md(title) + "**", When(e) + (place.Length > 0 ? "\n📍 " + Md(place) : "")
                    + "\nPosted by " + Md(e.By) + ".");
        }

        /// <summary>
        /// Removes an event by id when the sender posted it or is an admin.
        /// </summary>
        internal static void OnRemove(long sender, int id)
        {
            string who, host;
            bool admin;
            if (!Who(sender, out who, out host, out admin)) return;
            CalEvent e = s_events.Find(x => x.Id == id);
            if (e == null) { Tell(sender, "Calendar: no event #" + id + "."); return; }
            // Ownership is matched by host id, not by player name.
            if (!admin && e.ByHost != host)
            { Tell(sender, "Calendar: only the person who posted it (or an admin) can remove it."); return; }
            s_events.Remove(e);
            Save();
            Broadcast();
            Tell(sender, "Removed from the calendar: " + e.Title);
            Plugin.Log.LogInfo("Calendar: #" + id + " '" + e.Title + "' removed by " + who + " (" + host
                + (admin ? ", admin" : "") + ")");
        }

        // Discord timestamps adapt to every reader's clock; messages escape
        // markdown characters and defang @mentions in user text.
        private static string When(CalEvent e)
        {
            // Unix seconds for Discord timestamp tags: :F shows a full date and :R a relative
            // time.
            long s = (long)(e.Start - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // Duration text, e.g. 90 gives "1 h 30 min", 120 gives "2 h", 45 gives "45 min"; 0
            // adds nothing.
            return "🕒 <t:" + s + ":F> (<t:" + s + ":R>)" + (e.Minutes > 0
                ? ", " + (e.Minutes >= 60 ? (e.Minutes / 60) + " h" + (e.Minutes % 60 > 0 ? " " + (e.Minutes % 60) + " min" : "") : e.Minutes + " min")
                : "");
        }

        /// <summary>
        /// Escapes * and _, turns backticks into apostrophes, and puts a zero-width space after @
        /// so mentions do not resolve.
        /// </summary>
        private static string Md(string s) { return (s ?? "").Replace("*", "\\*").Replace("_", "\\_").Replace("`", "'").Replace("@", "@\u200B"); }

        private static void Post(string title, string body)
        {
            string url = Plugin.WebhookUrl.Value;
            if (string.IsNullOrEmpty(url)) return;
            // An empty allowed_mentions parse list tells Discord to ping no one, whatever the text
            // contains.
            string payload = "{\"allowed_mentions\":{\"parse\":[]},\"embeds\":[{\"title\":" + Json(title)
                + ",\"description\":" + Json(body) + ",\"color\":15105570}]}";
            // A false return from Enqueue is logged as a dropped post; the callback logs failures
            // that come back.
            if (!s_discord.Enqueue("POST", url, payload, delegate(bool ok, int status, string resp)
            {
                if (!ok) Plugin.Log.LogWarning("Calendar: Discord post failed (" + status + ").");
            }))
                Plugin.Log.LogWarning("Calendar: Discord queue full, post dropped.");
        }

        /// <summary>
        /// Builds a quoted JSON string: a"b becomes "a\"b", newlines become \n, and other control
        /// characters become spaces.
        /// </summary>
        private static string Json(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            string src = s ?? "";
            for (int i = 0; i < src.Length; i++)
            {
                char c = src[i];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c < ' ') sb.Append(' ');
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        // The weekly recap, once on the configured day from the configured hour (UTC).
        private static void Digest()
        {
            // The digest needs both a webhook and a configured day.
            if (string.IsNullOrEmpty(Plugin.WebhookUrl.Value) || string.IsNullOrEmpty(Plugin.DigestDay.Value)) return;
            DayOfWeek d;
            // The day name is parsed case-insensitively; an invalid value quietly skips the
            // digest.
            try { d = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), Plugin.DigestDay.Value.Trim(), true); }
            catch { return; }
            DateTime now = DateTime.UtcNow;
            // Posts only on that weekday, at or after the hour (clamped to 0..23).
            if (now.DayOfWeek != d || now.Hour < Mathf.Clamp(Plugin.DigestHourUtc.Value, 0, 23)) return;
            string key = now.ToString("yyyy-MM-dd");
            if (key == s_lastDigest) return;
            // The date key is recorded and written before posting, so a failed post is not retried
            // that day; if the file write fails, a restart may post again.
            s_lastDigest = key;
            try { File.WriteAllText(s_digestPath, key); } catch { }
            StringBuilder sb = new StringBuilder();
            DateTime horizon = now.AddDays(7);
            foreach (CalEvent e in s_events)
            {
                // Includes events already running, as long as they have not ended, plus those
                // starting within seven days.
                if (e.End <= now || e.Start >= horizon) continue;
                sb.Append("• **").Append(Md(e.Title)).Append("** ").Append(When(e))
                    .Append(e.Place.Length > 0 ? " · " + Md(e.Place) : "").Append('\n');
            }
            // Holidays starting within the coming week.
            foreach (Holiday h in Cal.ParseHolidays(Plugin.Holidays.Value, null))
            {
                // Next occurrence on or after today; holidays starting beyond the week are
                // skipped.
                DateTime occ = h.NextStart(now.Date);
                if (occ >= horizon) continue;
                sb.Append("• 🎉 ").Append(Md(h.Name)).Append(" from ").Append(occ.ToString("ddd MMM d", CultureInfo.InvariantCulture)).Append('\n');
            }
            DateTime day;
            if (TryDay(Plugin.SeasonStart.Value, out day))
            {
                int seasonNumber;
                DateTime seasonEnd = Cal.SeasonEnd(now, day, Plugin.SeasonLengthDays.Value, out seasonNumber);
                // The season end is shown when it is still ahead and within ten days (the week
                // plus three).
                if (seasonEnd > now && seasonEnd < horizon.AddDays(3))
                {
                    long ts = (long)(seasonEnd - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    sb.Append("• ⏳ The season ends <t:").Append(ts).Append(":R>");
                    if (Plugin.FestivalDays.Value > 0)
                        sb.Append(" — the festival runs its last ").Append(Plugin.FestivalDays.Value).Append(" days");
                    sb.Append('\n');
                }
            }
            // A message is posted even when the week is empty.
            if (sb.Length == 0) sb.Append("Nothing on the calendar yet. Press F9 in game to add an event.");
            Post("📅 The coming week in Draravo", sb.ToString());
            Plugin.Log.LogInfo("Calendar: weekly digest posted.");
        }
    }
}
