using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace TorraRel.Tests
{
    public class PluginTests
    {
        private static Patches Info(System.Type type, string method)
        {
            return Harmony.GetPatchInfo(AccessTools.Method(type, method));
        }

        [Fact]
        public void LoadWritesEveryConfigKeyAndAppliesBothPatches()
        {
            using (Game g = new Game())
            {
                string cfg = File.ReadAllText(Path.Combine(g.Dir, Plugin.Guid + ".cfg"));
                Assert.Equal(14, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
                Assert.Contains("PanelKey = F9", cfg);
                Assert.Contains(Info(typeof(Menu), "IsVisible").Postfixes, p => p.owner == Plugin.Guid);
                Assert.Contains(Info(typeof(Terminal), "InitTerminal").Postfixes, p => p.owner == Plugin.Guid);
                Assert.Contains("TorraRel 0.2.2 loaded", g.Output);
            }
        }

        private static class Targets
        {
            [HarmonyPatch(typeof(Menu), "NoSuchMethod")]
            [HarmonyPostfix]
            private static void Missing() { }

            [HarmonyPatch(typeof(Terminal), "AddString")]
            [HarmonyPostfix]
            private static void Present() { }

            [HarmonyPatch(typeof(Menu), "IsVisible")]
            [HarmonyPostfix]
            private static void Other() { }
        }

        [Fact]
        public void SafePatchTurnsOffOnlyThePatchWithAMissingTarget()
        {
            Harmony h = new Harmony("test.safepatch");
            try
            {
                string warned = "";
                int off = SafePatch.Apply(h, typeof(Targets), s => warned += s);
                Assert.Equal(1, off);
                Assert.Contains("Menu.NoSuchMethod not found", warned);
                Assert.Contains(Info(typeof(Terminal), "AddString").Postfixes, p => p.owner == "test.safepatch");
            }
            finally { h.UnpatchSelf(); }
        }

        [Fact]
        public void UnloadRemovesOnlyThisPluginsPatches()
        {
            Harmony other = new Harmony("test.other");
            try
            {
                other.Patch(AccessTools.Method(typeof(Menu), "IsVisible"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(Targets), "Other")));
                new Game().Dispose();
                Assert.Equal(new[] { "test.other" }, Info(typeof(Menu), "IsVisible").Postfixes.Select(p => p.owner));
                Patches init = Info(typeof(Terminal), "InitTerminal");
                Assert.True(init == null || init.Postfixes.Count == 0);
            }
            finally { other.UnpatchSelf(); }
        }
    }
}
