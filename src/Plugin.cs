using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TorraRel
{
    [BepInPlugin(Guid, PluginName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [BepInDependency("fentetor.draravo.roundhouse", "0.5.21")]
    [BepInIncompatibility("fentetor.draravo.tourney")]
    [BepInIncompatibility("fentetor.draravo.festivalcapefit")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id, so UnpatchSelf removes only these patches.
        /// </summary>
        public const string Guid = "fentetor.draravo.festival";
        public const string PluginName = "TorraRel";
        public const string Version = "0.2.2";

        /// <summary>
        /// Both server and clients register these in Update, so each name must stay identical on
        /// both sides.
        /// </summary>
        internal const string RpcList = "VFest_CalList";
        internal const string RpcRequest = "VFest_CalReq";
        internal const string RpcAdd = "VFest_CalAdd";
        internal const string RpcRemove = "VFest_CalDel";

        internal const byte PacketVersion = 1;

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<string> Holidays;
        internal static ConfigEntry<string> SeasonStart;
        internal static ConfigEntry<string> WebhookUrl;
        internal static ConfigEntry<string> DigestDay;

        internal static ConfigEntry<int> SeasonLengthDays;
        internal static ConfigEntry<int> FestivalDays;
        internal static ConfigEntry<int> MaxPerPlayer;
        internal static ConfigEntry<int> MaxDaysAhead;
        internal static ConfigEntry<int> DigestHourUtc;
        internal static ConfigEntry<int> KeepDays;

        internal static ConfigEntry<bool> PostNewEvents;

        internal static ConfigEntry<KeyboardShortcut> PanelKey;
        internal static ConfigEntry<bool> ShowHudLine;
        internal static ConfigEntry<int> HudOffsetY;

        private Harmony _harmony;
        private static ZRoutedRpc s_registeredOn;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Values in the Server section take effect on the server; values in the Client section
            // are per player.
            Holidays = Config.Bind("Server", "Holidays",
                "12-21..12-28 Yule; 12-31..01-01 New Year; 01-23..01-25 Thorrablot; " +
                "03-20..03-22 Spring Games; 06-20..06-22 Midsummer; 10-14..10-16 Winter Nights",
                "Server: yearly holidays shown on everyone's calendar. MM-DD..MM-DD Name, separated by " +
                "';'. A single day may be written MM-DD Name.");
            SeasonStart = Config.Bind("Server", "SeasonStart", "2026-11-23",
                "Server: first day of the current server season, YYYY-MM-DD (UTC midnight). Empty = no " +
                "season shown. Default 2026-11-23 is Fentetor's test date (Nov 22); the real start is still " +
                "to be decided.");
            SeasonLengthDays = Config.Bind("Server", "SeasonLengthDays", 21,
                "Server: length of a server season in real days (Fentetor: about 3 weeks). Seasons follow " +
                "each other back to back.");
            FestivalDays = Config.Bind("Server", "FestivalDays", 3,
                "Server: the festival takes the last N days of every season (0 = none shown).");
            MaxPerPlayer = Config.Bind("Server", "MaxEventsPerPlayer", 3,
                "Server: upcoming events one player may have at once (admins unlimited).");
            MaxDaysAhead = Config.Bind("Server", "MaxDaysAhead", 90,
                "Server: how far ahead an event may be posted.");
            KeepDays = Config.Bind("Server", "KeepEndedDays", 7,
                "Server: ended events are removed after this many days.");

            WebhookUrl = Config.Bind("Discord", "WebhookUrl", "",
                "Server: Discord webhook for the calendar (Fentetor, Nov 22: the raven post channel). Empty " +
                "= no Discord posts. Keep this file private.");
            PostNewEvents = Config.Bind("Discord", "PostNewEvents", true,
                "Server: post each new event to the webhook.");
            DigestDay = Config.Bind("Discord", "DigestDay", "Sunday",
                "Server: day of the week for the 'coming week' post (UTC). Empty = no digest.");
            DigestHourUtc = Config.Bind("Discord", "DigestHourUtc", 23,
                "Server: hour (UTC) of the weekly post. 23 UTC = 6 PM Eastern in winter.");

            PanelKey = Config.Bind("Client", "PanelKey", new KeyboardShortcut(KeyCode.F9),
                "Opens and closes the calendar.");
            ShowHudLine = Config.Bind("Client", "ShowHudLine", true,
                "Show the one-line calendar under the minimap (season, next holiday or event).");
            HudOffsetY = Config.Bind("Client", "HudOffsetY", 30,
                "Pixels below the minimap for the calendar line (the zone meter sits just under the map).");

            // A gear failure only turns the gear off; the calendar and patches still load.
            try
            {
                Gear.Bind();
            }
            catch (Exception ex)
            {
                Logger.LogError("TorraRel: festival gear off: " + ex);
            }

            _harmony = new Harmony(Guid);
            // Returns the number of patches that could not be applied; each one is warned about
            // separately.
            int off = SafePatch.Apply(_harmony, typeof(Patches), delegate(string s) { Logger.LogWarning(s); }, "Festival");
            if (off > 0)
            {
                Logger.LogWarning("TorraRel: " + off + " patch(es) off - the calendar may not "
                    + "block game input while open.");
            }
            Logger.LogInfo(PluginName + " " + Version + " loaded (calendar, festival gear).");
        }

        private void OnDestroy()
        {
            // The server shuts down before the patches are removed.
            Server.Shutdown();
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }

        private void Update()
        {
            ZNet net = ZNet.instance;
            // OnNewConnection re-runs with a fresh routed-rpc instance on dedicated servers, so
            // register on identity rather than on a one-shot flag.
            if (ZRoutedRpc.instance != null && !ReferenceEquals(s_registeredOn, ZRoutedRpc.instance) && net != null)
            {
                s_registeredOn = ZRoutedRpc.instance;
                // The request, add and remove handlers exist only on the server. Every peer, the
                // server included, gets the list handler below.
                if (net.IsServer())
                {
                    Server.Start(BepInEx.Paths.ConfigPath);
                    ZRoutedRpc.instance.Register(RpcRequest, new Action<long>(Server.OnRequest));
                    ZRoutedRpc.instance.Register<ZPackage>(RpcAdd,
                        (long sender, ZPackage pkg) => Server.OnAdd(sender, pkg));
                    ZRoutedRpc.instance.Register<int>(RpcRemove,
                        (long sender, int id) => Server.OnRemove(sender, id));
                }
                ZRoutedRpc.instance.Register<ZPackage>(RpcList,
                    (long sender, ZPackage pkg) => Client.OnList(sender, pkg));
                // Client state is reset for each new routed-rpc instance, so data from an earlier
                // session is dropped.
                Client.Reset();
            }
            if (net != null && net.IsServer())
            {
                // Server work runs only on the server peer. Client and UI tick on every peer,
                // every frame.
                Server.Tick();
            }
            Client.Tick();
            Ui.Tick();
        }

        private void OnGUI()
        {
            // Unity may call OnGUI several times per frame, so Draw runs once per GUI event.
            Ui.Draw();
        }

        internal static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("cal",
                "[add YYYY-MM-DD HH:MM title | del id | list] - the server calendar (no argument opens it)",
                Command);
            // Both names share the same handler.
            new Terminal.ConsoleCommand("calendar", "same as /cal", Command);
        }

        private static void Command(Terminal.ConsoleEventArgs args)
        {
            Terminal ctx = args.Context;
            string[] a = args.Args;
            // a[0] is the command name itself; no argument toggles the panel.
            if (a.Length < 2)
            {
                Ui.Toggle();
                return;
            }
            // Subcommands are case-insensitive.
            string sub = a[1].ToLowerInvariant();
            if (sub == "list")
            {
                foreach (string line in Client.Describe(14))
                {
                    ctx.AddString(line);
                }
                return;
            }
            if (sub == "del" || sub == "remove")
            {
                int id;
                // A missing or non-numeric id prints usage instead of sending.
                if (a.Length < 3 || !int.TryParse(a[2], out id))
                {
                    ctx.AddString("cal del <id>  (ids are shown by cal list)");
                    return;
                }
                Client.SendRemove(id);
                return;
            }
            if (sub == "add")
            {
                DateTime at;
                // Needs a date, a time and at least one title word, so at least five arguments.
                if (a.Length < 5 || !Cal.TryParseLocal(a[2], a[3], out at))
                {
                    ctx.AddString("cal add 2026-12-20 20:00 Raid night at the Split-Fang hall");
                    return;
                }
                // Everything after the time, rejoined with single spaces.
                string title = string.Join(" ", a, 4, a.Length - 4);
                // The text SendAdd returns is shown in the console.
                ctx.AddString(Client.SendAdd(at, 60, title, ""));
                return;
            }
            ctx.AddString("cal | cal list | cal add YYYY-MM-DD HH:MM title | cal del id");
        }

        [HarmonyPatch]
        internal static class Patches
        {
            private static bool s_commands;

            // The calendar is UI: while it is open the game must treat that as a menu is open (no
            // attack or block from the same click). IsVisible is what the game asks.
            [HarmonyPatch(typeof(Menu), "IsVisible")]
            [HarmonyPostfix]
            private static void MenuVisible(ref bool __result)
            {
                // Only ever forces true, so real menus still report their own state.
                if (Ui.Open)
                {
                    __result = true;
                }
            }

            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyPostfix]
            private static void Commands()
            {
                // This postfix runs on every InitTerminal call; the commands are registered on the
                // first one only.
                if (!s_commands)
                {
                    s_commands = true;
                    RegisterCommands();
                }
            }
        }
    }

    // Patches each prefix/postfix/finalizer method by hand, so that one missing game method (a game
    // update) turns only that patch off; returns how many are off.
    public static class SafePatch
    {
        public delegate void Logger(string message);

        public static int Apply(Harmony harmony, Type patchClass, Logger warn, string name = null)
        {
            name = name ?? patchClass.Name;
            int off = 0;
            // Only methods declared on patchClass itself are searched; nested classes are not.
            foreach (MethodInfo method in patchClass.GetMethods(BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                List<HarmonyMethod> attributes = HarmonyMethodExtensions.GetFromMethod(method);
                // Methods without Harmony patch attributes are skipped.
                if (attributes == null || attributes.Count == 0)
                {
                    continue;
                }
                HarmonyMethod info = HarmonyMethod.Merge(attributes);
                bool prefix = method.GetCustomAttribute<HarmonyPrefix>() != null;
                bool postfix = method.GetCustomAttribute<HarmonyPostfix>() != null;
                bool finalizer = method.GetCustomAttribute<HarmonyFinalizer>() != null;
                // A patch method must carry an explicit Prefix, Postfix or Finalizer attribute;
                // name-based conventions are not used here.
                if (!prefix && !postfix && !finalizer)
                {
                    continue;
                }
                string what = (info.declaringType != null ? info.declaringType.Name : "?")
                    + "." + (info.methodName ?? "?");
                try
                {
                    MethodBase original = Resolve(info);
                    if (original == null)
                    {
                        off++;
                        warn(name + ": " + what + " not found (game update?) - " + method.Name + " is OFF.");
                        continue;
                    }
                    PatchProcessor processor = harmony.CreateProcessor(original);
                    // Ordering attributes carry over. A method with more than one marker is added
                    // in each role.
                    HarmonyMethod hm = new HarmonyMethod(method)
                    {
                        priority = info.priority,
                        before = info.before,
                        after = info.after,
                    };
                    if (prefix)
                    {
                        processor.AddPrefix(hm);
                    }
                    if (postfix)
                    {
                        processor.AddPostfix(hm);
                    }
                    if (finalizer)
                    {
                        processor.AddFinalizer(hm);
                    }
                    // Each target is patched alone, so a throw here turns off only this method.
                    processor.Patch();
                }
                catch (Exception ex)
                {
                    off++;
                    warn(name + ": " + what + " could not be patched (" + ex.GetType().Name + ": "
                        + ex.Message + ") - " + method.Name + " is OFF.");
                }
            }
            return off;
        }

        /// <summary>
        /// Returns null on failure, so callers must check before use; warn may be null.
        /// </summary>
        public static AccessTools.FieldRef<T, F> FieldRef<T, F>(string field, Logger warn)
        {
            try
            {
                return AccessTools.FieldRefAccess<T, F>(field);
            }
            catch (Exception ex)
            {
                if (warn != null)
                {
                    warn(typeof(T).Name + "." + field + " not found (game update?): " + ex.Message);
                }
                return null;
            }
        }

        public static AccessTools.FieldRef<F> StaticFieldRef<F>(Type type, string field, Logger warn)
        {
            try
            {
                FieldInfo f = AccessTools.Field(type, field);
                // Checked before taking the ref, so a missing field gives a plain warning.
                if (f == null)
                {
                    if (warn != null)
                    {
                        warn(type.Name + "." + field + " not found (game update?).");
                    }
                    return null;
                }
                return AccessTools.StaticFieldRefAccess<F>(f);
            }
            catch (Exception ex)
            {
                if (warn != null)
                {
                    warn(type.Name + "." + field + ": " + ex.Message);
                }
                return null;
            }
        }

        private static MethodBase Resolve(HarmonyMethod info)
        {
            // Without a target type the patch counts as off.
            if (info.declaringType == null)
            {
                return null;
            }
            switch (info.methodType.GetValueOrDefault())
            {
                case MethodType.Constructor:
                    return AccessTools.Constructor(info.declaringType, info.argumentTypes, false);
                case MethodType.StaticConstructor:
                    return AccessTools.Constructor(info.declaringType, null, true);
                case MethodType.Getter:
                    return info.methodName == null ? null :
                        AccessTools.PropertyGetter(info.declaringType, info.methodName);
                case MethodType.Setter:
                    return info.methodName == null ? null :
                        AccessTools.PropertySetter(info.declaringType, info.methodName);
                default:
                    if (info.methodName == null)
                    {
                        return null;
                    }
                    // With argument types given, only that exact overload matches.
                    if (info.argumentTypes != null)
                    {
                        return AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                    }
                    // An ambiguous name turns this patch off instead of throwing.
                    try
                    {
                        return AccessTools.Method(info.declaringType, info.methodName);
                    }
                    catch (AmbiguousMatchException)
                    {
                        return null;
                    }
            }
        }
    }
}
