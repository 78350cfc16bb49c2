/*
 * Works out which players have wings, which wing type and colour they wear, and whether they are
 * flying. For the local player, LocalWingType gathers names from equipped items, foods and status
 * effects into Owned, then picks a type whose unlock names match; the result is cached for the
 * rest of the frame. Other players are read from the ZDO keys below, with false, null or the
 * type's colour when their net view is missing or invalid. TypeOf, ColorOf, HasWings and IsFlying
 * each branch on whether the player is the local one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Wings
{
    /// <summary>
    /// Who has wings and whether they are flying. Every client runs its own logic, so it reads
    /// itself locally and other players from their ZDO: ZdoHasWings and ZdoFlying, ZdoColor
    /// (their color as "RRGGBB") and ZdoType.
    /// </summary>
    internal static class WingsAccess
    {
        public const string ZdoHasWings = "ValvoVex.Wings.has";
        public const string ZdoFlying = "ValvoVex.Wings.flying";
        public const string ZdoType = "ValvoVex.Wings.type";
        public const string ZdoColor = "ValvoVex.Wings.color";

        /// <summary>Writes the local player's wings state to its own ZDO, where other clients read it.</summary>
        public static void WriteZdo(Player player)
        {
            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            WingType type = TypeOf(player);
            ZDO zdo = nview.GetZDO();
            zdo.Set(ZdoHasWings, HasWings(player));
            zdo.Set(ZdoFlying, IsFlying(player));
            zdo.Set(ZdoType, type.Id);
            zdo.Set(ZdoColor, ColorUtility.ToHtmlStringRGB(ColorOf(player, type)));
        }

        /// <summary>The wing type the local player wears (EveryoneHasWings, or the highest-priority type whose unlock items they have). Null: no wings.</summary>
        public static WingType LocalWingType(Player player)
        {
            if (player == null)
            {
                return null;
            }
            // Calls within the same frame get the cached answer, whatever player is passed. The -1
            // start value never equals a frame count, so the first call always computes.
            if (_localTypeFrame == Time.frameCount)
            {
                return _localType;
            }
            _localTypeFrame = Time.frameCount;
            _localType = null;

            // EveryoneHasWings skips the unlock check entirely, and this result is cached for the
            // frame too.
            if (PluginConfig.EveryoneHasWings.Value)
            {
                _localType = PluginConfig.SelectedWingType;
                return _localType;
            }

            // Owned is shared and reused, so it is cleared before every recompute.
            Owned.Clear();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                AddItem(item);
            }
            foreach (Player.Food food in player.GetFoods())
            {
                // A food adds its own name as well as its item's prefab name and shared name.
                Owned.Add(food.m_name ?? "");
                AddItem(food.m_item);
            }
            foreach (StatusEffect se in player.GetSEMan().GetStatusEffects())
            {
                if (se != null)
                {
                    // Unity appends "(Clone)" to instantiated objects, so it is stripped here to
                    // match the plain status effect name.
                    Owned.Add(se.name.Replace("(Clone)", ""));
                    Owned.Add(se.m_name ?? "");
                }
            }
            // keep the highest priority among the ones the player has
            foreach (WingType type in WingTypes.All)
            {
                // Only a strictly higher priority replaces the current pick, so ties keep the type
                // that comes first in WingTypes.All. For example, with priorities 1, 5, 5 all
                // unlocked, the first 5 wins.
                if (_localType == null || type.Priority.Value > _localType.Priority.Value)
                {
                    foreach (string unlock in type.UnlockNames())
                    {
                        if (Owned.Contains(unlock))
                        {
                            _localType = type;
                            break;
                        }
                    }
                }
            }
            return _localType;
        }

        private static void AddItem(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }
            if (item.m_dropPrefab != null)
            {
                Owned.Add(item.m_dropPrefab.name);
            }
            if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
            {
                Owned.Add(item.m_shared.m_name);
            }
        }

        public static bool LocalPlayerHasWings(Player player) => LocalWingType(player) != null;

        /// <summary>The wing type a player has.</summary>
        public static WingType TypeOf(Player player)
        {
            if (player == null || player == Player.m_localPlayer)
            {
                // A local player without any unlock, or a null player, falls back to the
                // configured WingType.
                return LocalWingType(player) ?? PluginConfig.SelectedWingType;
            }
            ZNetView nview = player.GetComponent<ZNetView>();
            // With no valid net view, null is passed to WingTypes.Get.
            return WingTypes.Get(nview != null && nview.IsValid() ? nview.GetZDO().GetString(ZdoType, "") : null);
        }

        /// <summary>The color a player's wings should use: their own color from the ZdoColor ZDO, or the type's default color for the local player (and for players without one).</summary>
        public static Color ColorOf(Player player, WingType type)
        {
            if (player != null && player != Player.m_localPlayer)
            {
                ZNetView nview = player.GetComponent<ZNetView>();
                string hex = nview != null && nview.IsValid() ? nview.GetZDO().GetString(ZdoColor, "") : "";
                // The ZDO stores the colour without "#", so it is added before parsing. An empty
                // or unparsable value falls through to the type's colour.
                if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString("#" + hex, out Color color))
                {
                    return color;
                }
            }
            return type.Color.Value;
        }

        public static bool HasWings(Player player)
        {
            if (player == null)
            {
                return false;
            }
            if (player == Player.m_localPlayer)
            {
                return LocalPlayerHasWings(player);
            }
            ZNetView nview = player.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() && nview.GetZDO().GetBool(ZdoHasWings, false);
        }

        public static bool IsFlying(Player player)
        {
            if (player == null)
            {
                return false;
            }
            if (player == Player.m_localPlayer)
            {
                // The local player's flight state comes from Flight rather than its own ZDO.
                return Flight.IsFlying;
            }
            ZNetView nview = player.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() && nview.GetZDO().GetBool(ZdoFlying, false);
        }

        private static int _localTypeFrame = -1;
        private static WingType _localType;
        /// <summary>
        /// Case-insensitive, so unlock names match item and effect names whatever their casing.
        /// </summary>
        private static readonly HashSet<string> Owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
