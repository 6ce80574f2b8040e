// Stand-in for the one HarmonyX call that Lib.Harmony lacks: Harmony.PatchAll(Type).
// It hands on to Lib.Harmony, which applies the patches that the type's methods declare.
using System;
using HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, Type type)
    {
        harmony.CreateClassProcessor(type).Patch();
    }
}
