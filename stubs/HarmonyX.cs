// Stand-in for HarmonyX, the Harmony that BepInEx ships: its UnpatchSelf(), handed on to the real
// Lib.Harmony, which does all the patching.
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
