/*
 * Declares the three wing types in a fixed list and is where a type is looked up by id or bound to
 * config. The list order matters twice: Get falls back to the first entry, and Bind passes each
 * entry's position to WingType.Bind, where it picks the section number. Bind has to run once
 * before any entry's config values are read.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Wings
{
    /// <summary>
    /// The wing types on offer; the first one is the fallback for an unknown id.
    /// </summary>
    static class WingTypes
    {
        /// <summary>
        /// Each entry sets only what differs from WingType's initializers, so Hatchling flies with
        /// a stamina drain of 2, Fallen Valkyrie 1 and Volture 3. By default Priority ranks Fallen
        /// Valkyrie (3) above Hatchling (2) and Volture (1).
        /// </summary>
        public static readonly List<WingType> All = new List<WingType>
        {
            new WingType
            {
                // Hatchling is first, so it is both the fallback of Get and the type bound in
                // section 4.
                Id = "Hatchling",
                DisplayName = "Hatchling",
                Prefab = "Hatchling",
                ModelPath = "Visual/Hatchling_mountain",
                RootBone = "Root",
                WingBones = new[] { "Shoulder.l", "Shoulder.r" },
                Renderers = new[] { "Hatchling", "Hatchling.001" },
                DefaultScale = 1f,
                DefaultOffset = "0, 0.3, -0.009",
                DefaultRotation = "-20, 180, 0",
                DefaultFlapSpeed = 1.5f,
                DefaultFoldedRotation = "140, 240, 25",
                DefaultColor = new Color(0.15f, 0.15f, 0.15f, 1f),
                DefaultFlightClip = "FlyForward",
                DefaultHoverClip = "IdleHover",
                DefaultFoldedClip = "Walk",
                DefaultFoldedClipTime = 2.2f,
                DefaultUnlockItems = "HelmetDrake",
                DefaultFlySpeed = 10f,
                DefaultFlySlowSpeed = 4f,
                DefaultPriority = 2,
            },
            new WingType
            {
                Id = "FallenValkyrie",
                DisplayName = "Fallen Valkyrie",
                Prefab = "FallenValkyrie",
                ModelPath = "Visual/FallenValkyrie",
                RootBone = "root",
                WingBones = new[] { "l_shoulder", "r_shoulder" },
                Renderers = new[] { "Valkyrie" },
                DefaultScale = 0.5f,
                DefaultOffset = "0, 0.1, -0.1",
                DefaultRotation = "0, 0, 0",
                DefaultFoldedRotation = "0, 0, 0",
                DefaultColor = Color.white,
                DefaultFlightClip = "Run",
                DefaultHoverClip = "Idle",
                DefaultFoldedClip = "Idle",
                DefaultFoldedClipTime = 0f,
                DefaultEffects = "",
                DefaultUnlockItems = "CapeFeather",
                DefaultFlySpeed = 12f,
                DefaultFlySlowSpeed = 10f,
                DefaultStaminaDrain = 1f,
                DefaultPriority = 3,
            },
            new WingType
            {
                Id = "Volture",
                DisplayName = "Volture",
                Prefab = "Volture",
                ModelPath = "Visual/Volture",
                RootBone = "Root",
                WingBones = new[] { "l.shoulder", "r.shoulder" },
                Renderers = new[] { "Rooster", "Feathers" },
                DefaultScale = 1.5f,
                DefaultOffset = "0, 0.3, -0.05",
                DefaultRotation = "-30, 0, 0",
                DefaultFlapSpeed = 1.5f,
                DefaultFoldedRotation = "140, 240, 25",
                DefaultColor = Color.white,
                DefaultFlightClip = "Flying Flap",
                DefaultHoverClip = "Flying Flap",
                DefaultFoldedClip = "Idle",
                DefaultFoldedClipTime = 0f,
                DefaultUnlockItems = "BowHuntsman",
                DefaultFlySpeed = 8f,
                DefaultFlySlowSpeed = 7f,
                DefaultStaminaDrain = 3f,
                DefaultPriority = 1,
            },
        };

        public static WingType Get(string id)
        {
            // The match is exact and case-sensitive, and the first of several equal ids wins;
            // null, "hatchling" or any unknown id gives All[0], the Hatchling.
            return All.FirstOrDefault(t => t.Id == id) ?? All[0];
        }

        public static void Bind(ConfigFile config)
        {
            // i is the list position, so reordering All renumbers the config sections: i = 1 binds
            // Fallen Valkyrie under "5 - Wings: Fallen Valkyrie".
            for (int i = 0; i < All.Count; i++)
            {
                All[i].Bind(config, i);
            }
        }
    }
}
