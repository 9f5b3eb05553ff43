// Stand-in for one member of the mod loader's own build of Harmony: PatchAll(Type) applies the
// patches of one class. Lib.Harmony does the same through CreateClassProcessor, so this hands on
// to it.
using System;

namespace HarmonyLib;

public static class PatchAllExtension
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
