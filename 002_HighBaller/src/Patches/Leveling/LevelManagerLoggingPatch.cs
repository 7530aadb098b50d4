/*
 * Harmony postfix on LevelManager.AddXP that logs each XP amount passed in, after the original
 * call has run.
 */
using HarmonyLib;
using Il2CppScheduleOne.Levelling;

namespace HighBaller.Patches.Leveling;

[HarmonyPatch(typeof(LevelManager), nameof(LevelManager.AddXP))]
public static class LevelManagerLoggingPatch
{
    public static void Postfix(int xp)
    {
        Main.Log($"LevelManager: AddXP: {xp}");
    }
}
