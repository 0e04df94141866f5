/*
 * Stand-in for the one method that the loader's own Harmony build has and Lib.Harmony lacks:
 * UnpatchSelf removes every patch made under the instance's id.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
