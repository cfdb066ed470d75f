// Stand-in for the one member of the loader's Harmony fork (HarmonyX) that Lib.Harmony 2.4.3 lacks: UnpatchSelf.
namespace HarmonyLib
{
    public static class UnpatchSelfExtension
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
