/*
 * Logs every XP amount given to LevelManager.AddXP, in a Harmony postfix that runs after the
 * original method.
 */
using HarmonyLib;

using ScheduleOne.Levelling;

namespace HighBaller.Patches.Leveling;

[HarmonyPatch(typeof(LevelManager), "AddXP")]
public static class LevelManagerLoggingPatch
{
    public static void Postfix(int xp)
    {
        Main.Log($"LevelManager: AddXP: {xp}");
    }
}
