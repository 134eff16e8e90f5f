// HarmonyX, which BepInEx ships, can patch the one class it is given; Lib.Harmony, used here, patches
// a whole assembly or a processor of one class. This gives it HarmonyX's call.
using System;

namespace HarmonyLib
{
    public static class HarmonyClassExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
