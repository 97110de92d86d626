// Stand-in for HarmonyX's Harmony.UnpatchSelf (HarmonyX is not served here; not the real thing): hands on to Lib.Harmony's UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
