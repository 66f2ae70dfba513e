// Stand-in for HarmonyX's addition to Lib.Harmony: PatchAll for a single patch class.
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
