/*
 * Adds a WingsVisual component to each Player right after Player.Awake, unless one is already
 * there, running the step inside Log.Guard with the label "Player.Awake".
 */
using HarmonyLib;
using UnityEngine;

namespace Wings.Patches
{
    /// <summary>
    /// Gives a player its wings when it is created, at most once.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    static class PlayerAwakePatch
    {
        static void Postfix(Player __instance)
        {
            Log.Guard(nameof(Player) + "." + nameof(Player.Awake), () =>
            {
                if (__instance.GetComponent<WingsVisual>() == null)
                {
                    __instance.gameObject.AddComponent<WingsVisual>();
                }
            });
        }
    }
}
