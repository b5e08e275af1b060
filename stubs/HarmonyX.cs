// Stand-in for the member of HarmonyX (the Harmony build the mod loader ships) that Lib.Harmony
// lacks: UnpatchSelf removes the patches made under this instance's id only.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
