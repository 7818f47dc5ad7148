// Stand-in for the loader's Harmony build (HarmonyX), which adds UnpatchSelf to the Harmony that NuGet serves.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
