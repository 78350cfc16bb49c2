/*
 * Three Harmony prefixes act only on the local player: its input reaches Flight.OnControls first,
 * its stamina regen timer is held back while it is in the air, and while Flight.IsFlying the walk
 * update gives way to Flight.Motion, which on an error stops flight and falls back to walking.
 */
using HarmonyLib;
using UnityEngine;

namespace Wings.Patches
{
    /// <summary>
    /// Hands the local player's jump, crouch and dodge input to Flight before the player acts on it.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    static class PlayerSetControlsPatch
    {
        static void Prefix(Player __instance, ref bool jump, ref bool crouch, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            try
            {
                // The flags are passed by ref, so whatever Flight leaves in them is what
                // SetControls goes on to use.
                Flight.OnControls(__instance, ref jump, ref crouch, ref dodge);
            }
            catch (System.Exception ex)
            {
                Log.Once(nameof(Player) + "." + nameof(Player.SetControls), ex);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), new[] { typeof(float) })]
    static class PlayerUpdateStatsPatch
    {
        static readonly AccessTools.FieldRef<Player, float> RegenTimer = AccessTools.FieldRefAccess<Player, float>("m_staminaRegenTimer");

        static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !PluginConfig.NoStaminaRegenInAir.Value)
            {
                return;
            }
            if (!__instance.IsOnGround() && !__instance.IsSwimming() && !__instance.IsAttached() && !__instance.IsDead())
            {
                // Each tick in the air the timer is raised to at least m_staminaRegenDelay, so it
                // never drops below it there; e.g. delay 1 and timer 0.4 gives 1, while 1.6 stays
                // 1.6.
                RegenTimer(__instance) = Mathf.Max(RegenTimer(__instance), __instance.m_staminaRegenDelay);
            }
        }
    }

    /// <summary>
    /// While the local player flies, Flight moves it instead of the normal walk.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
    static class CharacterUpdateWalkingPatch
    {
        static bool Prefix(Character __instance, float dt)
        {
            if (!Flight.IsFlying || __instance != Player.m_localPlayer)
            {
                return true;
            }
            try
            {
                Flight.Motion((Player)__instance, dt);
                // Motion can end the flight, so IsFlying is read again: the original walk is
                // skipped while still flying and runs this same tick once flight has stopped.
                return !Flight.IsFlying;
            }
            catch (System.Exception ex)
            {
                Log.Once("Character." + nameof(Character.UpdateWalking), ex);
                Flight.Stop((Player)__instance, "error");
                return true;
            }
        }
    }
}
