// Stand-in for the one HarmonyX member the project calls that Lib.Harmony lacks: BepInEx ships HarmonyX, whose
// Harmony.UnpatchSelf() removes every patch this Harmony instance's id made.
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
